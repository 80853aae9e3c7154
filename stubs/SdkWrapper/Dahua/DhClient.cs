// Stand-in for the Dahua network client SDK (DhClient of the wrapper assembly SdkWrapper): logins,
// settings blocks, live video, the device archive, playback, downloads, PTZ, alarms and search,
// all done against the Dahua devices simulated in memory (SdkWrapper.Simulation).
namespace SdkWrapper.Dahua
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using SdkWrapper.Simulation;

    public static class DhClient
    {
        private const string Vendor = "Dahua";
        private const int ErrorPassword = 1;
        private const int ErrorUser = 2;
        private const int ErrorNetwork = 3;
        private const int ErrorHandle = 4;
        private const int ErrorLocked = 5;
        private const int ErrorParameter = 7;
        private const uint TransferEnd = 0xFFFFFFFF;

        private static readonly object Sync = new object();
        private static readonly Encoding NameEncoding = Encoding.GetEncoding("windows-1251");
        private static readonly Dictionary<int, Session> Sessions = new Dictionary<int, Session>();
        private static readonly Dictionary<int, LivePlay> Plays = new Dictionary<int, LivePlay>();
        private static readonly Dictionary<int, Queue<DhNetRecordFileInfo>> Finds = new Dictionary<int, Queue<DhNetRecordFileInfo>>();
        private static readonly Dictionary<int, Transfer> Transfers = new Dictionary<int, Transfer>();
        private static readonly Dictionary<int, Search> Searches = new Dictionary<int, Search>();
        private static readonly HashSet<int> StoppedLogins = new HashSet<int>();
        private static int _lastHandle;
        private static bool _devicesWatched;
        private static FDisConnect _disConnect;
        private static FMessCallBack _messCallBack;

        private sealed class Session
        {
            public int LoginId;
            public SimulatedDevice Device;
            public bool Listening;
            public byte[] Motion;
            public byte[] Inputs;
        }

        private sealed class LivePlay
        {
            public Session Session;
            public IDisposable Frames;
            public FRealDataCallBack Callback;
            public FileStream Record;
        }

        private sealed class Search
        {
            public bool Stopped;
        }

        /// <summary>A playback or a download: the recorded data of a channel sent frame by frame.</summary>
        private sealed class Transfer
        {
            public int Id;
            public Session Session;
            public byte[] Data;
            public NetRecordFileInfo Info;
            public volatile bool Stopped;
            public bool Paused;
            public bool Stepping;
            public int Steps;
            public int Speed;
            public double Clock;
            public int Sent;
        }

        public static void Init(FDisConnect cbDisConnect)
        {
            lock (Sync)
            {
                _disConnect = cbDisConnect;
                if (_devicesWatched)
                {
                    return;
                }
                _devicesWatched = true;
            }
            foreach (SimulatedDevice device in SimulatedDevices.OfVendor(Vendor))
            {
                device.OnlineChanged += OnDeviceOnlineChanged;
                device.Motion += (d, channel, active) => RaiseAlarm(d, DahuaAlarmTypes.MotionDetect, channel, active);
                device.AlarmInput += (d, input, active) => RaiseAlarm(d, DahuaAlarmTypes.Alarm, input, active);
            }
        }

        public static void Cleanup()
        {
            lock (Sync)
            {
                foreach (LivePlay play in Plays.Values)
                {
                    play.Frames.Dispose();
                }
                Plays.Clear();
                Sessions.Clear();
            }
        }

        public static void SetDvrMessCallBack(FMessCallBack cbMessage)
        {
            _messCallBack = cbMessage;
        }

        #region Login

        public static int Login(string ip, ushort port, string userName, string password, out NetDeviceInfo netDeviceInfo)
        {
            SimulatedDevice device = Connect(ip, port, userName, password);
            netDeviceInfo = new NetDeviceInfo
            {
                serial = Bytes(device.Serial, 48),
                alarmInPortNum = (byte)device.AlarmInputs,
                alarmOutPortNum = (byte)device.AlarmOutputs,
                dvrType = (byte)TypeOf(device),
                channelNum = (byte)device.Channels.Count
            };
            return OpenSession(device).LoginId;
        }

        /// <summary>Logs in on a thread of the SDK and reports the outcome through the callback.</summary>
        public static int StartLogin(string ip, ushort port, string userName, string password, FHaveLogin cbHaveLogin)
        {
            int startId = NewHandle();
            ThreadPool.QueueUserWorkItem(state =>
            {
                int loginId = 0;
                int error = 0;
                var info = new NetDeviceInfoEx { serial = new byte[48] };
                try
                {
                    SimulatedDevice device = Connect(ip, port, userName, password);
                    info = new NetDeviceInfoEx
                    {
                        serial = Bytes(device.Serial, 48),
                        alarmInPortNum = device.AlarmInputs,
                        alarmOutPortNum = device.AlarmOutputs,
                        dvrType = (int)TypeOf(device),
                        channelNum = device.Channels.Count
                    };
                    loginId = OpenSession(device).LoginId;
                }
                catch (GarvolixVssSdkWrapperException e)
                {
                    error = e.ErrorNumber;
                }
                lock (Sync)
                {
                    if (StoppedLogins.Remove(startId))
                    {
                        Sessions.Remove(loginId);
                        return;
                    }
                }
                cbHaveLogin(loginId, new StringBuilder(ip), port, loginId > 0 ? 1 : 0, info, error, IntPtr.Zero, IntPtr.Zero);
            });
            return startId;
        }

        public static void StopLogin(int startLoginId)
        {
            lock (Sync)
            {
                StoppedLogins.Add(startLoginId);
            }
        }

        public static void Logout(int loginId)
        {
            lock (Sync)
            {
                if (!Sessions.Remove(loginId))
                {
                    throw new GarvolixVssSdkWrapperException("Invalid login handle", ErrorHandle);
                }
                foreach (var pair in Plays.Where(p => p.Value.Session.LoginId == loginId).ToList())
                {
                    StopLive(pair.Value);
                    Plays.Remove(pair.Key);
                }
                foreach (Transfer transfer in Transfers.Values.Where(t => t.Session.LoginId == loginId))
                {
                    transfer.Stopped = true;
                }
            }
        }

        public static string GetLoginErrorMessage(int error)
        {
            switch (error)
            {
                case 0:
                    return string.Empty;
                case ErrorPassword:
                    return "Wrong password";
                case ErrorUser:
                    return "No such user";
                case ErrorNetwork:
                    return "The device does not answer";
                case ErrorLocked:
                    return "The account is locked";
                default:
                    return string.Format("Login failed (error {0})", error);
            }
        }

        private static SimulatedDevice Connect(string ip, int port, string userName, string password)
        {
            SimulatedDevice device = SimulatedDevices.Find(Vendor, ip, port, ErrorNetwork);
            device.CheckLogin(userName, password, ErrorUser, ErrorPassword, ErrorLocked);
            return device;
        }

        private static Session OpenSession(SimulatedDevice device)
        {
            var session = new Session { LoginId = NewHandle(), Device = device };
            lock (Sync)
            {
                Sessions.Add(session.LoginId, session);
            }
            return session;
        }

        /// <summary>The session of a login handle whose device answers.</summary>
        private static Session Get(int loginId)
        {
            Session session;
            lock (Sync)
            {
                if (!Sessions.TryGetValue(loginId, out session))
                {
                    throw new GarvolixVssSdkWrapperException("Invalid login handle", ErrorHandle);
                }
            }
            if (!session.Device.Online)
            {
                throw new GarvolixVssSdkWrapperNetworkException("The device does not answer", ErrorNetwork);
            }
            return session;
        }

        private static void CheckChannel(Session session, int channel)
        {
            if (channel < 0 || channel >= session.Device.Channels.Count)
            {
                throw new GarvolixVssSdkWrapperException("No such channel", ErrorParameter);
            }
        }

        private static void OnDeviceOnlineChanged(SimulatedDevice device, bool online)
        {
            if (online)
            {
                return;
            }
            List<int> loginIds;
            lock (Sync)
            {
                loginIds = Sessions.Values.Where(s => s.Device == device).Select(s => s.LoginId).ToList();
                // The device's logins end with the link, with their plays and transfers.
                loginIds.ForEach(Logout);
            }
            FDisConnect handler = _disConnect;
            if (handler == null)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(state =>
            {
                foreach (int loginId in loginIds)
                {
                    handler(loginId, new StringBuilder(device.Address), device.Port, IntPtr.Zero);
                }
            });
        }

        #endregion

        #region Alarms

        public static void StartListenEx(int loginId)
        {
            Session session = Get(loginId);
            session.Motion = new byte[session.Device.Channels.Count];
            session.Inputs = new byte[session.Device.AlarmInputs];
            session.Listening = true;
        }

        public static void StopListen(int loginId)
        {
            Get(loginId).Listening = false;
        }

        /// <summary>Sends the listening sessions of the device the state of every channel or input, a byte each.</summary>
        private static void RaiseAlarm(SimulatedDevice device, DahuaAlarmTypes alarmType, int number, bool active)
        {
            List<Session> sessions;
            lock (Sync)
            {
                sessions = Sessions.Values.Where(s => s.Device == device && s.Listening).ToList();
            }
            FMessCallBack handler = _messCallBack;
            foreach (Session session in sessions)
            {
                byte[] state = alarmType == DahuaAlarmTypes.MotionDetect ? session.Motion : session.Inputs;
                if (number < 0 || number >= state.Length || handler == null)
                {
                    continue;
                }
                byte[] message;
                lock (state)
                {
                    state[number] = (byte)(active ? 1 : 0);
                    message = (byte[])state.Clone();
                }
                Pinned(message, ptr => handler(alarmType, session.LoginId, ptr, (uint)message.Length, device.Address, device.Port, 0));
            }
        }

        #endregion

        #region Search

        /// <summary>Announces each answering Dahua device once, on a thread of the SDK, until stopped.</summary>
        public static int StartSearchDevices(FSearchDevices cbSearchDevices)
        {
            int handle = NewHandle();
            var search = new Search();
            lock (Sync)
            {
                Searches.Add(handle, search);
            }
            ThreadPool.QueueUserWorkItem(state =>
            {
                foreach (SimulatedDevice device in SimulatedDevices.OfVendor(Vendor).Where(d => d.Online))
                {
                    var info = new DeviceNetInfoEx
                    {
                        ipVersion = 4,
                        ipAddress = device.Address,
                        port = device.Port,
                        deviceType = device.Model,
                        serialNo = device.Serial,
                        mac = device.Mac,
                        videoInputCh = (ushort)device.Channels.Count,
                        videoOutputCh = 1,
                        alarmInputCh = (ushort)device.AlarmInputs,
                        alarmOutputCh = (ushort)device.AlarmOutputs
                    };
                    lock (search)
                    {
                        if (search.Stopped)
                        {
                            return;
                        }
                        cbSearchDevices(info, IntPtr.Zero);
                    }
                }
            });
            return handle;
        }

        public static void StopSearchDevices(int searchHandle)
        {
            Search search;
            lock (Sync)
            {
                if (!Searches.TryGetValue(searchHandle, out search))
                {
                    return;
                }
                Searches.Remove(searchHandle);
            }
            lock (search)
            {
                search.Stopped = true;
            }
        }

        #endregion

        #region Settings

        public static void QueryChannelName(int loginId, byte[] buffer, out int channelCount, int waitTime)
        {
            Session session = Get(loginId);
            channelCount = session.Device.Channels.Count;
            if (buffer.Length < 32 * channelCount)
            {
                throw new GarvolixVssSdkWrapperException("The buffer is too small", ErrorParameter);
            }
            for (int i = 0; i < channelCount; i++)
            {
                Array.Copy(ReadConfig<DhdevChannelCfg>(session.Device, DevConfigCommand.DevChannelCfg, i).ChName, 0, buffer, 32 * i, 32);
            }
        }

        /// <summary>
        /// What the device can do, as its description says: function 30 is the JSON configuration
        /// (attribute JsonConfig), the key flag tells the watermark (attribute Watermark); both by default.
        /// </summary>
        public static int QuerySystemInfo(int loginId, SystemAbilityTypes abilityType, IntPtr buffer, int bufferSize, int waitTime)
        {
            SimulatedDevice device = Get(loginId).Device;
            object ability;
            switch (abilityType)
            {
                case SystemAbilityTypes.DevAll:
                    var functions = new uint[64];
                    functions[30] = Can(device, "JsonConfig") ? 1u : 0u;
                    ability = new DhDevEnableInfo { IsFuncEnabled = functions };
                    break;
                default:
                    ability = new DhWatermarkCap { isSupportWM = Can(device, "Watermark") ? 1 : 0 };
                    break;
            }
            return (int)Write(ability, buffer, (uint)bufferSize);
        }

        private static bool Can(SimulatedDevice device, string ability)
        {
            return (bool?)device.Description.Attribute(ability) ?? true;
        }

        public static DhProductionDefinition QueryProductionDefinition(int loginId)
        {
            SimulatedDevice device = Get(loginId).Device;
            return new DhProductionDefinition
            {
                bPtz = device.Channels.Any(c => c.Ptz) ? 1 : 0
            };
        }

        /// <summary>Copies the settings block the device keeps for the command (and channel) into the buffer.</summary>
        public static uint GetDevConfig(int loginId, DevConfigCommand command, int channel, IntPtr buffer, uint bufferSize, int waitTime)
        {
            Session session = Get(loginId);
            byte[] block = ReadBlock(session, command, channel);
            if (bufferSize < block.Length)
            {
                throw new GarvolixVssSdkWrapperException("The buffer is too small", ErrorParameter);
            }
            Marshal.Copy(block, 0, buffer, block.Length);
            return (uint)block.Length;
        }

        /// <summary>Keeps the settings block of the buffer on the device.</summary>
        public static bool SetDevConfig(int loginId, DevConfigCommand command, int channel, IntPtr buffer, uint bufferSize, int waitTime)
        {
            Session session = Get(loginId);
            byte[] block = ReadBlock(session, command, channel);
            if (bufferSize < block.Length)
            {
                throw new GarvolixVssSdkWrapperException("The buffer is too small", ErrorParameter);
            }
            Marshal.Copy(buffer, block, 0, block.Length);
            session.Device.SetSetting(BlockKey(command, channel), block);
            return true;
        }

        public static bool GetNewDevConfig(int loginId, string command, int channel, StringBuilder outBuffer, ref int error)
        {
            SimulatedDevice device = Get(loginId).Device;
            string text = device.GetSetting<string>("Dahua.Json." + command, null) ?? Pack(DefaultNetwork(device));
            outBuffer.Clear().Append(text);
            error = 0;
            return true;
        }

        public static bool SetNewDevConfig(int loginId, string command, int channel, StringBuilder inBuffer, ref int error, ref int restart)
        {
            SimulatedDevice device = Get(loginId).Device;
            Parse<CfgNetworkInfo>(inBuffer.ToString());
            device.SetSetting("Dahua.Json." + command, inBuffer.ToString());
            error = 0;
            restart = 1;
            return true;
        }

        /// <summary>Reads the JSON text of a block into its structure.</summary>
        public static bool ParseData(string command, StringBuilder inBuffer, IntPtr outBuffer, uint outBufferSize, ref int returnLength)
        {
            returnLength = (int)Write(Parse<CfgNetworkInfo>(inBuffer.ToString()), outBuffer, outBufferSize);
            return true;
        }

        /// <summary>Writes the structure of a block as JSON text.</summary>
        public static bool PacketData(string command, IntPtr inBuffer, uint inBufferSize, StringBuilder outBuffer)
        {
            if (inBufferSize < Marshal.SizeOf(typeof(CfgNetworkInfo)))
            {
                return false;
            }
            outBuffer.Clear().Append(Pack(Marshal.PtrToStructure(inBuffer, typeof(CfgNetworkInfo))));
            return true;
        }

        private static string BlockKey(DevConfigCommand command, int channel)
        {
            return string.Format("Dahua.{0}.{1}", command, channel);
        }

        private static byte[] ReadBlock(Session session, DevConfigCommand command, int channel)
        {
            bool perChannel = command == DevConfigCommand.DevChannelCfg || command == DevConfigCommand.DevWatermarkCfg;
            if (perChannel)
            {
                CheckChannel(session, channel);
            }
            else
            {
                channel = -1;
            }
            byte[] block = session.Device.GetSetting<byte[]>(BlockKey(command, channel), null);
            return block == null ? ToBytes(DefaultBlock(session.Device, command, channel)) : (byte[])block.Clone();
        }

        private static T ReadConfig<T>(SimulatedDevice device, DevConfigCommand command, int channel)
        {
            byte[] block = device.GetSetting<byte[]>(BlockKey(command, channel), null) ?? ToBytes(DefaultBlock(device, command, channel));
            return (T)WithPinned(block, ptr => Marshal.PtrToStructure(ptr, typeof(T)));
        }

        /// <summary>The settings a device has before anything is written to it, from its description.</summary>
        private static object DefaultBlock(SimulatedDevice device, DevConfigCommand command, int channel)
        {
            switch (command)
            {
                case DevConfigCommand.DevDevcieSetting:
                    var streams = (ushort)((1 << (device.ExtraStreams + 1)) - 1);
                    return new DhdevSystemAttrCfg
                    {
                        DspEncodeCap = new DhDspEncodecap
                        {
                            EncodeModeMask = SupportedEncodeModes.H264 | SupportedEncodeModes.Mjpg,
                            ImageSizeMask = SupportedImageSizes.D1 | SupportedImageSizes.Cif | SupportedImageSizes.Hd720 | SupportedImageSizes.Hd1080,
                            StreamCap = streams,
                            ImageSizeMaskAssi = new[] { SupportedImageSizes.Cif | SupportedImageSizes.Qcif, SupportedImageSizes.Qcif, SupportedImageSizes.Qcif }
                        },
                        netDeviceType = TypeOf(device),
                        DevModelType = Bytes(device.Model, 32)
                    };
                case DevConfigCommand.DevChannelCfg:
                    var main = new DhVideoencOpt { FramesPerSec = 25, EncodeMode = 7, ImageSize = 0x12, LimitStream = 4096, IframeInterval = 50 };
                    var extra = new DhVideoencOpt { FramesPerSec = 15, EncodeMode = 7, ImageSize = 0x03, LimitStream = 512, IframeInterval = 30 };
                    return new DhdevChannelCfg
                    {
                        ChName = Bytes(device.Channels[channel].Name, 32),
                        MainVideoEncOpt = new[] { main, main, main },
                        AssiVideoEncOpt = new[] { extra, extra, extra }
                    };
                case DevConfigCommand.DevWatermarkCfg:
                    return new DhdevWatermarkCfg { LetterData = new byte[64] };
                case DevConfigCommand.DevMachineCfg:
                    return new DhdevMachineCfg { MachineName = Bytes(device.Model, 32) };
                case DevConfigCommand.DevNetCfg:
                    return new DhdevNetCfg { TcpPort = (ushort)device.Port, HttpPort = 80 };
                case DevConfigCommand.DevDnsCfg:
                    return new DhdevDnsCfg { PrimaryDns = Bytes("127.0.0.1", 16) };
                case DevConfigCommand.DevRtspPort:
                    return new DhdevRtspCfg { Port = 554 };
                default:
                    return new DhdevDownloadStrategy();
            }
        }

        private static CfgNetworkInfo DefaultNetwork(SimulatedDevice device)
        {
            return new CfgNetworkInfo
            {
                HostName = device.Model,
                IpAddress = device.Address,
                Mtu = 1500
            };
        }

        /// <summary>The structure's fields as one JSON object.</summary>
        private static string Pack(object structure)
        {
            var fields = structure.GetType().GetFields().Select(f =>
            {
                object value = f.GetValue(structure);
                return value is string
                    ? string.Format("\"{0}\":\"{1}\"", f.Name, ((string)value).Replace("\\", "\\\\").Replace("\"", "\\\""))
                    : string.Format("\"{0}\":{1}", f.Name, value);
            });
            return "{" + string.Join(",", fields) + "}";
        }

        private static T Parse<T>(string json)
        {
            if (!json.TrimStart().StartsWith("{"))
            {
                throw new GarvolixVssSdkWrapperException("The text is not a JSON object", ErrorParameter);
            }
            object structure = Activator.CreateInstance(typeof(T));
            foreach (Match match in Regex.Matches(json, "\"(\\w+)\":(?:\"((?:[^\"\\\\]|\\\\.)*)\"|(-?\\d+))"))
            {
                var field = typeof(T).GetField(match.Groups[1].Value);
                if (field == null)
                {
                    continue;
                }
                field.SetValue(structure, field.FieldType == typeof(string)
                    ? (object)Regex.Unescape(match.Groups[2].Value)
                    : Convert.ChangeType(match.Groups[3].Value, field.FieldType));
            }
            return (T)structure;
        }

        #endregion

        #region Live video

        public static int RealPlayEx(int loginId, int channel, IntPtr hWnd, RealplayTypes realplayType)
        {
            Session session = Get(loginId);
            CheckChannel(session, channel);
            if ((int)realplayType > session.Device.ExtraStreams)
            {
                throw new GarvolixVssSdkWrapperException("The device has no such stream", ErrorParameter);
            }
            int playId = NewHandle();
            var play = new LivePlay { Session = session };
            lock (Sync)
            {
                Plays.Add(playId, play);
            }
            play.Frames = session.Device.StartFrames(channel, (int)realplayType, frame =>
            {
                FRealDataCallBack callback;
                lock (play)
                {
                    if (play.Record != null)
                    {
                        play.Record.Write(frame, 0, frame.Length);
                    }
                    callback = play.Callback;
                }
                if (callback != null)
                {
                    Pinned(frame, ptr => callback(playId, 0, ptr, (uint)frame.Length, IntPtr.Zero));
                }
            });
            return playId;
        }

        public static void StopRealPlayEx(int playId)
        {
            lock (Sync)
            {
                StopLive(GetPlay(playId));
                Plays.Remove(playId);
            }
        }

        public static void SetRealDataCallBack(int playId, FRealDataCallBack cbRealData)
        {
            LivePlay play = GetPlay(playId);
            lock (play)
            {
                play.Callback = cbRealData;
            }
        }

        /// <summary>Writes the frames of a live play into the file until StopSaveRealData.</summary>
        public static void SaveRealData(int playId, string fileName)
        {
            LivePlay play = GetPlay(playId);
            lock (play)
            {
                if (play.Record != null)
                {
                    play.Record.Dispose();
                }
                play.Record = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
        }

        public static void StopSaveRealData(int playId)
        {
            LivePlay play = GetPlay(playId);
            lock (play)
            {
                if (play.Record != null)
                {
                    play.Record.Dispose();
                    play.Record = null;
                }
            }
        }

        private static LivePlay GetPlay(int playId)
        {
            lock (Sync)
            {
                LivePlay play;
                if (!Plays.TryGetValue(playId, out play))
                {
                    throw new GarvolixVssSdkWrapperException("Invalid play handle", ErrorHandle);
                }
                return play;
            }
        }

        private static void StopLive(LivePlay play)
        {
            play.Frames.Dispose();
            lock (play)
            {
                play.Callback = null;
                if (play.Record != null)
                {
                    play.Record.Dispose();
                    play.Record = null;
                }
            }
        }

        #endregion

        #region Device archive

        public static int FindFile(int loginId, int channel, RecordFileTypes fileType, IntPtr cardId, NetTime timeStart, NetTime timeEnd)
        {
            Session session = Get(loginId);
            CheckChannel(session, channel);
            var found = new Queue<DhNetRecordFileInfo>(session.Device.FindRecords(channel, (DateTime)timeStart, (DateTime)timeEnd)
                .Select(r => new DhNetRecordFileInfo
                {
                    ch = (uint)channel,
                    filename = r.FileName,
                    size = r.Size,
                    startTime = (NetTime)r.Start,
                    endTime = (NetTime)r.End,
                    recordFileType = (byte)r.Kind
                }));
            int handle = NewHandle();
            lock (Sync)
            {
                Finds.Add(handle, found);
            }
            return handle;
        }

        public static bool FindNextFile(int findHandle, out DhNetRecordFileInfo fileInfo)
        {
            lock (Sync)
            {
                Queue<DhNetRecordFileInfo> found;
                if (!Finds.TryGetValue(findHandle, out found))
                {
                    throw new GarvolixVssSdkWrapperException("Invalid find handle", ErrorHandle);
                }
                fileInfo = found.Count > 0 ? found.Dequeue() : default(DhNetRecordFileInfo);
                return fileInfo.filename != null;
            }
        }

        public static void FindClose(int findHandle)
        {
            lock (Sync)
            {
                Finds.Remove(findHandle);
            }
        }

        /// <summary>Marks the days of the month that hold a recording of the channel.</summary>
        public static void QueryRecordStatus(int loginId, int channel, RecordFileTypes fileType, NetTime month, out NetRecordStatus recordStatus)
        {
            Session session = Get(loginId);
            CheckChannel(session, channel);
            var first = new DateTime((int)month.dwYear, (int)month.dwMonth, 1);
            recordStatus = new NetRecordStatus { days = new byte[32] };
            foreach (SimulatedRecord record in session.Device.FindRecords(channel, first, first.AddMonths(1)))
            {
                for (DateTime day = record.Start.Date; day < record.End && day < first.AddMonths(1); day = day.AddDays(1))
                {
                    if (day >= first)
                    {
                        recordStatus.days[day.Day - 1] = 1;
                    }
                }
            }
        }

        #endregion

        #region Playback and download

        public static int PlayBackByRecordFileEx(int loginId, DhNetRecordFileInfo fileInfo, IntPtr hWnd, FDownloadPosCallBack cbDownloadPos, FRealDataCallBack cbData)
        {
            return PlayBackByTimeEx(loginId, (int)fileInfo.ch, fileInfo.startTime, fileInfo.endTime, hWnd, cbDownloadPos, cbData);
        }

        /// <summary>
        /// Sends the recorded frames of the range to the data callback as the playback clock reaches
        /// them (one recorded second a second at normal speed), and the position to the other callback.
        /// </summary>
        public static int PlayBackByTimeEx(int loginId, int channel, NetTime timeStart, NetTime timeEnd, IntPtr hWnd, FDownloadPosCallBack cbDownloadPos, FRealDataCallBack cbData)
        {
            Session session = Get(loginId);
            Transfer transfer = NewTransfer(session, channel, timeStart, timeEnd);
            new Thread(() =>
            {
                int frames = transfer.Data.Length / SimulatedFrame.RecordedFrameSize;
                while (!transfer.Stopped && transfer.Sent < frames)
                {
                    // The device answers a tick after the call, as over a network.
                    Thread.Sleep(40);
                    int count = 0;
                    lock (transfer)
                    {
                        if (transfer.Stepping)
                        {
                            count = transfer.Steps;
                            transfer.Steps = 0;
                        }
                        else if (!transfer.Paused && session.Device.Online)
                        {
                            count = Math.Max(0, (int)transfer.Clock + 1 - transfer.Sent);
                            transfer.Clock += 0.04 * Math.Pow(2, transfer.Speed);
                        }
                        count = Math.Min(count, frames - transfer.Sent);
                        if (transfer.Stepping || transfer.Paused)
                        {
                            transfer.Clock = transfer.Sent + count;
                        }
                    }
                    if (count > 0)
                    {
                        var chunk = new byte[count * SimulatedFrame.RecordedFrameSize];
                        Array.Copy(transfer.Data, transfer.Sent * SimulatedFrame.RecordedFrameSize, chunk, 0, chunk.Length);
                        transfer.Sent += count;
                        if (transfer.Stopped)
                        {
                            break;
                        }
                        Pinned(chunk, ptr => cbData(transfer.Id, 0, ptr, (uint)chunk.Length, IntPtr.Zero));
                        if (cbDownloadPos != null && !transfer.Stopped)
                        {
                            cbDownloadPos(transfer.Id, (uint)transfer.Data.Length, (uint)(transfer.Sent * SimulatedFrame.RecordedFrameSize), IntPtr.Zero);
                        }
                    }
                }
                if (!transfer.Stopped && cbDownloadPos != null)
                {
                    cbDownloadPos(transfer.Id, (uint)transfer.Data.Length, TransferEnd, IntPtr.Zero);
                }
            }) { IsBackground = true, Name = "Dahua playback " + transfer.Id }.Start();
            return transfer.Id;
        }

        public static void StopPlayBack(int playbackId)
        {
            TakeTransfer(playbackId).Stopped = true;
        }

        /// <summary>Moves the playback to the given second of its range.</summary>
        public static void SeekPlayBack(int playbackId, uint offsetTime, uint offsetByte)
        {
            Transfer transfer = GetTransfer(playbackId);
            lock (transfer)
            {
                if (offsetTime * SimulatedFrame.RecordedFrameSize >= transfer.Data.Length)
                {
                    throw new GarvolixVssSdkWrapperException("The position is past the end", ErrorParameter);
                }
                transfer.Sent = (int)offsetTime;
                transfer.Clock = offsetTime;
            }
        }

        public static void PlayBackControlDirection(int playbackId, bool backward)
        {
            GetTransfer(playbackId);
            throw new GarvolixVssSdkWrapperException("Backward playback is not supported", ErrorParameter);
        }

        public static void PausePlayBack(int playbackId, bool pause)
        {
            Transfer transfer = GetTransfer(playbackId);
            lock (transfer)
            {
                transfer.Paused = pause;
            }
        }

        public static void FastPlayBack(int playbackId)
        {
            ChangeSpeed(playbackId, 1);
        }

        public static void SlowPlayBack(int playbackId)
        {
            ChangeSpeed(playbackId, -1);
        }

        public static void NormalPlayBack(int playbackId)
        {
            Transfer transfer = GetTransfer(playbackId);
            lock (transfer)
            {
                transfer.Speed = 0;
                transfer.Stepping = false;
            }
        }

        /// <summary>Each call sends the next frame only; stop returns to running playback.</summary>
        public static void StepPlayBack(int playbackId, bool stop)
        {
            Transfer transfer = GetTransfer(playbackId);
            lock (transfer)
            {
                transfer.Stepping = !stop;
                transfer.Steps = stop ? 0 : transfer.Steps + 1;
            }
        }

        /// <summary>Writes the recorded data of the range into the file, a part at a time, reporting the bytes written.</summary>
        public static int DownloadByTime(int loginId, int channel, NetTime timeStart, NetTime timeEnd, string fileName, FTimeDownloadPosCallBack cbDownloadPos)
        {
            Session session = Get(loginId);
            Transfer transfer = NewTransfer(session, channel, timeStart, timeEnd);
            var file = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read);
            new Thread(() =>
            {
                int total = transfer.Data.Length;
                int part = Math.Max(SimulatedFrame.RecordedFrameSize, total / 20 / SimulatedFrame.RecordedFrameSize * SimulatedFrame.RecordedFrameSize);
                using (file)
                {
                    while (!transfer.Stopped && transfer.Sent < total)
                    {
                        Thread.Sleep(20);
                        int count = Math.Min(part, total - transfer.Sent);
                        file.Write(transfer.Data, transfer.Sent, count);
                        transfer.Sent += count;
                        if (cbDownloadPos != null && !transfer.Stopped)
                        {
                            cbDownloadPos(transfer.Id, (uint)total, (uint)transfer.Sent, 0, transfer.Info, IntPtr.Zero);
                        }
                    }
                }
                if (!transfer.Stopped && cbDownloadPos != null)
                {
                    cbDownloadPos(transfer.Id, (uint)total, TransferEnd, 0, transfer.Info, IntPtr.Zero);
                }
            }) { IsBackground = true, Name = "Dahua download " + transfer.Id }.Start();
            return transfer.Id;
        }

        public static void StopDownload(int downloadId)
        {
            TakeTransfer(downloadId).Stopped = true;
        }

        private static Transfer NewTransfer(Session session, int channel, NetTime timeStart, NetTime timeEnd)
        {
            CheckChannel(session, channel);
            DateTime from = (DateTime)timeStart;
            DateTime to = (DateTime)timeEnd;
            DateTime recorded = session.Device.RecordingStart;
            DateTime now = DateTime.Now;
            // The device has data only between its recording start and now.
            from = from < recorded ? recorded : from;
            to = to > now ? now : to;
            if (to <= from)
            {
                throw new GarvolixVssSdkWrapperException("No recording in the range", ErrorParameter);
            }
            var transfer = new Transfer
            {
                Id = NewHandle(),
                Session = session,
                Data = session.Device.ReadRecorded(channel, from, to),
                Info = new NetRecordFileInfo { ch = (uint)channel, startTime = (NetTime)from, endTime = (NetTime)to }
            };
            transfer.Info.size = (uint)transfer.Data.Length;
            lock (Sync)
            {
                Transfers.Add(transfer.Id, transfer);
            }
            return transfer;
        }

        private static Transfer GetTransfer(int id)
        {
            lock (Sync)
            {
                Transfer transfer;
                if (!Transfers.TryGetValue(id, out transfer))
                {
                    throw new GarvolixVssSdkWrapperException("Invalid playback or download handle", ErrorHandle);
                }
                return transfer;
            }
        }

        private static Transfer TakeTransfer(int id)
        {
            Transfer transfer = GetTransfer(id);
            lock (Sync)
            {
                Transfers.Remove(id);
            }
            return transfer;
        }

        private static void ChangeSpeed(int playbackId, int step)
        {
            Transfer transfer = GetTransfer(playbackId);
            lock (transfer)
            {
                if (Math.Abs(transfer.Speed + step) > 4)
                {
                    throw new GarvolixVssSdkWrapperException("The speed is at its limit", ErrorParameter);
                }
                transfer.Speed += step;
            }
        }

        #endregion

        #region PTZ

        /// <summary>Changes the PTZ state of the channel as the command says.</summary>
        public static void DhPtzControlEx(int loginId, int channel, DhPtzCommands command, int param1, int param2, int param3, bool stop)
        {
            Session session = Get(loginId);
            CheckChannel(session, channel);
            if (!session.Device.Channels[channel].Ptz)
            {
                throw new GarvolixVssSdkWrapperException("The channel has no PTZ", ErrorParameter);
            }
            PtzState ptz = session.Device.Ptz(channel);
            lock (ptz)
            {
                ptz.Command = command.ToString();
                switch (command)
                {
                    case DhPtzCommands.MoveAbsolutely:
                        ptz.X = param1;
                        ptz.Y = param2;
                        ptz.Zoom = param3;
                        ptz.Moving = false;
                        break;
                    case DhPtzCommands.PointMove:
                        ptz.Preset = param2;
                        ptz.Moving = false;
                        break;
                    case DhPtzCommands.IdMotion:
                        ptz.Tour = param1;
                        ptz.Moving = param3 != 0x60;
                        break;
                    case DhPtzCommands.SectorScan:
                        ptz.LineScan = true;
                        ptz.Moving = true;
                        break;
                    case DhPtzCommands.FunctionsStopMotion:
                        ptz.LineScan = false;
                        ptz.Moving = false;
                        break;
                    default:
                        ptz.Speed = Math.Max(param1, param2);
                        ptz.Moving = !stop;
                        break;
                }
            }
        }

        #endregion

        private static int NewHandle()
        {
            return Interlocked.Increment(ref _lastHandle);
        }

        private static NetDeviceType TypeOf(SimulatedDevice device)
        {
            return device.Model.Contains("NVR") ? NetDeviceType.NET_NVR
                : device.Model.Contains("IPC") ? NetDeviceType.NET_PCNVD_SERIAL
                : NetDeviceType.NET_DVR;
        }

        private static byte[] Bytes(string text, int size)
        {
            var bytes = new byte[size];
            byte[] encoded = NameEncoding.GetBytes(text ?? string.Empty);
            Array.Copy(encoded, bytes, Math.Min(encoded.Length, size));
            return bytes;
        }

        private static byte[] ToBytes(object structure)
        {
            var bytes = new byte[Marshal.SizeOf(structure)];
            WithPinned(bytes, ptr =>
            {
                Marshal.StructureToPtr(structure, ptr, false);
                return null;
            });
            return bytes;
        }

        private static uint Write(object structure, IntPtr buffer, uint bufferSize)
        {
            byte[] bytes = ToBytes(structure);
            if (bufferSize < bytes.Length)
            {
                throw new GarvolixVssSdkWrapperException("The buffer is too small", ErrorParameter);
            }
            Marshal.Copy(bytes, 0, buffer, bytes.Length);
            return (uint)bytes.Length;
        }

        private static object WithPinned(byte[] bytes, Func<IntPtr, object> action)
        {
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return action(handle.AddrOfPinnedObject());
            }
            finally
            {
                handle.Free();
            }
        }

        private static void Pinned(byte[] bytes, Action<IntPtr> action)
        {
            WithPinned(bytes, ptr =>
            {
                action(ptr);
                return null;
            });
        }
    }
}
