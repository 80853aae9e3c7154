// Stand-in for the HikVision client of the wrapper assembly SdkWrapper (HikClient): logins,
// settings, PTZ and alarms of HikVision devices, done by the devices simulated in memory
// (SdkWrapper.Simulation). Live video, record search, playback and download are in
// HikClient.Video.cs.
namespace SdkWrapper.Hik
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using SdkWrapper.Simulation;

    public static partial class HikClient
    {
        /// <summary>Vendor name of the HikVision devices in the simulated devices' settings.</summary>
        public const string Vendor = "HikVision";

        // Error numbers of the simulated devices: the stand-in's own, but for 1 (bad account) and
        // 46 (locked account), which HikDevice compares.
        public const int ErrorBadAccount = 1;
        public const int ErrorNetwork = 2;
        public const int ErrorChannel = 3;
        public const int ErrorParameter = 4;
        public const int ErrorNotSupported = 5;
        public const int ErrorNoFile = 6;
        public const int ErrorNotLoggedIn = 7;
        public const int ErrorLocked = 46;

        /// <summary>Device channel number of the first analog channel and of the first IP channel.</summary>
        public const int StartChan = 1;
        public const int StartDChan = 33;

        /// <summary>An alarm that lasts is repeated by the device at this interval (ms).</summary>
        private const int AlarmRepeatInterval = 1000;

        private static readonly object Sync = new object();
        private static readonly Encoding DeviceEncoding = Encoding.GetEncoding("iso-8859-5");
        private static readonly Dictionary<int, SimulatedDevice> Logins = new Dictionary<int, SimulatedDevice>();
        private static readonly Dictionary<int, int> AlarmChannels = new Dictionary<int, int>();
        private static readonly Dictionary<string, Timer> LastingAlarms = new Dictionary<string, Timer>();
        private static readonly Dictionary<PtzState, DateTime> PtzMoveStarts = new Dictionary<PtzState, DateTime>();
        private static int _lastHandle;
        private static bool _initialized;
        private static FMsgCallBack _messageCallBack;
        private static FExceptionCallBack _exceptionCallBack;

        public static void Init()
        {
            lock (Sync)
            {
                if (_initialized)
                {
                    return;
                }
                _initialized = true;
            }
            foreach (SimulatedDevice device in SimulatedDevices.OfVendor(Vendor))
            {
                device.OnlineChanged += OnDeviceOnlineChanged;
                device.Motion += OnDeviceMotion;
                device.AlarmInput += OnDeviceAlarmInput;
            }
        }

        public static void Cleanup()
        {
            lock (Sync)
            {
                if (!_initialized)
                {
                    return;
                }
                _initialized = false;
                foreach (Timer timer in LastingAlarms.Values)
                {
                    timer.Dispose();
                }
                LastingAlarms.Clear();
            }
            foreach (SimulatedDevice device in SimulatedDevices.OfVendor(Vendor))
            {
                device.OnlineChanged -= OnDeviceOnlineChanged;
                device.Motion -= OnDeviceMotion;
                device.AlarmInput -= OnDeviceAlarmInput;
            }
            StopAllTransfers();
        }

        /// <summary>
        /// The body is empty in this stub, so both values are ignored and have no effect on logins;
        /// in the HikVision SDK, NET_DVR_SetConnectTime takes the same two values and sets how long
        /// a connection attempt waits, in milliseconds, and how many times it is tried.
        /// </summary>
        public static void SetConnectTime(uint waitTime, uint tryTimes)
        {
        }

        public static void SetDVRMessageCallBack_V30(FMsgCallBack callBack)
        {
            _messageCallBack = callBack;
        }

        public static void SetExceptionCallBack_V30(FExceptionCallBack callBack)
        {
            _exceptionCallBack = callBack;
        }

        #region Login

        /// <summary>
        /// Logs in to the device at the address; fills the device info and returns the login id.
        /// </summary>
        public static int Login(string ip, ushort port, string userName, string password, DeviceInfoV30 deviceInfo)
        {
            SimulatedDevice device = SimulatedDevices.Find(Vendor, ip, port, ErrorNetwork);
            device.CheckLogin(userName, password, ErrorBadAccount, ErrorBadAccount, ErrorLocked);
            int analog = AnalogCount(device);
            deviceInfo.SerialNumber = ToBytes(device.Serial, 48);
            deviceInfo.AlarmInPortNum = (byte)device.AlarmInputs;
            deviceInfo.AlarmOutPortNum = (byte)device.AlarmOutputs;
            deviceInfo.DVRType = (byte)(device.Channels.Count > 1 ? 1 : 0);
            deviceInfo.ChanNum = (byte)analog;
            deviceInfo.StartChan = StartChan;
            deviceInfo.IPChanNum = (byte)(device.Channels.Count - analog);
            deviceInfo.StartDChan = StartDChan;
            deviceInfo.MultiStream = (byte)((1 << Math.Max(device.ExtraStreams - 1, 0)) - 1);
            lock (Sync)
            {
                int loginId = ++_lastHandle;
                Logins[loginId] = device;
                return loginId;
            }
        }

        /// <summary>Logs in as Login does, to the device and with the account the login info names.</summary>
        public static int StartLogin(UserLoginInfo loginInfo, DeviceInfoV30 deviceInfo)
        {
            return Login(loginInfo.DeviceAddress, loginInfo.Port, loginInfo.UserName, loginInfo.Password, deviceInfo);
        }

        public static void Logout(int loginId)
        {
            lock (Sync)
            {
                if (!Logins.Remove(loginId))
                {
                    throw new GarvolixVssSdkWrapperException("The user is not logged in", ErrorNotLoggedIn);
                }
            }
            StopLiveVideo(loginId);
        }

        /// <summary>The device of a login; a device whose link is down throws the network exception.</summary>
        private static SimulatedDevice DeviceOf(int loginId)
        {
            SimulatedDevice device;
            lock (Sync)
            {
                if (!Logins.TryGetValue(loginId, out device))
                {
                    throw new GarvolixVssSdkWrapperException("The user is not logged in", ErrorNotLoggedIn);
                }
            }
            if (!device.Online)
            {
                throw new GarvolixVssSdkWrapperNetworkException(string.Format("The device {0}:{1} does not answer", device.Address, device.Port), ErrorNetwork);
            }
            return device;
        }

        private static int NextHandle()
        {
            return Interlocked.Increment(ref _lastHandle);
        }

        #endregion

        #region Channels

        private static int AnalogCount(SimulatedDevice device)
        {
            return Math.Min(device.AnalogChannels, device.Channels.Count);
        }

        /// <summary>Index (from 0) of the device's channel with the number the SDK calls use.</summary>
        private static int ChannelIndex(SimulatedDevice device, int channelNumber)
        {
            int analog = AnalogCount(device);
            if (channelNumber >= StartChan && channelNumber < StartChan + analog)
            {
                return channelNumber - StartChan;
            }
            if (channelNumber >= StartDChan && channelNumber < StartDChan + device.Channels.Count - analog)
            {
                return analog + channelNumber - StartDChan;
            }
            throw new GarvolixVssSdkWrapperException(string.Format("The device has no channel {0}", channelNumber), ErrorChannel);
        }

        private static int ChannelNumber(SimulatedDevice device, int channelIndex)
        {
            int analog = AnalogCount(device);
            return channelIndex < analog ? StartChan + channelIndex : StartDChan + channelIndex - analog;
        }

        private static byte[] ToBytes(string text, int size)
        {
            var bytes = new byte[size];
            if (text != null)
            {
                byte[] encoded = DeviceEncoding.GetBytes(text);
                Array.Copy(encoded, bytes, Math.Min(encoded.Length, size - 1));
            }
            return bytes;
        }

        #endregion

        #region Settings

        private const string DeviceCfgKey = "Hik.DeviceCfgV40";
        private const string NetCfgKey = "Hik.NetCfgV30";
        private const string RtspCfgKey = "Hik.RtspCfg";
        private const string CompressionCfgKey = "Hik.CompressionCfgV30.";

        /// <summary>Writes a settings block of the device into the buffer; returns its size.</summary>
        public static uint GetDvrConfig(int loginId, DvrConfigCommands command, int channel, IntPtr buffer, uint bufferSize)
        {
            SimulatedDevice device = DeviceOf(loginId);
            switch (command)
            {
                case DvrConfigCommands.NetDvrGetDeviceCfgV40:
                    return Write(device.GetSetting(DeviceCfgKey, DefaultDeviceCfg(device)), buffer, bufferSize);
                case DvrConfigCommands.NetDvrGetNetCfgV30:
                    return Write(device.GetSetting(NetCfgKey, DefaultNetCfg(device)), buffer, bufferSize);
                case DvrConfigCommands.NetDvrGetPiccfgV30:
                    return Write(PicCfg(device, ChannelIndex(device, channel)), buffer, bufferSize);
                case DvrConfigCommands.NetDvrGetCompressCfgV30:
                    return Write(CompressionCfg(device, ChannelIndex(device, channel)), buffer, bufferSize);
                case DvrConfigCommands.NetDvrGetIpparaCfgV40:
                    return Write(IpParaCfg(device), buffer, bufferSize);
                default:
                    throw new GarvolixVssSdkWrapperException(string.Format("{0} does not read settings", command), ErrorParameter);
            }
        }

        /// <summary>Keeps the settings block in the buffer on the device.</summary>
        public static void SetDvrConfig(int loginId, DvrConfigCommands command, int channel, IntPtr buffer, uint bufferSize)
        {
            SimulatedDevice device = DeviceOf(loginId);
            switch (command)
            {
                case DvrConfigCommands.NetDvrSetDeviceCfgV40:
                    device.SetSetting(DeviceCfgKey, Read<NetDvrDeviceCfgV40>(buffer, bufferSize));
                    break;
                case DvrConfigCommands.NetDvrSetNetCfgV30:
                    device.SetSetting(NetCfgKey, Read<NetDvrNetCfgV30>(buffer, bufferSize));
                    break;
                default:
                    throw new GarvolixVssSdkWrapperException(string.Format("{0} does not write settings", command), ErrorParameter);
            }
        }

        public static NetDvrRtspCfg GetRtspConfig(int loginId)
        {
            SimulatedDevice device = DeviceOf(loginId);
            return device.GetSetting(RtspCfgKey, new NetDvrRtspCfg { dwSize = (uint)Marshal.SizeOf(typeof(NetDvrRtspCfg)), wPort = 554 });
        }

        public static void SetRtspConfig(int loginId, NetDvrRtspCfg rtspCfg)
        {
            DeviceOf(loginId).SetSetting(RtspCfgKey, rtspCfg);
        }

        private static uint Write<T>(T value, IntPtr buffer, uint bufferSize) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            if (buffer == IntPtr.Zero || bufferSize < size)
            {
                throw new GarvolixVssSdkWrapperException("The buffer is too small for the settings", ErrorParameter);
            }
            Marshal.StructureToPtr(value, buffer, false);
            return (uint)size;
        }

        private static T Read<T>(IntPtr buffer, uint bufferSize) where T : struct
        {
            if (buffer == IntPtr.Zero || bufferSize < Marshal.SizeOf(typeof(T)))
            {
                throw new GarvolixVssSdkWrapperException("The buffer is too small for the settings", ErrorParameter);
            }
            return (T)Marshal.PtrToStructure(buffer, typeof(T));
        }

        private static NetDvrDeviceCfgV40 DefaultDeviceCfg(SimulatedDevice device)
        {
            return new NetDvrDeviceCfgV40
            {
                dwSize = (uint)Marshal.SizeOf(typeof(NetDvrDeviceCfgV40)),
                sDVRName = ToBytes(device.Model, 32),
                dwDVRID = 0,
                byDevTypeName = ToBytes(device.Model, 24)
            };
        }

        private static NetDvrNetCfgV30 DefaultNetCfg(SimulatedDevice device)
        {
            return new NetDvrNetCfgV30
            {
                dwSize = (uint)Marshal.SizeOf(typeof(NetDvrNetCfgV30)),
                sIpV4 = device.Address,
                wHttpPortNo = 80
            };
        }

        private static NetDvrPiccfgV30 PicCfg(SimulatedDevice device, int channelIndex)
        {
            return new NetDvrPiccfgV30
            {
                dwSize = (uint)Marshal.SizeOf(typeof(NetDvrPiccfgV30)),
                sChanName = ToBytes(device.Channels[channelIndex].Name, 32)
            };
        }

        /// <summary>
        /// Compression of a channel: analog inputs record 704x576 (resolution 3), IP cameras
        /// 1920x1080 (27), both H.264 at full frame rate; the network sub-stream is 352x288 (1)
        /// at 10 fps (code 10).
        /// </summary>
        private static NetDvrCompressionCfgV30 CompressionCfg(SimulatedDevice device, int channelIndex)
        {
            var defaultCfg = new NetDvrCompressionCfgV30
            {
                dwSize = (uint)Marshal.SizeOf(typeof(NetDvrCompressionCfgV30)),
                struNormHighRecordPara = new NetDvrCompressionInfoV30
                {
                    byResolution = (byte)(channelIndex < AnalogCount(device) ? 3 : 27),
                    byVideoEncType = 1,
                    dwVideoFrameRate = 0
                },
                struNetPara = new NetDvrCompressionInfoV30 { byResolution = 1, byVideoEncType = 1, dwVideoFrameRate = 10 }
            };
            return device.GetSetting(CompressionCfgKey + channelIndex, defaultCfg);
        }

        private static NetDvrIpParaCfgV40 IpParaCfg(SimulatedDevice device)
        {
            int analog = AnalogCount(device);
            var cfg = new NetDvrIpParaCfgV40
            {
                dwSize = (uint)Marshal.SizeOf(typeof(NetDvrIpParaCfgV40)),
                AChanNum = (uint)analog,
                DChanNum = (uint)(device.Channels.Count - analog),
                AnalogChanEnable = new byte[NetDvrIpParaCfgV40.MaxAnalogChannels],
                IPDevInfo = new NetDvrIpDevInfoV31[NetDvrIpParaCfgV40.MaxIpChannels]
            };
            for (int i = 0; i < device.Channels.Count; i++)
            {
                byte enabled = (byte)(device.Channels[i].Enabled ? 1 : 0);
                if (i < analog)
                {
                    cfg.AnalogChanEnable[i] = enabled;
                }
                else
                {
                    cfg.IPDevInfo[i - analog].Enable = enabled;
                }
            }
            return cfg;
        }

        #endregion

        #region PTZ

        private static PtzState PtzOf(int loginId, int channel)
        {
            SimulatedDevice device = DeviceOf(loginId);
            int index = ChannelIndex(device, channel);
            if (!device.Channels[index].Ptz)
            {
                throw new GarvolixVssSdkWrapperException(string.Format("Channel {0} has no PTZ", channel), ErrorNotSupported);
            }
            return device.Ptz(index);
        }

        /// <summary>
        /// Starts or stops a PTZ motion at the speed. A motion moves the position by ten units a
        /// second per speed step while it lasts; auto pan is the line scan.
        /// </summary>
        public static void PtzControlWithSpeed_Other(int loginId, int channel, HikPtzCommand command, bool stop, int speed)
        {
            PtzState state = PtzOf(loginId, channel);
            lock (state)
            {
                ApplyMotion(state);
                state.Command = command.ToString();
                state.Speed = speed;
                if (command == HikPtzCommand.PanAuto)
                {
                    state.LineScan = !stop;
                    return;
                }
                state.Moving = !stop;
                lock (PtzMoveStarts)
                {
                    if (stop)
                    {
                        PtzMoveStarts.Remove(state);
                    }
                    else
                    {
                        PtzMoveStarts[state] = DateTime.Now;
                    }
                }
            }
        }

        /// <summary>Moves the position by the motion under way since it started (or was last applied).</summary>
        private static void ApplyMotion(PtzState state)
        {
            DateTime started;
            lock (PtzMoveStarts)
            {
                if (!state.Moving || !PtzMoveStarts.TryGetValue(state, out started))
                {
                    return;
                }
                PtzMoveStarts[state] = DateTime.Now;
            }
            int step = (int)Math.Round((DateTime.Now - started).TotalSeconds * state.Speed * 10);
            HikPtzCommand command;
            if (!Enum.TryParse(state.Command, out command))
            {
                return;
            }
            switch (command)
            {
                case HikPtzCommand.TiltUp: state.Y += step; break;
                case HikPtzCommand.TiltDown: state.Y -= step; break;
                case HikPtzCommand.PanLeft: state.X -= step; break;
                case HikPtzCommand.PanRight: state.X += step; break;
                case HikPtzCommand.UpLeft: state.X -= step; state.Y += step; break;
                case HikPtzCommand.UpRight: state.X += step; state.Y += step; break;
                case HikPtzCommand.DownLeft: state.X -= step; state.Y -= step; break;
                case HikPtzCommand.DownRight: state.X += step; state.Y -= step; break;
                case HikPtzCommand.ZoomTele: state.Zoom += step; break;
                case HikPtzCommand.ZoomWide: state.Zoom -= step; break;
            }
        }

        public static void PtzPreset_Other(int loginId, int channel, HikPtzCommand command, uint presetIndex)
        {
            PtzState state = PtzOf(loginId, channel);
            lock (state)
            {
                ApplyMotion(state);
                state.Moving = false;
                state.Command = command.ToString();
                state.Preset = (int)presetIndex;
            }
        }

        public static void PtzCruise_Other(int loginId, int channel, HikPtzCommand command, byte cruiseRoute, byte cruisePoint, ushort input)
        {
            PtzState state = PtzOf(loginId, channel);
            lock (state)
            {
                state.Command = command.ToString();
                state.Tour = command == HikPtzCommand.RunCruise ? cruiseRoute : 0;
            }
        }

        #endregion

        #region Alarms

        /// <summary>Opens the alarm channel of a login: the device's alarms come through the message callback.</summary>
        public static int SetupAlarmChan_V30(int loginId)
        {
            DeviceOf(loginId);
            lock (Sync)
            {
                int alarmHandle = NextHandle();
                AlarmChannels[alarmHandle] = loginId;
                return alarmHandle;
            }
        }

        public static void CloseAlarmChan_V30(int alarmHandle)
        {
            lock (Sync)
            {
                if (!AlarmChannels.Remove(alarmHandle))
                {
                    throw new GarvolixVssSdkWrapperException("No such alarm channel", ErrorParameter);
                }
            }
        }

        /// <summary>The open alarm channels (handle, login id) of logins to the device.</summary>
        private static List<KeyValuePair<int, int>> AlarmChannelsOf(SimulatedDevice device)
        {
            lock (Sync)
            {
                return AlarmChannels.Where(a =>
                {
                    SimulatedDevice loggedIn;
                    return Logins.TryGetValue(a.Value, out loggedIn) && loggedIn == device;
                }).ToList();
            }
        }

        /// <summary>The alarm channels lose and regain their link with the device.</summary>
        private static void OnDeviceOnlineChanged(SimulatedDevice device, bool online)
        {
            // The logins and their alarm channels stay; the live videos end with the link, and the
            // downloads with a network error.
            if (!online)
            {
                List<int> loginIds;
                lock (Sync)
                {
                    loginIds = Logins.Where(login => login.Value == device).Select(login => login.Key).ToList();
                }
                loginIds.ForEach(StopLiveVideo);
                FailDownloads(device);
            }
            var messageType = online ? HikExceptionMessageTypes.AlarmChannelReconnected : HikExceptionMessageTypes.AlarmChannelReconnecting;
            foreach (KeyValuePair<int, int> alarmChannel in AlarmChannelsOf(device))
            {
                KeyValuePair<int, int> channel = alarmChannel;
                ThreadPool.QueueUserWorkItem(state =>
                {
                    FExceptionCallBack callBack = _exceptionCallBack;
                    if (callBack != null)
                    {
                        callBack(messageType, channel.Value, channel.Key, IntPtr.Zero);
                    }
                });
            }
        }

        private static void OnDeviceMotion(SimulatedDevice device, int channel, bool active)
        {
            var info = new NetDvrAlarmInfoV30
            {
                dwAlarmType = HikAlarmTypes.MotionDetect,
                byChannel = new byte[NetDvrAlarmInfoV30.MaxChannels]
            };
            info.byChannel[ChannelNumber(device, channel) - 1] = 1;
            SetLastingAlarm(device, "motion " + channel, active, info);
        }

        private static void OnDeviceAlarmInput(SimulatedDevice device, int input, bool active)
        {
            var info = new NetDvrAlarmInfoV30
            {
                dwAlarmType = HikAlarmTypes.Alarm,
                dwAlarmInputNumber = (uint)input,
                byChannel = new byte[NetDvrAlarmInfoV30.MaxChannels]
            };
            SetLastingAlarm(device, "input " + input, active, info);
        }

        /// <summary>While an alarm lasts the device repeats its message; it stops when the alarm ends.</summary>
        private static void SetLastingAlarm(SimulatedDevice device, string alarm, bool active, NetDvrAlarmInfoV30 info)
        {
            string key = string.Format("{0}:{1} {2}", device.Address, device.Port, alarm);
            lock (Sync)
            {
                Timer timer;
                if (LastingAlarms.TryGetValue(key, out timer))
                {
                    if (active)
                    {
                        return;
                    }
                    timer.Dispose();
                    LastingAlarms.Remove(key);
                }
                else if (active)
                {
                    LastingAlarms[key] = new Timer(state => SendAlarm(device, info), null, 0, AlarmRepeatInterval);
                }
            }
        }

        private static void SendAlarm(SimulatedDevice device, NetDvrAlarmInfoV30 info)
        {
            FMsgCallBack callBack = _messageCallBack;
            if (callBack == null || !device.Online)
            {
                return;
            }
            int size = Marshal.SizeOf(typeof(NetDvrAlarmInfoV30));
            foreach (KeyValuePair<int, int> alarmChannel in AlarmChannelsOf(device))
            {
                var alarmer = new NetDvrAlarmer { lUserID = alarmChannel.Value, sDeviceIP = device.Address, wLinkPort = (ushort)device.Port };
                IntPtr buffer = Marshal.AllocHGlobal(size);
                try
                {
                    Marshal.StructureToPtr(info, buffer, false);
                    callBack(HikAlarmCommands.CommAlarm, ref alarmer, buffer, (uint)size, IntPtr.Zero);
                }
                catch (Exception)
                {
                    // A callback must not throw back into the SDK; the device goes on.
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        #endregion
    }
}
