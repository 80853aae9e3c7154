namespace Entities.DeviceOriented.HikVision
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;

    using NLog;

    using SdkWrapper;
    using SdkWrapper.Hik;
    using SdkWrapper.Hik.Sadp;

    /// <summary>
    ///     Singleton wrap around SdkWrapper that conatins implementation specific to Hik.
    /// </summary>
    internal sealed class HikSdkImplementor : SdkImplementor
    {
        /// <summary>
        /// Used to log PTZ failures.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        ///     Represents not defined channel.
        /// </summary>
        private const int InvalidChannel = -1;

        /// <summary>
        ///     Represents callback from cleanup device search.
        /// </summary>
        private FDeviceSearch _cbDeviceSearch;

        /// <summary>
        ///     Represents callback to invoke when device was found.
        /// </summary>
        private Action<SearchDevicesEventArgs> _onNewDevice;

        /// <summary>
        /// Created through Singleton, so Init runs only once per process.
        /// </summary>
        private HikSdkImplementor()
        {
            Init();
        }

        /// <summary>
        ///     Gets instance of <see cref="HikSdkImplementor" />.
        /// </summary>
        public static HikSdkImplementor Instance
        {
            get { return Singleton<HikSdkImplementor>.Instance; }
        }

        #region Private fields

        /// <summary>
        ///     Represents callback to pass HIK SDK exceptions.
        /// </summary>
        private FExceptionCallBack _cbExceptionCallBack;

        /// <summary>
        ///     Indicates whether SadpClient_Start() was executed.
        /// </summary>
        private bool _isSadpClientExecuted;

        /// <summary>
        /// Used only to tell the user when device search cannot start.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern void MessageBox(IntPtr hWnd, String text, String caption, uint type);
        #endregion

        #region Event handling

        internal event EventHandler<HikDeviceExceptionEventArgs> DeviceException;

        private void OnDeviceException(HikDeviceExceptionEventArgs e)
        {
            var handler = DeviceException;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion
    
        #region Encoding 

        /// <summary>
        /// Character encoding that the rest of the wrapper uses for text from the device.
        /// </summary>
        private readonly Encoding _currentEncoding = Encoding.GetEncoding("iso-8859-5");

        internal override Encoding CurrentEncoding
        {
            get { return _currentEncoding; }
        }

        #endregion

        /// <summary>
        ///     Initiates HIK SDK.
        /// </summary>
        private void Init()
        {
            // Order matters: the SDK is initialized before the timeout and the callbacks are set.
            HikClient.Init();
            // Connect timeout of 3000 ms for SDK connections, with 0 for the second argument.
            HikClient.SetConnectTime(3000, 0);
            // The delegate is kept in a field so the garbage collector does not collect it while
            // native code still holds a pointer to it.
            _cbExceptionCallBack = ExceptionCallBack;
            // All device alarm messages go to the HikAlarmService singleton.
            HikClient.SetDVRMessageCallBack_V30(HikAlarmService.Instance.CbMessageCallBack);
            HikClient.SetExceptionCallBack_V30(_cbExceptionCallBack);
        }

        /// <summary>
        ///     DVR SDK exception callback.
        /// </summary>
        /// <param name="messageType"> Exception type </param>
        /// <param name="userId"> Device ID </param>
        /// <param name="handle"> Handler of exception </param>
        /// <param name="pUser"> User data </param>
        private void ExceptionCallBack(HikExceptionMessageTypes messageType, int userId, int handle, IntPtr pUser)
        {
            // Runs on an SDK callback thread. DeviceException handlers must return quickly and
            // must not throw back into native code.
            OnDeviceException(new HikDeviceExceptionEventArgs(messageType, handle, userId));
        }

        /// <summary>
        ///     Performs clean up of HIK SDK.
        /// </summary>
        ~HikSdkImplementor()
        {
            // The finalizer releases the SDK. It runs on the finalizer thread, only after the
            // singleton is no longer referenced.
            HikClient.Cleanup();
        }

        /// <summary>
        ///     Stops searching of new Camera on the network.
        /// </summary>
        public override void StopSearchDevices()
        {
            // Stop does nothing unless a search started successfully, so repeated calls are
            // harmless.
            if (!_isSadpClientExecuted)
            {
                return;
            }
            _isSadpClientExecuted = false;
            SadpClient.Stop();
            // The callbacks are cleared only after SadpClient.Stop, so no device-found callback
            // can reach a null delegate.
            _onNewDevice = null;
            _cbDeviceSearch = null;
        }

        /// <summary>
        ///     Gets channel names.
        /// </summary>
        /// <param name="deviceConnection"> Device identifier </param>
        /// <param name="channelCount"> Channel count </param>
        /// <returns> List with names of channels </returns>
        public override List<string> GetChannelNames(DeviceConnection deviceConnection, int channelCount)
        {
            throw new NotImplementedException();
        }

        #region SDK class methods

        /// <summary>
        ///     Login to device to execute any method.
        /// </summary>
        /// <param name="ip"> IP Address </param>
        /// <param name="port"> Port </param>
        /// <param name="userName"> User name </param>
        /// <param name="password"> Password </param>
        /// <param name="deviceInfo"> Device info </param>
        /// <returns> Login Id </returns>
        /// <exception cref="JalteVikSdkWrapperException" />
        public int Login(string ip, ushort port, string userName, string password, out DeviceInfoV30 deviceInfo)
        {
            deviceInfo = new DeviceInfoV30();
            // The SDK fills the DeviceInfoV30 object that is passed in. The returned login id is
            // used for every later per-device call.
            return HikClient.Login(ip, port, userName, password, deviceInfo);
        }

        /// <summary>
        ///     Ends communication with device.
        /// </summary>
        /// <param name="loginId"> Login Id </param>
        public override void Logout(int loginId)
        {
            HikClient.Logout(loginId);
        }

        /// <summary>
        ///     Gets parameters of video encoding for specified channel.
        /// </summary>
        /// <param name="deviceConnection"> Device identifier </param>
        /// <param name="channelNumber"> Channel number </param>
        /// <returns> Parameters of video encoding </returns>
        public NetDvrCompressionCfgV30 GetChannelCompressionSettings(DeviceConnection deviceConnection,
            int channelNumber)
        {
            // GetStructure passes a native buffer and its size, and converts the SDK's result into
            // the managed structure.
            return
                GetStructure<NetDvrCompressionCfgV30>(
                    (ptr, structSize) =>
                        HikClient.GetDvrConfig(((HikDeviceConnection)deviceConnection).LoginId,
                            DvrConfigCommands.NetDvrGetCompressCfgV30, channelNumber, ptr, (uint)structSize));
        }

        /// <summary>
        ///     Gets camera device settings.
        /// </summary>
        /// <param name="deviceConnection"> Device identifier </param>
        /// <returns> Device settings </returns>
        public NetDvrDeviceCfgV40 GetDeviceSettings(DeviceConnection deviceConnection)
        {
            // InvalidChannel (-1) is passed because these are device-wide settings, not
            // per-channel ones.
            return
                GetStructure<NetDvrDeviceCfgV40>(
                    (ptr, structSize) =>
                        HikClient.GetDvrConfig(((HikDeviceConnection)deviceConnection).LoginId,
                            DvrConfigCommands.NetDvrGetDeviceCfgV40, InvalidChannel, ptr, (uint)structSize));
        }

        /// <summary>
        ///     Sets camera device settings.
        /// </summary>
        /// <param name="deviceConnection"> Device identifier </param>
        /// <param name="netDvrDeviceCfgV40"> Device settings </param>
        public void SetDeviceSettings(DeviceConnection deviceConnection, NetDvrDeviceCfgV40 netDvrDeviceCfgV40)
        {
            // SetStructure marshals the structure into native memory before the SDK call.
            SetStructure(netDvrDeviceCfgV40,
                (ptr, structSize) =>
                    HikClient.SetDvrConfig(((HikDeviceConnection)deviceConnection).LoginId,
                        DvrConfigCommands.NetDvrSetDeviceCfgV40, InvalidChannel, ptr, (uint)structSize));
        }

        /// <summary>
        ///     Gets network settings of device.
        /// </summary>
        /// <param name="deviceConnection"> Device identifier </param>
        /// <returns> Network settings </returns>
        public NetDvrNetCfgV30 GetNetworkSettings(DeviceConnection deviceConnection)
        {
            return
                GetStructure<NetDvrNetCfgV30>(
                    (ptr, structSize) =>
                        HikClient.GetDvrConfig(((HikDeviceConnection)deviceConnection).LoginId,
                            DvrConfigCommands.NetDvrGetNetCfgV30, InvalidChannel, ptr, (uint)structSize));
        }

        /// <summary>
        ///     Sets network settings of device.
        /// </summary>
        /// <param name="deviceConnection"> Device identifier </param>
        /// <param name="netDvrNetCfgV30"> Network settings </param>
        public void SetNetworkSettings(DeviceConnection deviceConnection, NetDvrNetCfgV30 netDvrNetCfgV30)
        {
            SetStructure(netDvrNetCfgV30,
                (ptr, structSize) =>
                    HikClient.SetDvrConfig(((HikDeviceConnection)deviceConnection).LoginId,
                        DvrConfigCommands.NetDvrSetNetCfgV30, InvalidChannel, ptr, (uint)structSize));
        }

        /// <summary>
        ///     Gets device Real Time Streaming Protocol settings.
        /// </summary>
        /// <param name="deviceConnection"> Device identifier </param>
        /// <returns> Device Real Time Streaming Protocol settings </returns>
        public NetDvrRtspCfg GetRtspSettings(DeviceConnection deviceConnection)
        {
            // RTSP settings use a dedicated SDK call instead of the generic GetDvrConfig.
            return HikClient.GetRtspConfig(((HikDeviceConnection)deviceConnection).LoginId);
        }

        /// <summary>
        ///     Sets device Real Time Streaming Protocol settings.
        /// </summary>
        /// <param name="deviceConnection"> Device identifier </param>
        /// <param name="netDvrRtspCfg"> Device Real Time Streaming Protocol settings </param>
        public void SetRtspSettings(DeviceConnection deviceConnection, NetDvrRtspCfg netDvrRtspCfg)
        {
            HikClient.SetRtspConfig(((HikDeviceConnection)deviceConnection).LoginId, netDvrRtspCfg);
        }

        /// <summary>
        ///     Gets picture settings for selected channel.
        /// </summary>
        /// <param name="deviceConnection"> Device ID </param>
        /// <param name="channelNumber"> Channel number </param>
        /// <returns> Picture settings </returns>
        public NetDvrPiccfgV30 GetChannelSettings(DeviceConnection deviceConnection, int channelNumber)
        {
            return
                GetStructure<NetDvrPiccfgV30>(
                    (ptr, structSize) =>
                        HikClient.GetDvrConfig(((HikDeviceConnection)deviceConnection).LoginId,
                            DvrConfigCommands.NetDvrGetPiccfgV30, channelNumber, ptr, (uint)structSize));
        }

        /// <summary>
        ///     Gets available channels.
        /// </summary>
        /// <param name="deviceConnection"> Device identifier </param>
        /// <returns> Available channels </returns>
        public NetDvrIpParaCfgV40 GetChannelsAccessibility(DeviceConnection deviceConnection)
        {
            // Channel argument is fixed at 1 for the IP channel query.
            return
                GetStructure<NetDvrIpParaCfgV40>(
                    (ptr, structSize) =>
                        HikClient.GetDvrConfig(((HikDeviceConnection)deviceConnection).LoginId,
                            DvrConfigCommands.NetDvrGetIpparaCfgV40, 1, ptr, (uint)structSize));
        }

        #endregion

        #region SDK player methods

        public override int RealPlayStart(DeviceConnection deviceConnection, int channelNum, StreamTypes streamType)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Starts video streaming.
        /// </summary>
        /// <param name="deviceConnection"> </param>
        /// <param name="channelNum"> </param>
        /// <param name="streamType"> </param>
        /// <param name="cbRealDataCallBack"> </param>
        /// <returns> </returns>
        public int RealPlayStart(DeviceConnection deviceConnection, int channelNum, StreamTypes streamType,
            FRealDataCallBack cbRealDataCallBack)
        {
            // No window handle: video arrives only through the data callback. The main stream uses
            // link mode 0; every other stream type uses int.MinValue.
            var clientInfo = new NetDvrClientInfo
            {
                hPlayWnd = IntPtr.Zero,
                lChannel = channelNum,
                lLinkMode =
                    streamType == StreamTypes.MainStream ? 0 : int.MinValue,
                sMultiCastIP = string.Empty
            };
            // Last argument 1 is passed to RealPlayV30 unchanged. The caller must keep the
            // callback delegate alive for as long as the play id is in use.
            return HikClient.RealPlayV30(((HikDeviceConnection)deviceConnection).LoginId, ref clientInfo,
                cbRealDataCallBack, IntPtr.Zero, 1);
        }

        public override void RealPlayPause(int nPort, bool pause)
        {
            throw new NotImplementedException();
        }

        public override int BindHwndToPort(IntPtr hWnd)
        {
            throw new NotImplementedException();
        }

        public override void UnbindHwndFromPort(int nPort)
        {
            throw new NotImplementedException();
        }

        public override void RealPlayStop(int playId)
        {
            // Stops the stream whose play id RealPlayStart returned.
            HikClient.StopRealPlay(playId);
        }

        public override void StartRecord(int playId, string fileName)
        {
            throw new NotImplementedException();
        }

        public override void StopRecord(int playId)
        {
            throw new NotImplementedException();
        }

        public override int GetFreePort()
        {
            throw new NotImplementedException();
        }

        public override void ReleasePort(int nPort)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Feeds input data to playback decoder, the decoder will continue to decoding and showing.
        /// </summary>
        /// <param name="nPort"> The port number. </param>
        /// <param name="buffer"> The buffer pointer. </param>
        /// <param name="nSize"> Buffer size. </param>
        public override void InputData(int nPort, IntPtr buffer, uint nSize)
        {
            throw new NotImplementedException();
        }

        public override void SetRealDataCallBack(int playId, Delegate cbRealDataCallBack)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Sets callback to capture an event that file is ended.
        /// </summary>
        /// <param name="nPort"> The port number. </param>
        /// <param name="cbFileEnd"> The end-of-file-playing callback function. </param>
        public override void SetFileEndCallBack(int nPort, Delegate cbFileEnd)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Opens stream file for playback.
        /// </summary>
        /// <param name="nPort"> The port number. </param>
        /// <param name="fileName"> FileName name. </param>
        public override void OpenFile(int nPort, string fileName)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        ///     Closes an opened file.
        /// </summary>
        /// <param name="nPort"> The port number. </param>
        public override void CloseFile(int nPort)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Any failure gives an empty or partial list instead of an exception, so an empty result
        /// does not prove that no recordings exist.
        /// </summary>
        public override List<INetRecordFileInfo> QueryRecordFiles(DeviceConnection deviceConnection, int channelId, DateTime timeStart, DateTime timeEnd)
        {
            var records = new List<INetRecordFileInfo>();
            try
            {
                // The device compares these time fields directly; DateTime.Kind is not taken into
                // account.
                var condition = new NetDvrFileCond
                {
                    lChannel = channelId,
                    dwFileType = 0xff,
                    dwIsLocked = 0xff,
                    struStartTime = new NetDvrTime
                    {
                        dwYear = (uint)timeStart.Year,
                        dwMonth = (uint)timeStart.Month,
                        dwDay = (uint)timeStart.Day,
                        dwHour = (uint)timeStart.Hour,
                        dwMinute = (uint)timeStart.Minute,
                        dwSecond = (uint)timeStart.Second
                    },
                    struStopTime = new NetDvrTime
                    {
                        dwYear = (uint)timeEnd.Year,
                        dwMonth = (uint)timeEnd.Month,
                        dwDay = (uint)timeEnd.Day,
                        dwHour = (uint)timeEnd.Hour,
                        dwMinute = (uint)timeEnd.Minute,
                        dwSecond = (uint)timeEnd.Second
                    }
                };
                var findHandle = HikClient.FindFile_V30(((HikDeviceConnection)deviceConnection).LoginId, condition);
                try
                {
                    var moreRecords = true;
                    // Reads records until FindNextFile_V30 returns anything other than Success or
                    // SuccessWithFilter.
                    while (moreRecords)
                    {
                        var netDvrFile = new NetDvrFindDataV30();
                        FindNextFileResult result = HikClient.FindNextFile_V30(findHandle, ref netDvrFile);
                        if ((result == FindNextFileResult.Success) || (result == FindNextFileResult.SuccessWithFilter))
                        {
                            // some records have wrong year = 0
                            if (netDvrFile.struStartTime.dwYear != 0 && netDvrFile.struStopTime.dwYear != 0)
                            {
                                // A record the factory cannot convert is added as null.
                                records.Add(Factory.CreateNetRecordFileInfo(netDvrFile));
                            }
                        }
                        else
                        {
                            moreRecords = false;
                        }
                    }
                }
                finally
                {
                    // The search handle is closed even if reading throws.
                    HikClient.FindClose_V30(findHandle);
                }
            }
            catch (Exception)
            {
                //ignored
            }
            return records;
        }

        public override int PlaybackByRecordFile(DeviceConnection deviceConnection, INetRecordFileInfo netRecordFileInfo, IntPtr hWnd, Delegate cbDownloadPosCallBack, Delegate cbRealDataCallBack)
        {
            throw new NotImplementedException();
        }

        public override void StopPlayBack(int playbackId)
        {
            throw new NotImplementedException();
        }

        public override void SeekPlayBack(int playbackId, uint offsetTime, uint offsetByte)
        {
            throw new NotImplementedException();
        }

        public override void PlayBackControlDirection(int playbackId, bool backwardPlayDirection)
        {
            throw new NotImplementedException();
        }

        public override void PausePlayBack(int playbackId, bool pausePlayback)
        {
            throw new NotImplementedException();
        }

        public override bool FastPlayBack(int playbackId)
        {
            throw new NotImplementedException();
        }

        public override bool SlowPlayBack(int playbackId)
        {
            throw new NotImplementedException();
        }

        public override void NormalPlayBack(int playbackId)
        {
            throw new NotImplementedException();
        }

        public override void StepPlayBack(int playbackId, bool stop)
        {
            throw new NotImplementedException();
        }

        public override int DownloadByTime(DeviceConnection deviceConnection, int channelId, DateTime timeStart, DateTime timeEnd, string fileNameToSave, Delegate cbDownloadPosCallBack)
        {
            throw new NotImplementedException();
        }

        public override int PlayBackByTimeEx(DeviceConnection deviceConnection, int channelId, DateTime timeStart, DateTime timeEnd, IntPtr hWnd,
            Delegate cbDownloadPosCallBack, Delegate cbRealDataCallBack)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region PTZ

        public override void PtzMove(DeviceConnection deviceConnection, int channelId, PtzDirectionCommand ptzDirectionCommand, Byte ptzSpeed, bool performStop)
        {
            HikPtzCommand command;
            // Maps the common PTZ directions to SDK commands. Unmapped commands are ignored
            // silently.
            switch (ptzDirectionCommand)
            {
                case PtzDirectionCommand.Up:
                    command = HikPtzCommand.TiltUp;
                    break;
                case PtzDirectionCommand.Down:
                    command = HikPtzCommand.TiltDown;
                    break;
                case PtzDirectionCommand.Left:
                    command = HikPtzCommand.PanLeft;
                    break;
                case PtzDirectionCommand.Right:
                    command = HikPtzCommand.PanRight;
                    break;
                case PtzDirectionCommand.LeftUp:
                    command = HikPtzCommand.UpLeft;
                    break;
                case PtzDirectionCommand.RightUp:
                    command = HikPtzCommand.UpRight;
                    break;
                case PtzDirectionCommand.LeftDown:
                    command = HikPtzCommand.DownLeft;
                    break;
                case PtzDirectionCommand.RightDown:
                    command = HikPtzCommand.DownRight;
                    break;
                case PtzDirectionCommand.ZoomInc:
                    command = HikPtzCommand.ZoomTele;
                    break;
                case PtzDirectionCommand.ZoomDec:
                    command = HikPtzCommand.ZoomWide;
                    break;
                case PtzDirectionCommand.FocusInc:
                    command = HikPtzCommand.FocusFar;
                    break;
                case PtzDirectionCommand.FocusDec:
                    command = HikPtzCommand.FocusNear;
                    break;
                case PtzDirectionCommand.AppertureInc:
                    command = HikPtzCommand.IrisOpen;
                    break;
                case PtzDirectionCommand.AppertureDec:
                    command = HikPtzCommand.IrisClose;
                    break;
                default:
                    return; // no iterpretation for this command
            }
            try
            {
                // performStop tells the camera whether to start or stop the motion. Errors are
                // logged and swallowed, so the caller never sees a failed PTZ move.
                HikClient.PtzControlWithSpeed_Other(((HikDeviceConnection) deviceConnection).LoginId, channelId, command, performStop, ptzSpeed);
            }
            catch (Exception exc)
            {
                Logger.Error("method: {0}; message: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, exc.Message); 
            }
        }

        public override void PtzFastGoTo(DeviceConnection deviceConnection, int channelId, int shiftX, int shiftY, int shiftZoom)
        {
            throw new NotImplementedException();
        }

        public override void PtzGoToPreset(DeviceConnection deviceConnection, int channelId, int presetNumber)
        {
            try
            {
                // Errors are logged and swallowed here; tour and line scan errors are rethrown.
                HikClient.PtzPreset_Other(((HikDeviceConnection) deviceConnection).LoginId, channelId, HikPtzCommand.GotoPreset, (uint) presetNumber);
            }
            catch (Exception exc)
            {
                Logger.Error("method: {0}; message: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, exc.Message);
            }
        }

        public override void PtzPerformTour(DeviceConnection deviceConnection, int channelId, int tourNumber, PtzTourAction ptzTourAction)
        {
            HikPtzCommand command; 
            switch (ptzTourAction)
            {
                // Start and Auto both run the cruise.
                case PtzTourAction.Start:
                case PtzTourAction.Auto:
                    command = HikPtzCommand.RunCruise;
                    break;
                case PtzTourAction.Stop:
                    command = HikPtzCommand.StopCruise;
                    break;
                default:
                    return;
            }
            try
            {
                // The tour number is cast to byte, so values above 255 wrap around; for example,
                // 257 becomes 1.
                HikClient.PtzCruise_Other(((HikDeviceConnection) deviceConnection).LoginId, channelId, command, (byte)tourNumber, 0, 0);
            }
            catch (Exception exc)
            {
                Logger.Error("method: {0}; message: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, exc.Message);
                throw;
            }
        }

        public override void PtzPerformLineScan(DeviceConnection deviceConnection, int channelId, bool performStop, uint speed = 4)
        {
            try
            {
                // Auto pan at the given speed (default 4); performStop stops it.
                HikClient.PtzControlWithSpeed_Other(((HikDeviceConnection) deviceConnection).LoginId, channelId, HikPtzCommand.PanAuto, performStop, (int)speed);
            }
            catch (Exception exc)
            {
                Logger.Error("method: {0}; message: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, exc.Message);
                throw;
            }
        }

        #endregion

        #region Basic class methods

        /// <summary>
        ///     Gets instance of <see cref="HikFactory" />
        /// </summary>
        internal override VendorFactory Factory
        {
            get { return HikFactory.Instance; }
        }

        /// <summary>
        ///     Gets instance of <see cref="HikAlarmService" />.
        /// </summary>
        internal override AlarmService AlarmService
        {
            get { return HikAlarmService.Instance; }
        }

        #endregion

        #region Search device methods

        /// <summary>
        ///     Starts new Camera search on the network.
        /// </summary>
        /// <param name="onNewDevice">
        ///     Callback that sets handler for <see cref="SdkImplementor.SearchDevicesCb" /> event.
        ///     Must be specified.
        /// </param>
        /// <exception cref="JalteVikSdkWrapperException">Failed to execute SDK method.</exception>
        public override void StartSearchDevices(Action<SearchDevicesEventArgs> onNewDevice)
        {
            // The callback delegate is kept in a field so it is not garbage-collected while the
            // SADP client still holds it.
            _cbDeviceSearch = SearchDevicesCb;
            _onNewDevice = onNewDevice;
            try
            {
                // The flag is set only after Start succeeds, so StopSearchDevices does nothing
                // after a failed start.
                SadpClient.Start(_cbDeviceSearch);
                _isSadpClientExecuted = true;
            }
            catch (Exception)
            {
                // A failed start is not rethrown; a warning box tells the user to reinstall
                // WinPcap, and the caller is not told of the failure.
                MessageBox(IntPtr.Zero, Resources.HikSdkImplementor_StartSearchDevices_WinPcapReinstallSuggestionMessage, Resources.HikSdkImplementor_StartSearchDevices_WinPcapReinstallSuggestionCaption, 0x30);
            }
        }

        /// <summary>
        ///     Callback that receives new device found on the network.
        /// </summary>
        /// <param name="sadpDeviceInfo"> Found device parameters </param>
        /// <param name="userData"> User-defined data passed through callback function </param>
        private void SearchDevicesCb(SadpDeviceInfo sadpDeviceInfo, IntPtr userData)
        {
            // Maps the SADP fields into DeviceSearchInfo. The four fields passed as 0 are not
            // supplied by SADP.
            var deviceSearchInfo = new DeviceSearchInfo(Factory, sadpDeviceInfo.Ipv4Address, (int)sadpDeviceInfo.Port, sadpDeviceInfo.DevDesc, sadpDeviceInfo.SerialNo, (ushort)sadpDeviceInfo.NumberOfEncoders, 0, 0, 0, 0, sadpDeviceInfo.Mac);
            var searchDevicesEventArgs = new SearchDevicesEventArgs(deviceSearchInfo);
            // Called from the SADP thread. onNewDevice must not be null; a null callback throws
            // here.
            _onNewDevice.Invoke(searchDevicesEventArgs);
        }

        #endregion

        #region Login async

        /// <summary>
        /// Passes the login info and device info to the SDK's StartLogin and returns its result
        /// unchanged.
        /// </summary>
        public int StartLogin(UserLoginInfo userLoginInfo, DeviceInfoV30 deviceInfo)
        {
            return HikClient.StartLogin(userLoginInfo, deviceInfo);
        }

        #endregion
    }
}
