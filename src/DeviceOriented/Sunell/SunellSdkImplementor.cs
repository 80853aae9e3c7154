/*
 * Wraps the Sunell client SDK behind the common SdkImplementor interface through one shared
 * instance. Construction obtains a CMS handle and uses it to start the online-status service and
 * the alarm center; the finalizer stops both and releases the handle. Device search, alarm
 * registration and the status service go through that handle, while login, settings and live data
 * use the per-connection NHandle from SunellDeviceConnection. Native callbacks are stored in
 * fields so they stay reachable while the SDK holds them. Status changes come out through
 * DeviceStatusUpdate, and discovered devices go to the action given to StartSearchDevices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using NLog;
using SdkWrapper.Sunell;

namespace Entities.DeviceOriented.Sunell
{
    /// <summary>
    /// Класс-декоратор для обертки SdkWrapper
    /// </summary>
    internal sealed class SunellSdkImplementor : SdkImplementor
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static, so it serialises Login across all callers in the process: one login's
        /// init-then-open pair never interleaves with another's.
        /// </summary>
        private static readonly object LockObject = new object();
        /// <summary>
        /// Returned by CmsInit and passed to every CMS-level call (status service, alarm center,
        /// searcher); the finalizer zeroes it after CmsUnInit.
        /// </summary>
        private int _cmsHandle;
        /// <summary>
        /// Held in a field because a delegate handed to native code must stay reachable from
        /// managed code, or the garbage collector may collect it while the SDK still calls it.
        /// </summary>
        private FSearchDevices _cbSearchDevices;
        /// <summary>
        /// Receives discovered devices; each StartSearchDevices call replaces it, and
        /// StopSearchDevices clears it.
        /// </summary>
        private Action<SearchDevicesEventArgs> _onNewDevice;
        /// <summary>
        /// IP addresses already registered with the alarm center; SubscribeToAlarm checks this list
        /// so that each address is added only once.
        /// </summary>
        private readonly List<string> _alarmDeviceList = new List<string>();
        /// <summary>
        /// Both status callbacks are kept in fields so they stay reachable while the SDK holds
        /// them; StopDeviceStatusesMonitoring nulls them after the service stops.
        /// </summary>
        private FDeviceInfoCallBack _cbDeviceInfoCallBack;
        private FDeviceStateCallBack _cbDeviceStateCallBack;
        /// <summary>
        /// Set when the local address is loopback. Status monitoring is then never started, and
        /// stopping it is skipped as well.
        /// </summary>
        private bool _noActiveNetworkCard;
        /// <summary>
        /// Limits the searcher's filter, listen address and callback registration to the first
        /// StartSearchDevices call.
        /// </summary>
        private bool _searchListnerIsSet;
        /// <summary>
        /// Keeps the search delegate alive for as long as the SDK may call the function pointer
        /// stored in _cbSearchDevicesPtr.
        /// </summary>
        private GCHandle _cbSearchDevicesGcHandle;
        private IntPtr _cbSearchDevicesPtr;
        private bool _denySunellSearch;

        /// <summary>
        /// The constructor is private so instances come through Instance. All SDK setup happens
        /// here, before any other member can use _cmsHandle.
        /// </summary>
        private SunellSdkImplementor()
        {
            CmsInit();
        }

        #region OnlineDevice

        /// <summary>
        /// Registers the info and state callbacks, binds the broadcast listener to this host's
        /// first IPv4 address, and only then starts the service.
        /// </summary>
        private void StartDeviceStatusesMonitoring()
        {
            string strLocalIp = GetLocalIpAddress();

            //Если плата не поднята, то PacketCount = 0, не работает
            if (strLocalIp == "127.0.0.1")
            {
                _noActiveNetworkCard = true;
                return;
            }

            _cbDeviceInfoCallBack = DeviceInfoCallBack;
            SunellClient.DeviceOnlineServiceSetDeviceInfoCallback(_cmsHandle, _cbDeviceInfoCallBack);

            _cbDeviceStateCallBack = DeviceStateCallBack;
            SunellClient.DeviceOnlineServiceSetDeviceStateCallback(_cmsHandle, _cbDeviceStateCallBack);

            SunellClient.DeviceOnlineServiceSetBroadcastListenAddr(_cmsHandle, strLocalIp);
            SunellClient.DeviceOnlineServiceStart(_cmsHandle);
        }

        /// <summary>
        /// Converts a native state report into SunellDeviceStatusEventArgs carrying the host IP,
        /// the port and an online flag that is true for any nonzero btOnlineState (1 gives online,
        /// 0 gives offline). Returns 0 to the SDK.
        /// </summary>
        private int DeviceStateCallBack(int cmsHandle, ref DeviceStateInfo deviceStateInfo, IntPtr dwUser)
        {
                OnDeviceStatusUpdate(new SunellDeviceStatusEventArgs(
                    deviceStateInfo.stInetAddr.hostIP,
                    deviceStateInfo.stInetAddr.port,
                    deviceStateInfo.btOnlineState != 0));

            return 0;
        }

        private int DeviceInfoCallBack(int cmsHandle, ref DeviceBaseInfo deviceBaseInfo, IntPtr dwUser)
        {
            return 0;
        }

        /// <summary>
        /// Runs when the instance is collected. It closes the alarm center, then the status
        /// service, then the CMS handle itself, because both services were opened on that handle.
        /// </summary>
        ~SunellSdkImplementor()
        {
            StopDeviceAlarmMonitoring();
            StopDeviceStatusesMonitoring();
            SunellClient.CmsUnInit(_cmsHandle);
            _cmsHandle = 0;
        }


        /// <summary>
        /// Removes every registered alarm device before closing the alarm center. _alarmDeviceList
        /// is not cleared here.
        /// </summary>
        private void StopDeviceAlarmMonitoring()
        {
            SunellClient.AlarmCenter2RemoveAll(_cmsHandle);
            SunellClient.AlarmCenter2Close(_cmsHandle);
        }

        private void StopDeviceStatusesMonitoring()
        {
            if (_noActiveNetworkCard)
            {
                return;
            }
            SunellClient.DeviceOnlineServiceStop(_cmsHandle);

            _cbDeviceStateCallBack = null;
            _cbDeviceInfoCallBack = null;
        }
#endregion
        #region Alarm
        /// <summary>
        /// The handle must exist before either service starts, because both are configured through
        /// it.
        /// </summary>
        private void CmsInit()
        {
            _cmsHandle = SunellClient.CmsInit();
            StartDeviceStatusesMonitoring();
            StartDeviceAlarmMonitoring();
        }

        /// <summary>
        /// The alarm callback comes from SunellAlarmService, so alarm events are handled there and
        /// not in this class. It is set before the center is opened.
        /// </summary>
        private void StartDeviceAlarmMonitoring()
        {
            SunellClient.AlarmCenter2_setAlarmCallbackExV2(_cmsHandle, SunellAlarmService.Instance.CbAlarmCallback);
            SunellClient.AlarmCenter2Open(_cmsHandle);
        }

        /// <summary>
        /// Raised from inside the native state callback, so its handlers run synchronously within
        /// the SDK's call.
        /// </summary>
        internal event EventHandler<SunellDeviceStatusEventArgs> DeviceStatusUpdate;

        /// <summary>
        /// Copies the delegate to a local first, so a handler removed between the null check and
        /// the call cannot cause a NullReferenceException.
        /// </summary>
        private void OnDeviceStatusUpdate(SunellDeviceStatusEventArgs e)
        {
            EventHandler<SunellDeviceStatusEventArgs> handler = DeviceStatusUpdate;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// The shared instance, taken from Singleton&lt;SunellSdkImplementor&gt;. SunellStream
        /// reaches the SDK through it.
        /// </summary>
        public static SunellSdkImplementor Instance { get { return Singleton<SunellSdkImplementor>.Instance; } }

        #endregion
        #region SearchDevices

        /// <summary>
        /// Stops the native searcher and drops the target. The listener setup from
        /// StartSearchDevices remains, so a later start skips that setup.
        /// </summary>
        public override void StopSearchDevices()
        {
            SunellClient.DeviceSearcherStop(_cmsHandle);
            _onNewDevice = null;
        }
        #endregion

        /// <summary>
        /// Queries the device through the connection's NHandle, passing its address packed into
        /// InetAddr. The port is cast to ushort, so a value above 65535 wraps (65536 becomes 0). A
        /// connection that is not a SunellDeviceConnection makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public DeviceSummaryParam GetDeviceSettings(DeviceConnection deviceConnection)
        {
            DeviceSummaryParam deviceSummaryParam = new DeviceSummaryParam();
            InetAddr inetAddr = new InetAddr()
            {
                // ReSharper disable once PossibleNullReferenceException
                hostIP = deviceConnection.CoupledDevice.IP,
                // ReSharper disable once PossibleNullReferenceException
                port = (ushort)deviceConnection.CoupledDevice.Port
            };
// ReSharper disable once PossibleNullReferenceException
            SunellClient.GetSystemInfo(((SunellDeviceConnection)deviceConnection).NHandle, inetAddr, ref deviceSummaryParam);
            return deviceSummaryParam;
        }

        /// <summary>
        /// This method and the get/set pairs below are thin wrappers. The SDK either fills the
        /// struct passed by ref or reads the one passed in, always through the connection's
        /// NHandle.
        /// </summary>
        public HostNetworkParam GetNetworkSettings(DeviceConnection deviceConnection)
        {
            HostNetworkParam hostNetworkParam = new HostNetworkParam();
            SunellClient.GetHostNetwork(((SunellDeviceConnection)deviceConnection).NHandle, ref hostNetworkParam);
            return hostNetworkParam;
        }

        public void SetNetworkSettings(DeviceConnection deviceConnection, HostNetworkParam hostNetworkParam)
        {
            SunellClient.SetHostNetwork(((SunellDeviceConnection)deviceConnection).NHandle, hostNetworkParam);
        }

        public DevicePortParam GetDevicePortSettings(DeviceConnection deviceConnection)
        {
            DevicePortParam devicePortParam = new DevicePortParam();
            SunellClient.GetDevicePort(((SunellDeviceConnection)deviceConnection).NHandle, ref devicePortParam);
            return devicePortParam;
        }

        public void SetDevicePortSettings(DeviceConnection deviceConnection, DevicePortParam devicePortParam)
        {
            SunellClient.SetDevicePort(((SunellDeviceConnection)deviceConnection).NHandle, devicePortParam);
        }

        /// <summary>
        /// Returns the settings of every stream at once; SunellStream picks its entry, from index 0
        /// to 3, out of AvStreamParams.
        /// </summary>
        public AllAvStreamParam GetAllAvStreamParam(DeviceConnection deviceConnection)
        {
            AllAvStreamParam allAvStreamParam = new AllAvStreamParam();
            SunellClient.GetGetAllAvStreamParam(((SunellDeviceConnection)deviceConnection).NHandle, ref allAvStreamParam);
            return allAvStreamParam;
        }

        public override List<string> GetChannelNames(DeviceConnection deviceConnection, int channelCount)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Creates the remote NVD handle and opens its system session while holding LockObject. The
        /// returned id is the one Logout later closes.
        /// </summary>
        public int Login(string ip, ushort port, string userName, string password)
        {
            int loginId;
            lock (LockObject)
            {
                loginId = SunellClient.RemoteNvdInit(ip, port, userName, password);
                SunellClient.RemoteSystemOpen(loginId);
            }
            return loginId;
        }

        /// <summary>
        /// Reverses Login by closing the session before uninitialising the handle. Unlike Login, it
        /// does not take the lock.
        /// </summary>
        public override void Logout(int loginId)
        {
            SunellClient.RemoteSystemClose(loginId);
            SunellClient.RemoteNvdUnInit(loginId);
        }

        public override int RealPlayStart(DeviceConnection deviceConnection, int channelNum, StreamTypes streamType)
        {
            throw new NotImplementedException();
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
            throw new NotImplementedException();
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

        public override void InputData(int nPort, IntPtr buffer, uint nSize)
        {
            throw new NotImplementedException();
        }

        public override void SetRealDataCallBack(int playId, Delegate cbRealDataCallBack)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Prepares the camera in order: RTP format, the stream to send, open, start audio, then
        /// attach the frame callback. The delegate must be an FAvData, or the cast throws
        /// InvalidCastException. streamId is the nStreamId that SunellStream read at construction.
        /// </summary>
        public void SetRealDataCallBack(DeviceConnection connection, Delegate cbRealDataCallBack, uint streamId)
        {
            var nHandle = ((SunellDeviceConnection) connection).NHandle;

            SunellClient.RemoteCamera3SetStreamFormat(nHandle, SunellStreamFormat.SsfRtp);
            SunellClient.RemoteCamera3SetDefaultStreamId(nHandle, streamId);
            SunellClient.RemoteCamera3Open(nHandle, 1);
            SunellClient.RemoteCamera3StartAudio(nHandle);
            SunellClient.RemoteCamera3SetAvDateCallback(nHandle, (FAvData)cbRealDataCallBack);
        }

        public void StopRealDataCallBack(int nHandle)
        {
            // Teardown reverses SetRealDataCallBack: the frame callback is detached first, then
            // audio stops and the camera closes.
            SunellClient.RemoteCamera3SetAvDateCallback(nHandle, null);
            SunellClient.RemoteCamera3StopAudio(nHandle);
            SunellClient.RemoteCamera3Close(nHandle);
        }

        public override void SetFileEndCallBack(int nPort, Delegate cbFileEnd)
        {
            throw new NotImplementedException();
        }

        public override void OpenFile(int nPort, string fileName)
        {
            throw new NotImplementedException();
        }

        public override void CloseFile(int nPort)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns an empty list, so record searches on Sunell devices find no files instead of
        /// failing.
        /// </summary>
        public override List<INetRecordFileInfo> QueryRecordFiles(DeviceConnection deviceConnection, int channelId, DateTime timeStart, DateTime timeEnd)
        {
            return new List<INetRecordFileInfo>();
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

        public override int PlayBackByTimeEx(DeviceConnection deviceConnection, int channelId, DateTime timeStart, DateTime timeEnd, IntPtr hWnd, Delegate cbDownloadPosCallBack, Delegate cbRealDataCallBack)
        {
            throw new NotImplementedException();
        }

        public override void PtzMove(DeviceConnection deviceConnection, int channelId, PtzDirectionCommand ptzDirectionCommand, byte ptzSpeed, bool performStop)
        {
            throw new NotImplementedException();
        }

        public override void PtzFastGoTo(DeviceConnection deviceConnection, int channelId, int shiftX, int shiftY, int shiftZoom)
        {
            throw new NotImplementedException();
        }

        public override void PtzGoToPreset(DeviceConnection deviceConnection, int channelId, int presetNumber)
        {
            throw new NotImplementedException();
        }

        public override void PtzPerformTour(DeviceConnection deviceConnection, int channelId, int tourNumber, PtzTourAction ptzTourAction)
        {
            throw new NotImplementedException();
        }

        // ReSharper disable once RedundantAssignment
        public override void PtzPerformLineScan(DeviceConnection deviceConnection, int channelId, bool performStop, uint speed = 4U)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// These two properties tie this implementor to the Sunell factory and alarm-service
        /// singletons.
        /// </summary>
        internal override VendorFactory Factory
        {
            get { return SunellFactory.Instance; }
        }

        internal override AlarmService AlarmService
        {
            get { return SunellAlarmService.Instance; }
        }

        /// <summary>
        /// On the first call it sets the device-type filter, listens on the local IPv4 address,
        /// keeps the callback alive with a GCHandle and gives the SDK its function pointer. Every
        /// call then replaces _onNewDevice and starts the searcher. When called from DeviceManager,
        /// the action is its OnNewDevice, which raises NewDevice.
        /// </summary>
        public override void StartSearchDevices(Action<SearchDevicesEventArgs> onNewDevice)
        {
            if (!_searchListnerIsSet)
            {
                _searchListnerIsSet = true;
                _cbSearchDevices = SearchDevicesCb;

                SunellClient.DeviceSearcherSetDeviceFilterFlag(_cmsHandle, (byte)DeviceFilter.DeviceIpNC);
                SunellClient.DeviceSearcherSetListenAddr(_cmsHandle, GetLocalIpAddress());
                _cbSearchDevicesGcHandle = GCHandle.Alloc(_cbSearchDevices);
                _cbSearchDevicesPtr = Marshal.GetFunctionPointerForDelegate(_cbSearchDevices);
                SunellClient.DeviceSearcherSetDeviceInfoCallback(_cmsHandle, _cbSearchDevicesPtr);
            }
            _onNewDevice = onNewDevice;
            SunellClient.DeviceSearcherStart(_cmsHandle);
        }

        /// <summary>
        /// Runs for each device the SDK reports. It builds a DeviceSearchInfo from this factory,
        /// the reported LocalIp and ControlPort, the device type as text and the device id, leaves
        /// the remaining numeric fields at 0 and the last string empty, passes it to _onNewDevice
        /// and returns 0.
        /// </summary>
        public int SearchDevicesCb(int cmsHandle, NetVideoDeviceInfo netVideoDeviceInfo, IntPtr dwUser)
        {
                DeviceSearchInfo deviceInfo = new DeviceSearchInfo(
                    Factory,
                    netVideoDeviceInfo.LocalIp,
                    (int)netVideoDeviceInfo.ControlPort,
                    netVideoDeviceInfo.DeviceType.ToString(),
                    netVideoDeviceInfo.DeviceId,
                    0,
                    0,
                    0,
                    0,
                    0,
                    string.Empty);
                _onNewDevice.Invoke(new SearchDevicesEventArgs(deviceInfo));
            return 0;
        }

        /// <summary>
        /// Takes the first IPv4 address in the DNS entry for this host's name and skips IPv6
        /// entries. It returns an empty string when there is no IPv4 address.
        /// </summary>
        private string GetLocalIpAddress()
        {
            string localIp = "";
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    localIp = ip.ToString();
                    break;
                }
            }
            return localIp;
        }

        /// <summary>
        /// Deduplicates by IP alone, so a second device on the same IP but another port is not
        /// added. The device is registered over IPv4 with its own user name and password.
        /// </summary>
        public void SubscribeToAlarm(IDevice device)
        {
            if (_alarmDeviceList.Any(deviceIp => deviceIp == device.IP))
            {
                return;
            }
            _alarmDeviceList.Add(device.IP);

            DeviceInfoEx deviceInfoEx = new DeviceInfoEx
            {
                InetAddr =
                {
                    hostIP = device.IP,
                    port = (ushort) device.Port,
                    ipProtoVer = IpProtoVersions.IpProtoIp4
                },
                userId = device.UserName,
                password = device.Password
            };
            SunellClient.AlarmCenter2AddDeviceInfo(_cmsHandle, deviceInfoEx);
        }

        public void UnSubscribeFromAlarm(IDevice device)
        {
        }
    }

}
