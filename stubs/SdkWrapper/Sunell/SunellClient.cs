// Stand-in for the Sunell part of the wrapper assembly SdkWrapper: SunellClient, the calls of
// the Sunell SDK (CMS handle, login, settings, live stream, online service, alarm center,
// device searcher), worked against the simulated Sunell devices of SimulatedDevices.xml.
namespace SdkWrapper.Sunell
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Xml.Linq;
    using SdkWrapper.Simulation;

    public static class SunellClient
    {
        public const string Vendor = "Sunell";

        /// <summary>Error numbers of the Sunell SDK.</summary>
        public const int NetworkError = -503;
        public const int InvalidHandleError = -504;
        public const int InvalidParameterError = -505;
        public const int NoSuchUserError = -507;
        public const int WrongPasswordError = -508;
        public const int AccountLockedError = -515;

        private const int DeviceTypeIpc = 1;
        private const int DeviceTypeNvr = 5;
        private const int SearchInterval = 1000;
        private const string HostNetworkKey = "Sunell.HostNetwork";
        private const string DevicePortKey = "Sunell.DevicePort";
        private const string AvStreamsKey = "Sunell.AvStreams";

        private static readonly object Sync = new object();
        private static readonly Dictionary<int, Cms> CmsHandles = new Dictionary<int, Cms>();
        private static readonly Dictionary<int, Session> Sessions = new Dictionary<int, Session>();
        private static int _lastHandle;

        static SunellClient()
        {
            foreach (SimulatedDevice device in SimulatedDevices.OfVendor(Vendor))
            {
                device.OnlineChanged += OnOnlineChanged;
                device.Motion += (d, channel, active) => RaiseAlarm(d, SunellSecurityAlarmMinorType.MOTION_DETEC_ALARM_START, channel, active);
                device.AlarmInput += (d, input, active) => RaiseAlarm(d, SunellSecurityAlarmMinorType.ALARM_IN_START, input, active);
            }
        }

        #region CMS handle

        public static int CmsInit()
        {
            lock (Sync)
            {
                int cmsHandle = ++_lastHandle;
                CmsHandles[cmsHandle] = new Cms(cmsHandle);
                return cmsHandle;
            }
        }

        public static void CmsUnInit(int cmsHandle)
        {
            Cms cms = GetCms(cmsHandle);
            DeviceSearcherStop(cmsHandle);
            lock (Sync)
            {
                CmsHandles.Remove(cms.Handle);
            }
        }

        #endregion

        #region Login

        /// <summary>Logs in to the device; the account is checked by the device.</summary>
        public static int RemoteNvdInit(string ip, ushort port, string userName, string password)
        {
            SimulatedDevice device = SimulatedDevices.Find(Vendor, ip, port, NetworkError);
            device.CheckLogin(userName, password, NoSuchUserError, WrongPasswordError, AccountLockedError);
            lock (Sync)
            {
                int nHandle = ++_lastHandle;
                Sessions[nHandle] = new Session(nHandle, device);
                return nHandle;
            }
        }

        public static void RemoteSystemOpen(int nHandle)
        {
            GetSession(nHandle).SystemOpen = true;
        }

        public static void RemoteSystemClose(int nHandle)
        {
            GetSession(nHandle).SystemOpen = false;
        }

        public static void RemoteNvdUnInit(int nHandle)
        {
            Session session = GetSession(nHandle);
            session.StopFrames();
            lock (Sync)
            {
                Sessions.Remove(nHandle);
            }
        }

        #endregion

        #region Settings

        public static void GetSystemInfo(int nHandle, InetAddr inetAddr, ref DeviceSummaryParam deviceSummaryParam)
        {
            SimulatedDevice device = GetOpenDevice(nHandle);
            if (inetAddr.hostIP != device.Address || inetAddr.port != device.Port)
            {
                throw new GarvolixVssSdkWrapperNetworkException(string.Format("The login is not to {0}:{1}", inetAddr.hostIP, inetAddr.port), NetworkError);
            }
            deviceSummaryParam.szDeviceId = device.Serial;
            deviceSummaryParam.szProductModel = device.Model;
            deviceSummaryParam.nDeviceType = device.Channels.Count > 1 ? DeviceTypeNvr : DeviceTypeIpc;
            deviceSummaryParam.nCameraNum = device.Channels.Count;
            deviceSummaryParam.nAlarmInNum = device.AlarmInputs;
            deviceSummaryParam.nAlarmOutNum = device.AlarmOutputs;
        }

        public static void GetHostNetwork(int nHandle, ref HostNetworkParam hostNetworkParam)
        {
            SimulatedDevice device = GetOpenDevice(nHandle);
            hostNetworkParam = device.GetSetting(HostNetworkKey, new HostNetworkParam
            {
                szIpAddress = device.Address,
                szGateway = string.Empty
            });
        }

        public static void SetHostNetwork(int nHandle, HostNetworkParam hostNetworkParam)
        {
            GetOpenDevice(nHandle).SetSetting(HostNetworkKey, hostNetworkParam);
        }

        public static void GetDevicePort(int nHandle, ref DevicePortParam devicePortParam)
        {
            SimulatedDevice device = GetOpenDevice(nHandle);
            devicePortParam = device.GetSetting(DevicePortKey, new DevicePortParam { nHttpPort = 80, nControlPort = device.Port });
        }

        public static void SetDevicePort(int nHandle, DevicePortParam devicePortParam)
        {
            GetOpenDevice(nHandle).SetSetting(DevicePortKey, devicePortParam);
        }

        /// <summary>The main stream and each extra stream of the device's camera, named as its channel is now.</summary>
        public static void GetGetAllAvStreamParam(int nHandle, ref AllAvStreamParam allAvStreamParam)
        {
            SimulatedDevice device = GetOpenDevice(nHandle);
            AllAvStreamParam kept = GetAvStreams(device);
            allAvStreamParam.StreamNum = kept.StreamNum;
            allAvStreamParam.AvStreamParams = (AvStreamParam[])kept.AvStreamParams.Clone();
            for (int i = 0; i < kept.StreamNum; i++)
            {
                allAvStreamParam.AvStreamParams[i].szStreamName = device.Channels.Count > 0 ? device.Channels[0].Name : string.Empty;
            }
        }

        private static AllAvStreamParam GetAvStreams(SimulatedDevice device)
        {
            lock (device)
            {
                AllAvStreamParam streams = device.GetSetting(AvStreamsKey, new AllAvStreamParam());
                if (streams.AvStreamParams == null)
                {
                    List<XElement> described = device.Description.Elements("Stream").ToList();
                    streams.StreamNum = Math.Min(1 + device.ExtraStreams, AllAvStreamParam.MaxStreams);
                    streams.AvStreamParams = new AvStreamParam[AllAvStreamParam.MaxStreams];
                    for (int i = 0; i < streams.StreamNum; i++)
                    {
                        XElement e = i < described.Count ? described[i] : new XElement("Stream");
                        streams.AvStreamParams[i] = new AvStreamParam
                        {
                            nStreamId = i + 1,
                            nVideoEncoderType = (SunellEncoderType)Enum.Parse(typeof(SunellEncoderType), (string)e.Attribute("Encoder") ?? "SdkEncoderTypeH264"),
                            nVideoWidth = (int?)e.Attribute("Width") ?? 1920,
                            nVideoHeight = (int?)e.Attribute("Height") ?? 1080,
                            nFrameRate = (int?)e.Attribute("FrameRate") ?? 25
                        };
                    }
                    device.SetSetting(AvStreamsKey, streams);
                }
                return streams;
            }
        }

        #endregion

        #region Live stream

        public static void RemoteCamera3SetStreamFormat(int nHandle, SunellStreamFormat streamFormat)
        {
            GetOpenSession(nHandle);
        }

        public static void RemoteCamera3SetDefaultStreamId(int nHandle, uint streamId)
        {
            Session session = GetOpenSession(nHandle);
            if (streamId < 1 || streamId > GetAvStreams(session.Device).StreamNum)
            {
                throw new GarvolixVssSdkWrapperException(string.Format("The camera has no stream {0}", streamId), InvalidParameterError);
            }
            session.StreamId = streamId;
        }

        public static void RemoteCamera3Open(int nHandle, int mode)
        {
            Session session = GetOpenSession(nHandle);
            session.CameraOpen = true;
            session.UpdateFrames();
        }

        public static void RemoteCamera3StartAudio(int nHandle)
        {
            GetOpenSession(nHandle);
        }

        public static void RemoteCamera3StopAudio(int nHandle)
        {
            GetOpenSession(nHandle);
        }

        /// <summary>Frames of the open stream go to the callback from now on; null stops them.</summary>
        public static void RemoteCamera3SetAvDateCallback(int nHandle, FAvData callback)
        {
            Session session = GetOpenSession(nHandle);
            session.AvDataCallback = callback;
            session.UpdateFrames();
        }

        public static void RemoteCamera3Close(int nHandle)
        {
            Session session = GetOpenSession(nHandle);
            session.CameraOpen = false;
            session.UpdateFrames();
        }

        #endregion

        #region Online service

        public static void DeviceOnlineServiceSetDeviceInfoCallback(int cmsHandle, FDeviceInfoCallBack callback)
        {
            GetCms(cmsHandle).DeviceInfoCallback = callback;
        }

        public static void DeviceOnlineServiceSetDeviceStateCallback(int cmsHandle, FDeviceStateCallBack callback)
        {
            GetCms(cmsHandle).DeviceStateCallback = callback;
        }

        public static void DeviceOnlineServiceSetBroadcastListenAddr(int cmsHandle, string listenAddr)
        {
            GetCms(cmsHandle);
        }

        /// <summary>Announces each device that is online; from now on every change of its link is told.</summary>
        public static void DeviceOnlineServiceStart(int cmsHandle)
        {
            Cms cms = GetCms(cmsHandle);
            cms.OnlineServiceStarted = true;
            FDeviceInfoCallBack callback = cms.DeviceInfoCallback;
            if (callback == null)
            {
                return;
            }
            foreach (SimulatedDevice device in SimulatedDevices.OfVendor(Vendor).Where(d => d.Online))
            {
                var info = new DeviceBaseInfo { stInetAddr = AddressOf(device), szDeviceId = device.Serial };
                callback(cmsHandle, ref info, IntPtr.Zero);
            }
        }

        public static void DeviceOnlineServiceStop(int cmsHandle)
        {
            GetCms(cmsHandle).OnlineServiceStarted = false;
        }

        private static void OnOnlineChanged(SimulatedDevice device, bool online)
        {
            // The device's logins end with the link, with their streams.
            if (!online)
            {
                lock (Sync)
                {
                    foreach (Session session in Sessions.Values.Where(s => s.Device == device).ToList())
                    {
                        session.StopFrames();
                        Sessions.Remove(session.Handle);
                    }
                }
            }
            foreach (Cms cms in AllCms().Where(c => c.OnlineServiceStarted))
            {
                FDeviceStateCallBack callback = cms.DeviceStateCallback;
                if (callback != null)
                {
                    var state = new DeviceStateInfo { stInetAddr = AddressOf(device), btOnlineState = (byte)(online ? 1 : 0) };
                    callback(cms.Handle, ref state, IntPtr.Zero);
                }
            }
        }

        #endregion

        #region Alarm center

        public static void AlarmCenter2_setAlarmCallbackExV2(int cmsHandle, FAlarmCallback callback)
        {
            GetCms(cmsHandle).AlarmCallback = callback;
        }

        public static void AlarmCenter2Open(int cmsHandle)
        {
            GetCms(cmsHandle).AlarmCenterOpen = true;
        }

        /// <summary>The alarm center listens to the device with the account given.</summary>
        public static void AlarmCenter2AddDeviceInfo(int cmsHandle, DeviceInfoEx deviceInfoEx)
        {
            Cms cms = GetCms(cmsHandle);
            lock (cms.AlarmDevices)
            {
                cms.AlarmDevices.Add(deviceInfoEx);
            }
        }

        public static void AlarmCenter2RemoveAll(int cmsHandle)
        {
            Cms cms = GetCms(cmsHandle);
            lock (cms.AlarmDevices)
            {
                cms.AlarmDevices.Clear();
            }
        }

        public static void AlarmCenter2Close(int cmsHandle)
        {
            GetCms(cmsHandle).AlarmCenterOpen = false;
        }

        /// <summary>
        /// An alarm at the device reaches every open alarm center that listens to it with an account
        /// the device accepts. The source is the channel or alarm input, numbered from 1.
        /// </summary>
        private static void RaiseAlarm(SimulatedDevice device, SunellSecurityAlarmMinorType minorType, int source, bool active)
        {
            if (!device.Online)
            {
                return;
            }
            foreach (Cms cms in AllCms().Where(c => c.AlarmCenterOpen))
            {
                FAlarmCallback callback = cms.AlarmCallback;
                bool listening;
                lock (cms.AlarmDevices)
                {
                    listening = cms.AlarmDevices.Any(d => d.InetAddr.hostIP == device.Address && d.InetAddr.port == device.Port && Accepts(device, d));
                }
                if (callback == null || !listening)
                {
                    continue;
                }
                var alarm = new AlarmInfoExV2
                {
                    deviceIp = device.Address,
                    deviceID = device.Serial,
                    alarmMajorType = (int)SunellAlarmMajorType.SdkIntelligentAnalysisAlarm,
                    alarmMinorType = (int)minorType,
                    alarmFlag = (int)(active ? AlarmFlagStatus.SdkAlarmStarted : AlarmFlagStatus.SdkAlarmStopped),
                    sourceId = (source + 1).ToString()
                };
                callback(cms.Handle, ref alarm, IntPtr.Zero);
            }
        }

        private static bool Accepts(SimulatedDevice device, DeviceInfoEx deviceInfoEx)
        {
            try
            {
                device.CheckLogin(deviceInfoEx.userId, deviceInfoEx.password, NoSuchUserError, WrongPasswordError, AccountLockedError);
                return true;
            }
            catch (GarvolixVssSdkWrapperAuthenticationException)
            {
                return false;
            }
        }

        #endregion

        #region Device searcher

        public static void DeviceSearcherSetDeviceFilterFlag(int cmsHandle, byte filter)
        {
            GetCms(cmsHandle).SearchFilter = (DeviceFilter)filter;
        }

        public static void DeviceSearcherSetListenAddr(int cmsHandle, string listenAddr)
        {
            GetCms(cmsHandle);
        }

        /// <summary>The callback is a function pointer to an FSearchDevices.</summary>
        public static void DeviceSearcherSetDeviceInfoCallback(int cmsHandle, IntPtr callback)
        {
            GetCms(cmsHandle).SearchCallback = callback;
        }

        /// <summary>
        /// Sends the search broadcast now and again every second until stopped: each online device
        /// that passes the filter answers, and each answer goes to the callback.
        /// </summary>
        public static void DeviceSearcherStart(int cmsHandle)
        {
            Cms cms = GetCms(cmsHandle);
            lock (cms)
            {
                if (cms.SearchTimer == null)
                {
                    cms.SearchTimer = new Timer(state => Search(cms), null, 0, SearchInterval);
                }
            }
        }

        public static void DeviceSearcherStop(int cmsHandle)
        {
            Cms cms = GetCms(cmsHandle);
            lock (cms)
            {
                if (cms.SearchTimer != null)
                {
                    cms.SearchTimer.Dispose();
                    cms.SearchTimer = null;
                }
            }
        }

        private static void Search(Cms cms)
        {
            lock (cms)
            {
                if (cms.SearchTimer == null || cms.SearchCallback == IntPtr.Zero)
                {
                    return;
                }
                var callback = Marshal.GetDelegateForFunctionPointer<FSearchDevices>(cms.SearchCallback);
                foreach (SimulatedDevice device in SimulatedDevices.OfVendor(Vendor).Where(d => d.Online))
                {
                    int deviceType = device.Channels.Count > 1 ? DeviceTypeNvr : DeviceTypeIpc;
                    if (cms.SearchFilter == DeviceFilter.DeviceIpNC && deviceType != DeviceTypeIpc)
                    {
                        continue;
                    }
                    var info = new NetVideoDeviceInfo
                    {
                        LocalIp = device.Address,
                        ControlPort = (ushort)device.Port,
                        DeviceType = deviceType,
                        DeviceId = device.Serial
                    };
                    callback(cms.Handle, info, IntPtr.Zero);
                }
            }
        }

        #endregion

        private static InetAddr AddressOf(SimulatedDevice device)
        {
            return new InetAddr { hostIP = device.Address, port = (ushort)device.Port, ipProtoVer = IpProtoVersions.IpProtoIp4 };
        }

        private static List<Cms> AllCms()
        {
            lock (Sync)
            {
                return CmsHandles.Values.ToList();
            }
        }

        private static Cms GetCms(int cmsHandle)
        {
            lock (Sync)
            {
                Cms cms;
                if (!CmsHandles.TryGetValue(cmsHandle, out cms))
                {
                    throw new GarvolixVssSdkWrapperException(string.Format("No CMS handle {0}", cmsHandle), InvalidHandleError);
                }
                return cms;
            }
        }

        private static Session GetSession(int nHandle)
        {
            lock (Sync)
            {
                Session session;
                if (!Sessions.TryGetValue(nHandle, out session))
                {
                    throw new GarvolixVssSdkWrapperException(string.Format("No login handle {0}", nHandle), InvalidHandleError);
                }
                return session;
            }
        }

        /// <summary>A login whose remote system is open, to a device whose link is up.</summary>
        private static Session GetOpenSession(int nHandle)
        {
            Session session = GetSession(nHandle);
            if (!session.SystemOpen)
            {
                throw new GarvolixVssSdkWrapperException(string.Format("The remote system of login {0} is not open", nHandle), InvalidHandleError);
            }
            if (!session.Device.Online)
            {
                throw new GarvolixVssSdkWrapperNetworkException(string.Format("{0}:{1} does not answer", session.Device.Address, session.Device.Port), NetworkError);
            }
            return session;
        }

        private static SimulatedDevice GetOpenDevice(int nHandle)
        {
            return GetOpenSession(nHandle).Device;
        }

        private sealed class Cms
        {
            public Cms(int handle)
            {
                Handle = handle;
                AlarmDevices = new List<DeviceInfoEx>();
            }

            public int Handle { get; private set; }

            public FDeviceInfoCallBack DeviceInfoCallback { get; set; }

            public FDeviceStateCallBack DeviceStateCallback { get; set; }

            public bool OnlineServiceStarted { get; set; }

            public FAlarmCallback AlarmCallback { get; set; }

            public bool AlarmCenterOpen { get; set; }

            public List<DeviceInfoEx> AlarmDevices { get; private set; }

            public DeviceFilter SearchFilter { get; set; }

            public IntPtr SearchCallback { get; set; }

            public Timer SearchTimer { get; set; }
        }

        /// <summary>One login to a device, with its live stream.</summary>
        private sealed class Session
        {
            private readonly object _framesGate = new object();
            private IDisposable _frames;
            private object _feed;

            public Session(int handle, SimulatedDevice device)
            {
                Handle = handle;
                Device = device;
                StreamId = 1;
            }

            public int Handle { get; private set; }

            public SimulatedDevice Device { get; private set; }

            public bool SystemOpen { get; set; }

            public uint StreamId { get; set; }

            public bool CameraOpen { get; set; }

            public FAvData AvDataCallback { get; set; }

            /// <summary>Frames flow while the camera is open and a callback is set.</summary>
            public void UpdateFrames()
            {
                lock (_framesGate)
                {
                    FAvData callback = AvDataCallback;
                    if (!CameraOpen || callback == null)
                    {
                        StopFrames();
                        return;
                    }
                    if (_frames == null)
                    {
                        object feed = _feed = new object();
                        _frames = Device.StartFrames(0, (int)StreamId - 1, frame => Deliver(feed, callback, frame));
                    }
                }
            }

            public void StopFrames()
            {
                lock (_framesGate)
                {
                    _feed = null;
                    if (_frames != null)
                    {
                        _frames.Dispose();
                        _frames = null;
                    }
                }
            }

            /// <summary>Hands one frame to the callback in unmanaged memory, unless its feed has been stopped.</summary>
            private void Deliver(object feed, FAvData callback, byte[] frame)
            {
                lock (_framesGate)
                {
                    if (!ReferenceEquals(feed, _feed))
                    {
                        return;
                    }
                }
                IntPtr buffer = Marshal.AllocHGlobal(frame.Length);
                try
                {
                    Marshal.Copy(frame, 0, buffer, frame.Length);
                    var avFrameData = new AvFrameData { Data = buffer, DataLength = frame.Length };
                    callback(Handle, ref avFrameData, IntPtr.Zero);
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }
    }
}
