/*
 * Adapts the Dahua SDK wrappers to the vendor-neutral SdkImplementor base. DhClient handles login,
 * device configuration, live streams, recording, record search, remote playback, PTZ and LAN
 * device search, while DhPlay drives local decoding ports bound to window handles. Building the
 * instance initializes DhClient with a disconnect callback that raises DeviceDisconnect and
 * registers the alarm service's message callback; the finalizer calls Cleanup. Configuration
 * getters and setters give GetStructure or SetStructure a lambda that passes a pointer and size to
 * the SDK, along with the login id of the cast DahuaDeviceConnection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using SdkWrapper.Dahua;
namespace Entities.DeviceOriented.Dahua
{
    /// <summary>
    /// Sealed with a private constructor, so code outside the class reaches it only through the
    /// Instance property.
    /// </summary>
    internal sealed class DahuaSdkImplementor : SdkImplementor
    {
        /// <summary>
        /// Init runs once for each instance built, so DhClient is initialized and its callbacks are
        /// registered before any other member can be used.
        /// </summary>
        private DahuaSdkImplementor()
        {
            Init();
        }

        /// <summary>
        /// Delegates to Singleton&lt;DahuaSdkImplementor&gt;, which is what makes the private
        /// constructor reachable.
        /// </summary>
        public static DahuaSdkImplementor Instance
        {
            get { return Singleton<DahuaSdkImplementor>.Instance; }
        }

        #region DeviceDisconnect event
        /// <summary>
        /// Raised from the SDK disconnect callback, so handlers run on whatever thread DhClient
        /// uses to deliver it.
        /// </summary>
        internal event EventHandler<DahuaDisconnectEventArgs> DeviceDisconnect;

        private void OnDeviceDisconnect(DahuaDisconnectEventArgs e)
        {
            // Copying the delegate to a local first means an unsubscribe on another thread between
            // the null check and the call cannot cause a NullReferenceException.
            var handler = DeviceDisconnect;
            if (handler != null)
                handler(this, e);
        }
        #endregion DeviceDisconnect event

        /// <summary>
        /// Bound to _fDisConnect in Init; it only wraps the SDK arguments (login id, address, port,
        /// user pointer) into event args and raises the event.
        /// </summary>
        private void DisConnectEvent(Int32 loginId, StringBuilder ip, int port, IntPtr dwUser)
        {
            OnDeviceDisconnect(new DahuaDisconnectEventArgs(loginId, ip, port, dwUser));
        }

        /// <summary>
        /// The order matters: the disconnect delegate is stored in a field before it is given to
        /// DhClient.Init, and the message callback is set only after Init.
        /// </summary>
        private void Init()
        {
            _fDisConnect = DisConnectEvent;
            DhClient.Init(_fDisConnect);
            // Touching DahuaAlarmService.Instance here means the alarm service is created as part
            // of building this instance.
            DhClient.SetDvrMessCallBack(DahuaAlarmService.Instance.FMessCallBack);
        }

        /// <summary>
        /// SDK cleanup is tied to collection of the singleton, so it runs only when the finalizer
        /// runs, not at any fixed point.
        /// </summary>
        ~DahuaSdkImplementor()
        {
            DhClient.Cleanup();
        }

        /// <summary>
        /// Code page 1251 is used to decode the fixed-width channel-name slots in GetChannelNames.
        /// </summary>
        private readonly Encoding _rusEncoding = Encoding.GetEncoding("windows-1251");

        /// <summary>
        /// Keeps a reference to the delegate given to DhClient.Init for as long as this instance
        /// lives.
        /// </summary>
        private FDisConnect _fDisConnect;
        /// <summary>
        /// Set in StartSearchDevices and cleared in StopSearchDevices, so the delegate given to the
        /// SDK stays referenced while a search runs.
        /// </summary>
        private FSearchDevices _cbSearchDevices;

        /// <summary>
        /// Handle returned by StartSearchDevices; a second start replaces it, so StopSearchDevices
        /// stops only the latest search.
        /// </summary>
        private int _searchHandle;
        /// <summary>
        /// Target of SearchDevicesCb, which invokes it for each device that passes its filter.
        /// </summary>
        private Action<SearchDevicesEventArgs> _onNewDevice;

        /// <summary>
        /// The SDK search is stopped before the callbacks are cleared, so both the delegate and the
        /// handler stay referenced until the stop call returns.
        /// </summary>
        public override void StopSearchDevices()
        {
            DhClient.StopSearchDevices(_searchHandle);
            _onNewDevice = null;
            _cbSearchDevices = null;
        }

        /// <summary>
        /// Returns one entry per name the SDK reports, decoded from fixed 32-byte slots; on success
        /// that count comes from the SDK and can differ from channelCount.
        /// </summary>
        public override List<String> GetChannelNames(DeviceConnection deviceConnection, int channelCount)
        {
            // At least 16 slots of 32 bytes: 8 channels give 512 bytes and 32 channels give 1024
            // bytes.
            var buffer = new byte[32*
                                  (channelCount > 16 ? channelCount : 16)];
            int channelNamesCount;
            // The timeout grows with large devices: up to 16 channels wait 1000 ms, 32 channels
            // wait 32000 ms.
            var waitMilliseconds = 1000*(channelCount > 16 ? channelCount : 1);

            var result = new List<string>();

            try
            {
                DhClient.QueryChannelName(((DahuaDeviceConnection) deviceConnection).LoginId, buffer,
                                           out channelNamesCount, waitMilliseconds);

                for (int i = 0; i < channelNamesCount; i++)
                {
                    // Slot i starts at byte 32*i; NUL padding is removed, so a slot that is all
                    // zeros becomes an empty string.
                    var channelName = _rusEncoding.GetString(buffer, 32*i,
                                                   32).Replace("\0", "");
                    result.Add(channelName);
                }

            }
            catch
            {
                // On any failure the caller still gets exactly channelCount entries, all empty, so
                // index-by-channel code keeps working; names added before the failure are dropped.
                result.Clear();
                for (int i = 0; i < channelCount; i++)
                {
                    result.Add(string.Empty);
                }
            }
            return result;
        }

        /// <summary>
        /// Fills a DhDevEnableInfo with the device's capability flags, using the DevAll query type
        /// and a 1000 ms timeout.
        /// </summary>
        public DhDevEnableInfo GetDeviceCapacities(DeviceConnection deviceConnection)
        {
            var structure = GetStructure<DhDevEnableInfo>((ptr, structSize) =>
                                                          (uint) DhClient.QuerySystemInfo(
                                                              ((DahuaDeviceConnection) deviceConnection).LoginId,
                                                              SystemAbilityTypes.DevAll,
                                                              ptr, structSize, 1000));
            return structure;
        }

        public DhdevSystemAttrCfg GetDeviceSettings(DeviceConnection deviceConnection)
        {
            // InvalidChannel (-1) is passed for device-wide settings; per-channel getters pass the
            // channel number instead. Reads use a 2000 ms timeout, writes 1000 ms.
            var structure = GetStructure<DhdevSystemAttrCfg>((ptr, structSize) =>
                                                             DhClient.GetDevConfig(
                                                                 ((DahuaDeviceConnection) deviceConnection).LoginId,
                                                                 DevConfigCommand.DevDevcieSetting,
                                                                 InvalidChannel,
                                                                 ptr, (uint) structSize, 2000));
            return structure;
        }

        public DhdevMachineCfg GetMachineSettings(DeviceConnection deviceConnection)
        {
            var structure = GetStructure<DhdevMachineCfg>((ptr, structSize) =>
                                                          DhClient.GetDevConfig(
                                                              ((DahuaDeviceConnection) deviceConnection).LoginId,
                                                              DevConfigCommand.DevMachineCfg,
                                                              InvalidChannel, ptr, (uint) structSize, 2000));
            return structure;
        }


        public DhdevNetCfg GetNetworkSettings(DeviceConnection deviceConnection)
        {
            var structure = GetStructure<DhdevNetCfg>((ptr, structSize) =>
                                                      DhClient.GetDevConfig(
                                                          ((DahuaDeviceConnection) deviceConnection).LoginId,
                                                          DevConfigCommand.DevNetCfg,
                                                          InvalidChannel, ptr, (uint) structSize, 2000));
            return structure;
        }

        /// <summary>
        /// Initial StringBuilder capacity of 32768 characters, used for the configuration text read
        /// or written by the two JSON-based network methods.
        /// </summary>
        private const int DefaultJsonBufferCapacity = 32*1024;
        /// <summary>
        /// Takes two steps: GetNewDevConfig reads the "Network" configuration as text into
        /// outBuffer, then ParseData turns that text into a CfgNetworkInfo.
        /// </summary>
        public CfgNetworkInfo GetJsonNetworkSettings(DeviceConnection deviceConnection)
        {
            var outBuffer = new StringBuilder(DefaultJsonBufferCapacity);
            int errorCode = 0;
            DhClient.GetNewDevConfig(((DahuaDeviceConnection)deviceConnection).LoginId, "Network",
                InvalidChannel, outBuffer, ref errorCode);//net work
            // The parse lambda returns the length that ParseData wrote to retLen, cast to uint, as
            // the result of the lambda.
            var structure = GetStructure<CfgNetworkInfo>((ptr, structSize) =>
                                                      {
                                                          int retLen = 0;
                                                          DhClient.ParseData(
                                                              "Network", outBuffer, ptr,
                                                              (uint)structSize,
                                                              ref retLen);

                                                          return (uint)retLen;
                                                      }); 
            return structure;
        }

        public DhdevDnsCfg GetDnsSettings(DeviceConnection deviceConnection)
        {
            var structure = GetStructure<DhdevDnsCfg>((ptr, structSize) =>
                                                      DhClient.GetDevConfig(
                                                          ((DahuaDeviceConnection) deviceConnection).LoginId,
                                                          DevConfigCommand.DevDnsCfg,
                                                          InvalidChannel, ptr, (uint) structSize, 2000));
            return structure;
        }

        public DhdevRtspCfg GetRtspPortSettings(DeviceConnection deviceConnection)
        {
            var structure = GetStructure<DhdevRtspCfg>((ptr, structSize) =>
                                                       DhClient.GetDevConfig(
                                                           ((DahuaDeviceConnection) deviceConnection).LoginId,
                                                           DevConfigCommand.DevRtspPort,
                                                           InvalidChannel, ptr, (uint) structSize, 2000));
            return structure;
        }

        public DhdevDownloadStrategy GetDownloadStrategySettings(DeviceConnection deviceConnection)
        {
            var structure = GetStructure<DhdevDownloadStrategy>((ptr, structSize) =>
                                                                DhClient.GetDevConfig(
                                                                    ((DahuaDeviceConnection) deviceConnection).LoginId,
                                                                    DevConfigCommand.DevDownloadStrategy,
                                                                    InvalidChannel, ptr, (uint) structSize, 2000));
            return structure;
        }

        /// <summary>
        /// Unlike the device-wide getters, this passes the caller's channel number, so each
        /// channel's configuration is read separately.
        /// </summary>
        public DhdevChannelCfg GetChannelSettings(DeviceConnection deviceConnection, int channelNumber)
        {
            var structure = GetStructure<DhdevChannelCfg>((ptr, structSize) =>
                                                          DhClient.GetDevConfig(
                                                              ((DahuaDeviceConnection) deviceConnection).LoginId,
                                                              DevConfigCommand.DevChannelCfg,
                                                              channelNumber, ptr, (uint) structSize, 2000));
            return structure;
        }

        /// <summary>
        /// Writes one channel's configuration; the same channel numbering as GetChannelSettings
        /// applies.
        /// </summary>
        public void SetChannelSettings(DeviceConnection deviceConnection, int channelNumber,
                                       DhdevChannelCfg channelCfg)
        {
            SetStructure(channelCfg, (ptr, structSize) =>
                                   DhClient.SetDevConfig(((DahuaDeviceConnection) deviceConnection).LoginId,
                                                         DevConfigCommand.DevChannelCfg,
                                                         channelNumber, ptr, (uint) structSize, 1000));
        }

        public void SetMachineSettings(DeviceConnection deviceConnection, DhdevMachineCfg machineCfg)
        {
            SetStructure(machineCfg, (ptr, structSize) =>
                                   DhClient.SetDevConfig(((DahuaDeviceConnection) deviceConnection).LoginId,
                                                         DevConfigCommand.DevMachineCfg,
                                                         InvalidChannel, ptr, (uint) structSize, 1000));
        }

        public void SetNetworkSettings(DeviceConnection deviceConnection, DhdevNetCfg netCfg)
        {
            SetStructure(netCfg, (ptr, structSize) =>
                                   DhClient.SetDevConfig(((DahuaDeviceConnection) deviceConnection).LoginId,
                                                         DevConfigCommand.DevNetCfg,
                                                         InvalidChannel, ptr, (uint) structSize, 1000));
        }

        /// <summary>
        /// The reverse of GetJsonNetworkSettings: the structure is packed into "Network" text, and
        /// only then sent to the device. A false result covers a failed pack, a nonzero SDK error
        /// code, or any exception.
        /// </summary>
        public bool SetJsonNetworkSettings(DeviceConnection deviceConnection, CfgNetworkInfo cfgNetworkInfo)
        {
            try
            {
                var outBuffer = new StringBuilder(DefaultJsonBufferCapacity);
                var isPackageSuccessfull = false;
                // SetStructure supplies the pointer to the marshalled cfgNetworkInfo; the closure
                // captures whether PacketData succeeded in writing outBuffer.
                SetStructure(cfgNetworkInfo, (ptr, structSize) =>
                    isPackageSuccessfull = DhClient.PacketData("Network", ptr,
                                                               (uint) structSize, outBuffer));
                int err = 0;
                int restart = 0;
                // When packing fails, nothing is sent to the device and err stays 0, so the result
                // is false only because isPackageSuccessfull is false.
                if (isPackageSuccessfull)
                    DhClient.SetNewDevConfig(((DahuaDeviceConnection) deviceConnection).LoginId,
                                             "Network",
                                             InvalidChannel, outBuffer, ref err, ref restart);
                return isPackageSuccessfull && (err == 0);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void SetDnsSettings(DeviceConnection deviceConnection, DhdevDnsCfg dnsCfg)
        {
            SetStructure(dnsCfg, (ptr, structSize) =>
                                   DhClient.SetDevConfig(((DahuaDeviceConnection) deviceConnection).LoginId,
                                                         DevConfigCommand.DevDnsCfg,
                                                         InvalidChannel, ptr, (uint) structSize, 1000));
        }

        public void SetRtspPortSettings(DeviceConnection deviceConnection, DhdevRtspCfg dhdevRtspCfg)
        {
            SetStructure(dhdevRtspCfg, (ptr, structSize) =>
                                   DhClient.SetDevConfig(((DahuaDeviceConnection) deviceConnection).LoginId,
                                                         DevConfigCommand.DevRtspPort,
                                                         InvalidChannel, ptr, (uint) structSize, 1000));
        }

        public void SetDownloadStrategySettings(DeviceConnection deviceConnection, DhdevDownloadStrategy downloadStrategy)
        {
            SetStructure(downloadStrategy, (ptr, structSize) =>
                                   DhClient.SetDevConfig(((DahuaDeviceConnection)deviceConnection).LoginId,
                                                         DevConfigCommand.DevDownloadStrategy,
                                                         InvalidChannel, ptr, (uint)structSize, 1000));
        }

        /// <summary>
        /// Watermark settings are per channel, read with the channel number and the same 2000 ms
        /// read timeout as the other getters.
        /// </summary>
        public DhdevWatermarkCfg GetWatermarkSettings(DeviceConnection deviceConnection, int channelNumber)
        {
            var structure = GetStructure<DhdevWatermarkCfg>((ptr, structSize) =>
                                                            DhClient.GetDevConfig(
                                                                ((DahuaDeviceConnection) deviceConnection).LoginId,
                                                                DevConfigCommand.DevWatermarkCfg,
                                                                channelNumber, ptr, (uint) structSize, 2000));
            return structure;
        }

        public void SetWatermarkSettings(DeviceConnection deviceConnection, int channelNumber,
                                         DhdevWatermarkCfg watermarkCfg)
        {
            SetStructure(watermarkCfg, (ptr, structSize) =>
                                   DhClient.SetDevConfig(((DahuaDeviceConnection) deviceConnection).LoginId,
                                                         DevConfigCommand.DevWatermarkCfg,
                                                         channelNumber, ptr, (uint) structSize, 1000));
        }

        /// <summary>
        /// Queries the device's watermark ability with the DevDevKeyFlag system-info type and a
        /// 1000 ms timeout.
        /// </summary>
        public DhWatermarkCap GetWatermarkAbility(DeviceConnection deviceConnection)
        {
            var structure = GetStructure<DhWatermarkCap>((ptr, structSize) =>
                                                         (uint) DhClient.QuerySystemInfo(
                                                             ((DahuaDeviceConnection) deviceConnection).LoginId,
                                                             SystemAbilityTypes.DevDevKeyFlag,
                                                             ptr, structSize, 1000));
            return structure;
        }

        /// <summary>
        /// Synchronous login that passes through the SDK result and fills netDeviceInfo; the
        /// returned id is what the other members read as LoginId.
        /// </summary>
        public int Login(string ip, ushort port, string userName, string password,
                          out NetDeviceInfo netDeviceInfo)
        {
            return DhClient.Login(ip, port, userName, password, out netDeviceInfo);
        }

        /// <summary>
        /// Asynchronous form of Login: cbHaveLogin is handed straight to the SDK, so the caller
        /// must keep that delegate referenced until it is called.
        /// </summary>
        public int StartLogin(string ipAddress, ushort port, string userName, string password, FHaveLogin cbHaveLogin)
        {
            return DhClient.StartLogin(ipAddress, port, userName, password, cbHaveLogin);
        }

        public void StopLogin(int loginId)
        {
            DhClient.StopLogin(loginId);
        }

        public override void Logout(int loginId)
        {
            DhClient.Logout(loginId);
        }

        /// <summary>
        /// Maps the stream flags to one SDK realplay type and starts live view with no window
        /// handle.
        /// </summary>
        public override int RealPlayStart(DeviceConnection deviceConnection, int channelNum, StreamTypes streamType)
        {
            // The checks run in order and the last match wins, so MainStream|ExtraStream2 selects
            // ExtraStream2; with no flag set, the enum's default value is sent.
            var realplayType = default(RealplayTypes);
            if (streamType.HasFlag(StreamTypes.MainStream))
                realplayType = RealplayTypes.MainStream;
            if (streamType.HasFlag(StreamTypes.ExtraStream1))
                realplayType = RealplayTypes.ExtraStream1;
            if (streamType.HasFlag(StreamTypes.ExtraStream2))
                realplayType = RealplayTypes.ExtraStream2;
            if (streamType.HasFlag(StreamTypes.ExtraStream3))
                realplayType = RealplayTypes.ExtraStream3;

            return DhClient.RealPlayEx(((DahuaDeviceConnection)deviceConnection).LoginId, channelNum, IntPtr.Zero, realplayType);
        }

        public override void RealPlayPause(int nPort, bool pause)
        {
            DhPlay.Pause(nPort, pause);
        }

        /// <summary>
        /// Opens a DhPlay port for live decoding into hWnd; the returned port is what
        /// UnbindHwndFromPort, InputData and RealPlayPause expect.
        /// </summary>
        public override int BindHwndToPort(IntPtr hWnd)
        {
            int nPort;
            DhPlay.GetFreePort(out nPort);
            // The stream is opened with no header and a buffer size of 1024*1000 = 1,024,000
            // bytes.
            DhPlay.OpenStream(nPort, IntPtr.Zero, 0, 1024*1000);
            DhPlay.SetStreamOpenMode(nPort, StreamOpenModes.Stream);
            // Rendering starts before any data arrives; data is pushed later through InputData on
            // the same port.
            DhPlay.Play(nPort, hWnd);

            return nPort;
        }

        /// <summary>
        /// Undoes BindHwndToPort in reverse order: stop playing, close the stream, then return the
        /// port to the free pool.
        /// </summary>
        public override void UnbindHwndFromPort(int nPort)
        {
            DhPlay.Stop(nPort);
            DhPlay.CloseStream(nPort);
            DhPlay.ReleasePort(nPort);
        }

        public override void RealPlayStop(int playId)
        {
            DhClient.StopRealPlayEx(playId);
        }

        public override void StartRecord(int playId, string fileName)
        {
            DhClient.SaveRealData(playId, fileName);
        }

        public override void StopRecord(int playId)
        {
            DhClient.StopSaveRealData(playId);
        }

        public override int GetFreePort()
        {
            int nPort;
            DhPlay.GetFreePort(out nPort);
            return nPort;
        }

        public override void ReleasePort(int nPort)
        {
            DhPlay.ReleasePort(nPort);
        }

        public override void InputData(int nPort, IntPtr buffer, uint nSize)
        {
            DhPlay.InputData(nPort, buffer, nSize);
        }

        /// <summary>
        /// The delegate is cast to FRealDataCallBack, so passing any other delegate type throws
        /// InvalidCastException. The same applies to the other members that cast delegate
        /// arguments.
        /// </summary>
        public override void SetRealDataCallBack(int playId, Delegate cbRealDataCallBack)
        {
            DhClient.SetRealDataCallBack(playId, (FRealDataCallBack)cbRealDataCallBack);
        }

        public override void SetFileEndCallBack(int nPort, Delegate cbFileEnd)
        {
            DhPlay.SetFileEndCallBack(nPort, (FFileEndCallback) cbFileEnd);
        }

        public override void OpenFile(int nPort, string fileName)
        {
            DhPlay.OpenFile(nPort, fileName);
        }

        public override void CloseFile(int nPort)
        {
            DhPlay.CloseFile(nPort);
        }

        /// <summary>
        /// Collects every record file the SDK finds for the channel and time range, of all record
        /// types. Any exception is swallowed, so the caller gets the files found before the
        /// failure, or an empty list.
        /// </summary>
        public override List<INetRecordFileInfo> QueryRecordFiles(DeviceConnection deviceConnection, int channelId, DateTime timeStart, DateTime timeEnd)
        {
            var result = new List<INetRecordFileInfo>();

            try
            {
                int findHandle = DhClient.FindFile(((DahuaDeviceConnection)deviceConnection).LoginId,
                    channelId, RecordFileTypes.All, IntPtr.Zero, (NetTime)timeStart, (NetTime)timeEnd);

                DhNetRecordFileInfo netRecordFileInfo;
                try
                {
                    // FindNextFile returning false ends the loop; each found entry is wrapped by
                    // the vendor factory.
                    while (DhClient.FindNextFile(findHandle, out netRecordFileInfo))
                    {
                        result.Add(Factory.CreateNetRecordFileInfo(netRecordFileInfo));
                    }
                }
                finally
                {
                    // The search handle is closed even if the factory or FindNextFile throws,
                    // before the outer catch swallows the exception.
                    DhClient.FindClose(findHandle);
                }
            }
            catch
            {}
            

            return result;
        }

        /// <summary>
        /// Starts remote playback of one found record; netRecordFileInfo must be a
        /// DahuaNetRecordFileInfo, since its Struct is what the SDK receives.
        /// </summary>
        public override int PlaybackByRecordFile(DeviceConnection deviceConnection, INetRecordFileInfo netRecordFileInfo,
            IntPtr hWnd,
            Delegate cbDownloadPosCallBack,
            Delegate cbRealDataCallBack)
        {
            return DhClient.PlayBackByRecordFileEx(((DahuaDeviceConnection)deviceConnection).LoginId,
                ((DahuaNetRecordFileInfo)netRecordFileInfo).Struct, hWnd,
                (FDownloadPosCallBack)cbDownloadPosCallBack,
                (FRealDataCallBack)cbRealDataCallBack);
        }

        public override void StopPlayBack(int playbackId)
        {
            DhClient.StopPlayBack(playbackId);
        }

        public override void SeekPlayBack(int playbackId, uint offsetTime, uint offsetByte)
        {
            DhClient.SeekPlayBack(playbackId, offsetTime, offsetByte);
        }

        public override void PlayBackControlDirection(int playbackId, bool backwardPlayDirection)
        {
            DhClient.PlayBackControlDirection(playbackId, backwardPlayDirection);
        }

        public override void PausePlayBack(int playbackId, bool pausePlayback)
        {
            DhClient.PausePlayBack(playbackId, pausePlayback);
        }

        /// <summary>
        /// true only means FastPlayBack did not throw; the SDK's return value is not checked.
        /// </summary>
        public override bool FastPlayBack(int playbackId)
        {
            try
            {
                DhClient.FastPlayBack(playbackId);    
                return true;
            }
            catch
            {}
            return false;
        }

        /// <summary>
        /// Same contract as FastPlayBack: success means no exception was thrown.
        /// </summary>
        public override bool SlowPlayBack(int playbackId)
        {
            try
            {
                DhClient.SlowPlayBack(playbackId);
                return true;
            }
            catch
            { }
            return false;
        }

        public override void NormalPlayBack(int playbackId)
        {
            DhClient.NormalPlayBack(playbackId);
        }

        public override void StepPlayBack(int playbackId, bool stop)
        {
            DhClient.StepPlayBack(playbackId, stop);
        }

        /// <summary>
        /// Downloads the channel's recording between the two times into fileNameToSave and returns
        /// the SDK's download handle; progress comes through the cast FTimeDownloadPosCallBack.
        /// </summary>
        public override int DownloadByTime(DeviceConnection deviceConnection, int channelId, DateTime timeStart, DateTime timeEnd,
            string fileNameToSave, Delegate cbDownloadPosCallBack)
        {
            return DhClient.DownloadByTime(((DahuaDeviceConnection) deviceConnection).LoginId, channelId, (NetTime)timeStart,
                                          (NetTime)timeEnd, fileNameToSave, (FTimeDownloadPosCallBack)cbDownloadPosCallBack);
        }

        /// <summary>
        /// Time-range playback into hWnd, with the same delegate casts as PlaybackByRecordFile.
        /// </summary>
        public override int PlayBackByTimeEx(DeviceConnection deviceConnection, int channelId,
            DateTime timeStart, DateTime timeEnd, IntPtr hWnd,
            Delegate cbDownloadPosCallBack, Delegate cbRealDataCallBack)
        {
            return DhClient.PlayBackByTimeEx(((DahuaDeviceConnection)deviceConnection).LoginId, channelId,
                (NetTime)timeStart, (NetTime)timeEnd, hWnd, (FDownloadPosCallBack)cbDownloadPosCallBack,
                (FRealDataCallBack)cbRealDataCallBack);
        }

        /// <summary>
        /// Translates the neutral direction, zoom, aperture or focus command into a Dahua PTZ
        /// command and sends it with the given speed. Failures are logged and not rethrown.
        /// </summary>
        public override void PtzMove(DeviceConnection deviceConnection, int channelId, PtzDirectionCommand ptzDirectionCommand, byte ptzSpeed, bool performStop)
        {
            DhPtzCommands dhPtzCommands;
            // Focus increase maps to FarOff and focus decrease to Near; zoom and aperture map to
            // the matching add and reduce commands.
            switch (ptzDirectionCommand)
            {
                case PtzDirectionCommand.Up:
                    dhPtzCommands = DhPtzCommands.Up;
                    break;
                case PtzDirectionCommand.Down:
                    dhPtzCommands = DhPtzCommands.Down;
                    break;
                case PtzDirectionCommand.Left:
                    dhPtzCommands = DhPtzCommands.Left;
                    break;
                case PtzDirectionCommand.Right:
                    dhPtzCommands = DhPtzCommands.Right;
                    break;
                case PtzDirectionCommand.LeftUp:
                    dhPtzCommands = DhPtzCommands.LeftUp;
                    break;
                case PtzDirectionCommand.RightUp:
                    dhPtzCommands = DhPtzCommands.RightUp;
                    break;
                case PtzDirectionCommand.LeftDown:
                    dhPtzCommands = DhPtzCommands.LeftDown;
                    break;
                case PtzDirectionCommand.RightDown:
                    dhPtzCommands = DhPtzCommands.RightDown;
                    break;
                case PtzDirectionCommand.ZoomInc:
                    dhPtzCommands = DhPtzCommands.ZoomAdd;
                    break;
                case PtzDirectionCommand.ZoomDec:
                    dhPtzCommands = DhPtzCommands.ZoomDec;
                    break;
                case PtzDirectionCommand.AppertureInc:
                    dhPtzCommands = DhPtzCommands.ApertureIncrease;
                    break;
                case PtzDirectionCommand.AppertureDec:
                    dhPtzCommands = DhPtzCommands.ApertureReduce;
                    break;
                case PtzDirectionCommand.FocusInc:
                    dhPtzCommands = DhPtzCommands.FarOff;
                    break;
                case PtzDirectionCommand.FocusDec:
                    dhPtzCommands = DhPtzCommands.Near;
                    break;
                // Commands with no mapping return without contacting the device.
                default:
                    return;
            }
            try
            {
                // The same speed goes in both of the first two parameter slots, the third is 0,
                // and performStop is passed through.
                DhClient.DhPtzControlEx(((DahuaDeviceConnection) deviceConnection).LoginId, channelId,
                    dhPtzCommands, ptzSpeed, ptzSpeed, 0, performStop);
            }
            catch (Exception ex)
            {
                Logger.Error("method: {0}; message: {1}",
                             MethodBase.GetCurrentMethod().Name,
                             ex.Message);
            }
        }

        /// <summary>
        /// Sends MoveAbsolutely with shiftX, shiftY and shiftZoom in the three parameter slots;
        /// errors are logged and swallowed.
        /// </summary>
        public override void PtzFastGoTo(DeviceConnection deviceConnection, int channelId, int shiftX, int shiftY, int shiftZoom)
        {
            try
            {
                DhClient.DhPtzControlEx(((DahuaDeviceConnection)deviceConnection).LoginId, channelId,
                    DhPtzCommands.MoveAbsolutely, shiftX, shiftY, shiftZoom, false);
            }
            catch (Exception ex)
            {
                Logger.Error("method: {0}; message: {1}",
                             MethodBase.GetCurrentMethod().Name,
                             ex.Message);
            }
        }

        /// <summary>
        /// PointMove carries the preset number in the second parameter slot, with zero in the first
        /// and third.
        /// </summary>
        public override void PtzGoToPreset(DeviceConnection deviceConnection, int channelId, int presetNumber)
        {
            try
            {
                DhClient.DhPtzControlEx(((DahuaDeviceConnection)deviceConnection).LoginId, channelId,
                    DhPtzCommands.PointMove, 0, presetNumber, 0, false);
            }
            catch (Exception ex)
            {
                Logger.Error("method: {0}; message: {1}",
                             MethodBase.GetCurrentMethod().Name,
                             ex.Message);
            }
        }

        /// <summary>
        /// Maps the tour action to the Dahua value and sends IdMotion with the tour number first
        /// and the action in the third slot; unknown actions return without a call.
        /// </summary>
        public override void PtzPerformTour(DeviceConnection deviceConnection, int channelId, int tourNumber, PtzTourAction ptzTourAction)
        {
            DahuaPtzTourAction dhTourAction;

            switch (ptzTourAction)
            {
                case PtzTourAction.Start:
                    dhTourAction = DahuaPtzTourAction.Start;
                    break;
                case PtzTourAction.Stop:
                    dhTourAction = DahuaPtzTourAction.Stop;
                    break;
                case PtzTourAction.Auto:
                    dhTourAction = DahuaPtzTourAction.Auto;
                    break;
                default:
                    return;
            }

            try
            {
                DhClient.DhPtzControlEx(((DahuaDeviceConnection)deviceConnection).LoginId, channelId,
                    DhPtzCommands.IdMotion, tourNumber, 0, (int)dhTourAction, false);

            }
            catch (Exception ex)
            {
                Logger.Error("method: {0}; message: {1}",
                             MethodBase.GetCurrentMethod().Name,
                             ex.Message);
                // Unlike PtzMove, PtzFastGoTo and PtzGoToPreset, tour and line-scan failures are
                // rethrown after logging, so callers must handle them.
                throw;
            }
        }

        public override void PtzPerformLineScan(DeviceConnection deviceConnection, int channelId, bool performStop, uint speed = 4)
        {
            try
            {
                // performStop chooses between stopping motion and starting a sector scan; all
                // three parameter slots are zero.
                DhClient.DhPtzControlEx(((DahuaDeviceConnection)deviceConnection).LoginId, channelId,
                    performStop ? DhPtzCommands.FunctionsStopMotion : DhPtzCommands.SectorScan, 0, 0, 0, false);
            }
            catch (Exception ex)
            {
                Logger.Error("method: {0}; message: {1}",
                             MethodBase.GetCurrentMethod().Name,
                             ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Gives the base class the Dahua factory, which also wraps record-file results and device
        /// search entries here.
        /// </summary>
        internal override VendorFactory Factory
        {
            get
            {                
                return DahuaFactory.Instance;
            }
        }

        /// <summary>
        /// The same alarm service whose message callback Init registers with DhClient.
        /// </summary>
        internal override AlarmService AlarmService
        {
            get
            {
                return DahuaAlarmService.Instance;
            }
        }

        /// <summary>
        /// The handler and delegate are stored before the search starts, so callbacks arriving
        /// right away find _onNewDevice set.
        /// </summary>
        public override void StartSearchDevices(Action<SearchDevicesEventArgs> onNewDevice)
        {
            _cbSearchDevices = SearchDevicesCb;
            _onNewDevice = onNewDevice;
            _searchHandle = DhClient.StartSearchDevices(_cbSearchDevices);
        }

        /// <summary>
        /// Called by the SDK for each discovered device; entries that pass the filter are turned
        /// into DeviceSearchInfo and passed to the caller's handler.
        /// </summary>
        private void SearchDevicesCb(DeviceNetInfoEx deviceNetInfoEx, IntPtr dwUser)
        {
            // Only IPv4 entries with a nonzero port and a device type other than "PC-NVR" are
            // reported; all others are dropped.
            if (deviceNetInfoEx.ipVersion != 4 || deviceNetInfoEx.port == 0 || deviceNetInfoEx.deviceType == "PC-NVR")
                return;

            var deviceSearchInfo = new DeviceSearchInfo(Factory, deviceNetInfoEx.ipAddress, deviceNetInfoEx.port, 
                deviceNetInfoEx.deviceType, deviceNetInfoEx.serialNo, deviceNetInfoEx.videoInputCh, 
                deviceNetInfoEx.remoteVideoInputCh, deviceNetInfoEx.videoOutputCh, 
                deviceNetInfoEx.alarmInputCh, deviceNetInfoEx.alarmOutputCh, deviceNetInfoEx.mac);
            var e = new SearchDevicesEventArgs(deviceSearchInfo);
            _onNewDevice(e);
        }

        /// <summary>
        /// Passes through the SDK's product definition for the logged-in device.
        /// </summary>
        public DhProductionDefinition QueryProductionDefinition(DeviceConnection deviceConnection)
        {
            return DhClient.QueryProductionDefinition(((DahuaDeviceConnection)deviceConnection).LoginId);
        }

        private const int InvalidChannel = -1; 
        /// <summary>
        /// Used by the PTZ methods to log the method name and exception message.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
