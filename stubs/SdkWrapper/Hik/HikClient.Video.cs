// Stand-in for the HikVision client of the wrapper assembly SdkWrapper (HikClient): live video,
// record search, playback and download of the HikVision devices simulated in memory.
namespace SdkWrapper.Hik
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using SdkWrapper.Simulation;

    public static partial class HikClient
    {
        /// <summary>Size of the header block that opens every stream the device sends.</summary>
        public const int StreamHeaderSize = 40;

        /// <summary>Playback steps forward this often (ms), at its speed.</summary>
        private const int PlaybackTick = 100;

        /// <summary>A download writes a twentieth of its data at each step of this length (ms).</summary>
        private const int DownloadTick = 100;
        private const int DownloadSteps = 20;

        private static readonly Dictionary<int, LiveVideo> LiveVideos = new Dictionary<int, LiveVideo>();
        private static readonly Dictionary<int, Queue<NetDvrFindDataV30>> Searches = new Dictionary<int, Queue<NetDvrFindDataV30>>();
        private static readonly Dictionary<int, Playback> Playbacks = new Dictionary<int, Playback>();
        private static readonly Dictionary<int, Download> Downloads = new Dictionary<int, Download>();

        /// <summary>
        /// The header block of a stream: "SIMH", the channel (from 0), the stream (0 main, 1 the
        /// sub-stream, 2 recorded), then zeros.
        /// </summary>
        private static byte[] StreamHeader(int channelIndex, int stream)
        {
            var header = new byte[StreamHeaderSize];
            // The 40 bytes carry the simulation's marker and the channel and stream numbers rather
            // than a real HikVision system header. Only code that reads this simulation's streams
            // can make use of them.
            Encoding.ASCII.GetBytes("SIMH").CopyTo(header, 0);
            header[4] = (byte)channelIndex;
            header[5] = (byte)stream;
            return header;
        }

        /// <summary>Hands a block to a callback through native memory, freed when the callback returns.</summary>
        private static void Deliver(byte[] data, Action<IntPtr, uint> callBack)
        {
            IntPtr buffer = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, buffer, data.Length);
                callBack(buffer, (uint)data.Length);
            }
            catch (Exception)
            {
                // A callback must not throw back into the SDK; the device goes on sending.
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static void StopAllTransfers()
        {
            List<IDisposable> all;
            lock (Sync)
            {
                all = LiveVideos.Values.Cast<IDisposable>().Concat(Playbacks.Values).Concat(Downloads.Values).ToList();
                LiveVideos.Clear();
                Playbacks.Clear();
                Downloads.Clear();
            }
            all.ForEach(transfer => transfer.Dispose());
        }

        #region Live video

        /// <summary>
        /// Starts the live video of a channel: the header block (data type 1), then the frames
        /// (data type 2) through the callback. A link mode with the high bit set asks for the
        /// sub-stream, otherwise the main stream.
        /// </summary>
        public static int RealPlayV30(int loginId, ref NetDvrClientInfo clientInfo, FRealDataCallBack callBack, IntPtr pUser, int blocked)
        {
            SimulatedDevice device = DeviceOf(loginId);
            int channelIndex = ChannelIndex(device, clientInfo.lChannel);
            int stream = (clientInfo.lLinkMode & int.MinValue) != 0 ? 1 : 0;
            if (stream > device.ExtraStreams)
            {
                throw new GarvolixVssSdkWrapperException("The device has no sub-stream", ErrorNotSupported);
            }
            var video = new LiveVideo(loginId);
            lock (Sync)
            {
                video.PlayId = NextHandle();
                LiveVideos[video.PlayId] = video;
            }
            video.Start(device, channelIndex, stream, callBack, pUser);
            return video.PlayId;
        }

        public static void StopRealPlay(int playId)
        {
            LiveVideo video;
            lock (Sync)
            {
                if (!LiveVideos.TryGetValue(playId, out video))
                {
                    throw new GarvolixVssSdkWrapperException("No such live video", ErrorParameter);
                }
                LiveVideos.Remove(playId);
            }
            video.Dispose();
        }

        private static void StopLiveVideo(int loginId)
        {
            List<LiveVideo> videos;
            lock (Sync)
            {
                videos = LiveVideos.Values.Where(v => v.LoginId == loginId).ToList();
                videos.ForEach(v => LiveVideos.Remove(v.PlayId));
            }
            videos.ForEach(v => v.Dispose());
        }

        private sealed class LiveVideo : IDisposable
        {
            private readonly object _lock = new object();
            private IDisposable _frames;
            private volatile bool _stopped;

            public LiveVideo(int loginId)
            {
                LoginId = loginId;
            }

            public int LoginId { get; private set; }

            public int PlayId { get; set; }

            public void Start(SimulatedDevice device, int channelIndex, int stream, FRealDataCallBack callBack, IntPtr pUser)
            {
                // The device answers on its own thread, as the SDK's network threads do.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    lock (_lock)
                    {
                        if (_stopped)
                        {
                            return;
                        }
                        Deliver(StreamHeader(channelIndex, stream), (buffer, size) => callBack(PlayId, 1, buffer, size, pUser));
                        _frames = device.StartFrames(channelIndex, stream, frame =>
                        {
                            if (!_stopped)
                            {
                                Deliver(frame, (buffer, size) => callBack(PlayId, 2, buffer, size, pUser));
                            }
                        });
                    }
                });
            }

            public void Dispose()
            {
                _stopped = true;
                lock (_lock)
                {
                    if (_frames != null)
                    {
                        _frames.Dispose();
                    }
                }
            }
        }

        #endregion

        #region Record search

        /// <summary>
        /// Starts a search of a channel's recordings overlapping the condition's range; a file type
        /// of 0xff takes every kind (0 regular, 1 alarm, 2 manual).
        /// </summary>
        public static int FindFile_V30(int loginId, NetDvrFileCond condition)
        {
            SimulatedDevice device = DeviceOf(loginId);
            int channelIndex = ChannelIndex(device, condition.lChannel);
            var found = new Queue<NetDvrFindDataV30>(
                device.FindRecords(channelIndex, (DateTime)condition.struStartTime, (DateTime)condition.struStopTime)
                      .Where(record => condition.dwFileType == 0xff || record.Kind == condition.dwFileType)
                      .Select(record => new NetDvrFindDataV30
                      {
                          sFileName = record.FileName,
                          struStartTime = (NetDvrTime)record.Start,
                          struStopTime = (NetDvrTime)record.End,
                          dwFileSize = record.Size,
                          byFileType = (byte)record.Kind
                      }));
            lock (Sync)
            {
                int findHandle = NextHandle();
                Searches[findHandle] = found;
                return findHandle;
            }
        }

        /// <summary>The next recording found, or NoMoreFiles once all are read.</summary>
        public static FindNextFileResult FindNextFile_V30(int findHandle, ref NetDvrFindDataV30 findData)
        {
            lock (Sync)
            {
                Queue<NetDvrFindDataV30> found;
                if (!Searches.TryGetValue(findHandle, out found))
                {
                    throw new GarvolixVssSdkWrapperException("No such search", ErrorParameter);
                }
                if (found.Count == 0)
                {
                    return FindNextFileResult.NoMoreFiles;
                }
                findData = found.Dequeue();
                return FindNextFileResult.Found;
            }
        }

        public static void FindClose_V30(int findHandle)
        {
            lock (Sync)
            {
                if (!Searches.Remove(findHandle))
                {
                    throw new GarvolixVssSdkWrapperException("No such search", ErrorParameter);
                }
            }
        }

        /// <summary>The part of a range that the device has recorded.</summary>
        private static void ClampToRecorded(SimulatedDevice device, ref DateTime from, ref DateTime to)
        {
            if (from < device.RecordingStart)
            {
                from = device.RecordingStart;
            }
            DateTime now = DateTime.Now;
            if (to > now)
            {
                to = now;
            }
        }

        #endregion

        #region Playback

        /// <summary>Opens a playback of a channel between the two times; it runs after EnumPbStart.</summary>
        public static int PlayBackByTime_V40(int loginId, NetDvrVodPara vodPara)
        {
            SimulatedDevice device = DeviceOf(loginId);
            int channelIndex = ChannelIndex(device, (int)vodPara.struIdInfo.dwChannel);
            var playback = new Playback(device, channelIndex, (DateTime)vodPara.struBeginTime, (DateTime)vodPara.struEndTime);
            lock (Sync)
            {
                int playHandle = NextHandle();
                playback.Handle = playHandle;
                Playbacks[playHandle] = playback;
                return playHandle;
            }
        }

        public static void SetPlayDataCallBack_V40(int playHandle, FPlayDataCallBackV40 callBack)
        {
            PlaybackOf(playHandle).CallBack = callBack;
        }

        public static void PlayBackControl_V40(int playHandle, PlayBackCode code)
        {
            int unused;
            PlayBackControl_V40(playHandle, code, 0, out unused);
        }

        /// <summary>
        /// Controls a playback or a download. EnumPbGetPos gives a playback's position in seconds
        /// from its begin time, a download's progress in percent.
        /// </summary>
        public static void PlayBackControl_V40(int playHandle, PlayBackCode code, int inValue, out int outValue)
        {
            outValue = 0;
            Download download;
            lock (Sync)
            {
                Downloads.TryGetValue(playHandle, out download);
            }
            if (download != null)
            {
                switch (code)
                {
                    case PlayBackCode.EnumPbStart:
                        download.Start();
                        return;
                    case PlayBackCode.EnumPbGetPos:
                        outValue = download.Progress;
                        return;
                    default:
                        throw new GarvolixVssSdkWrapperException(string.Format("{0} does not apply to a download", code), ErrorParameter);
                }
            }
            Playback playback = PlaybackOf(playHandle);
            switch (code)
            {
                case PlayBackCode.EnumPbStart:
                    playback.Start();
                    break;
                case PlayBackCode.EnumPbPause:
                    playback.Paused = true;
                    break;
                case PlayBackCode.EnumPbRestart:
                    playback.Paused = false;
                    break;
                case PlayBackCode.EnumPbFast:
                    playback.Speed = Math.Min(playback.Speed * 2, 16);
                    break;
                case PlayBackCode.EnumPbSlow:
                    playback.Speed = Math.Max(playback.Speed / 2, 1.0 / 16);
                    break;
                case PlayBackCode.EnumPbGetPos:
                    outValue = playback.Position;
                    break;
                default:
                    throw new GarvolixVssSdkWrapperException(string.Format("{0} does not apply to a playback", code), ErrorParameter);
            }
        }

        public static void StopPlayBack(int playHandle)
        {
            Playback playback = PlaybackOf(playHandle);
            lock (Sync)
            {
                Playbacks.Remove(playHandle);
            }
            playback.Dispose();
        }

        private static Playback PlaybackOf(int playHandle)
        {
            lock (Sync)
            {
                Playback playback;
                if (!Playbacks.TryGetValue(playHandle, out playback))
                {
                    throw new GarvolixVssSdkWrapperException("No such playback", ErrorParameter);
                }
                return playback;
            }
        }

        /// <summary>
        /// A playback of recorded frames: the header block, then at each step the frames recorded
        /// in the time the step covers at the playback's speed.
        /// </summary>
        private sealed class Playback : IDisposable
        {
            private readonly SimulatedDevice _device;
            private readonly int _channelIndex;
            private readonly DateTime _begin;
            private readonly DateTime _end;
            private readonly Timer _timer;
            private DateTime _position;
            private bool _headerSent;

            public Playback(SimulatedDevice device, int channelIndex, DateTime begin, DateTime end)
            {
                _device = device;
                _channelIndex = channelIndex;
                _begin = begin;
                DateTime from = begin;
                ClampToRecorded(device, ref from, ref end);
                _position = from;
                _end = end;
                Speed = 1;
                _timer = new Timer(state => Step(), null, Timeout.Infinite, Timeout.Infinite);
            }

            public int Handle { get; set; }

            public FPlayDataCallBackV40 CallBack { get; set; }

            public volatile bool Paused;

            public double Speed { get; set; }

            public int Position
            {
                get
                {
                    lock (this)
                    {
                        return (int)(_position - _begin).TotalSeconds;
                    }
                }
            }

            public void Start()
            {
                _timer.Change(0, PlaybackTick);
            }

            private void Step()
            {
                byte[] data;
                bool header;
                lock (this)
                {
                    header = !_headerSent;
                    _headerSent = true;
                    data = null;
                    if (!header && !Paused && _position < _end)
                    {
                        DateTime next = _position.AddMilliseconds(PlaybackTick * Speed);
                        if (next > _end)
                        {
                            next = _end;
                        }
                        // The frames are recorded one a second, on whole seconds.
                        DateTime firstFrame = new DateTime((_position.Ticks + TimeSpan.TicksPerSecond - 1) / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
                        // Each step reads only the frames recorded on whole seconds, so at normal
                        // or low speed many steps send nothing. A real device sends every frame at
                        // the channel's frame rate.
                        data = _device.ReadRecorded(_channelIndex, firstFrame, next);
                        _position = next;
                    }
                }
                FPlayDataCallBackV40 callBack = CallBack;
                if (callBack == null || !_device.Online)
                {
                    return;
                }
                if (header)
                {
                    Deliver(StreamHeader(_channelIndex, 2), (buffer, size) => callBack(Handle, RawDataType.EnumSysHead, buffer, size, IntPtr.Zero));
                }
                else if (data != null && data.Length > 0)
                {
                    Deliver(data, (buffer, size) => callBack(Handle, RawDataType.EnumStreamData, buffer, size, IntPtr.Zero));
                }
            }

            public void Dispose()
            {
                _timer.Dispose();
            }
        }

        #endregion

        #region Download

        /// <summary>Opens a download of a channel's recording between two times into the file; it runs after EnumPbStart.</summary>
        public static int GetFileByTime_V40(int loginId, string fileNameToSave, NetDvrPlayCond playCond)
        {
            SimulatedDevice device = DeviceOf(loginId);
            int channelIndex = ChannelIndex(device, (int)playCond.channel);
            DateTime from = (DateTime)playCond.startTime;
            DateTime to = (DateTime)playCond.stopTime;
            ClampToRecorded(device, ref from, ref to);
            if (to <= from)
            {
                throw new GarvolixVssSdkWrapperException("The device has no recording in that range", ErrorNoFile);
            }
            return OpenDownload(device, device.ReadRecorded(channelIndex, from, to), fileNameToSave);
        }

        /// <summary>Opens a download of the recording with the device's file name into the file.</summary>
        public static int GetFileByName(int loginId, string deviceFileName, string fileNameToSave)
        {
            SimulatedDevice device = DeviceOf(loginId);
            // The device names its recordings chNN_yyyyMMddHHmmss (channel from 1, start time).
            int channelIndex;
            DateTime start;
            if (deviceFileName == null || deviceFileName.Length != 19 || !deviceFileName.StartsWith("ch") ||
                !int.TryParse(deviceFileName.Substring(2, 2), out channelIndex) ||
                !DateTime.TryParseExact(deviceFileName.Substring(5), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out start))
            {
                throw new GarvolixVssSdkWrapperException("No such file", ErrorNoFile);
            }
            SimulatedRecord record = device.FindRecords(channelIndex - 1, start, start.AddSeconds(1)).FirstOrDefault(r => r.FileName == deviceFileName);
            if (record == null)
            {
                throw new GarvolixVssSdkWrapperException("No such file", ErrorNoFile);
            }
            return OpenDownload(device, device.ReadRecorded(channelIndex - 1, record.Start, record.End), fileNameToSave);
        }

        private static int OpenDownload(SimulatedDevice device, byte[] data, string fileNameToSave)
        {
            var download = new Download(device, data, fileNameToSave);
            lock (Sync)
            {
                int fileHandle = NextHandle();
                Downloads[fileHandle] = download;
                return fileHandle;
            }
        }

        /// <summary>
        /// Progress of a download in percent; 100 once the whole file is written, 200 once the
        /// link to the device was lost (a network error: the download goes no further).
        /// </summary>
        public static int GetDownloadPos(int fileHandle)
        {
            lock (Sync)
            {
                Download download;
                if (!Downloads.TryGetValue(fileHandle, out download))
                {
                    throw new GarvolixVssSdkWrapperException("No such download", ErrorParameter);
                }
                return download.Progress;
            }
        }

        private static void FailDownloads(SimulatedDevice device)
        {
            List<Download> downloads;
            lock (Sync)
            {
                downloads = Downloads.Values.Where(download => download.Device == device).ToList();
            }
            downloads.ForEach(download => download.Fail());
        }

        public static void StopGetFile(int fileHandle)
        {
            Download download;
            lock (Sync)
            {
                if (!Downloads.TryGetValue(fileHandle, out download))
                {
                    throw new GarvolixVssSdkWrapperException("No such download", ErrorParameter);
                }
                Downloads.Remove(fileHandle);
            }
            download.Dispose();
        }

        /// <summary>Writes the recorded data into the file, a twentieth at each step.</summary>
        private sealed class Download : IDisposable
        {
            private readonly SimulatedDevice _device;
            private readonly byte[] _data;
            private readonly string _fileName;
            private readonly Timer _timer;
            private FileStream _file;
            private int _written;
            private bool _finished;
            private bool _failed;

            public Download(SimulatedDevice device, byte[] data, string fileName)
            {
                _device = device;
                _data = data;
                _fileName = fileName;
                _timer = new Timer(state => Step(), null, Timeout.Infinite, Timeout.Infinite);
            }

            public int Progress
            {
                get
                {
                    lock (this)
                    {
                        return _failed ? 200 : _finished ? 100 : Math.Min(99, (int)(_written * 100L / Math.Max(_data.Length, 1)));
                    }
                }
            }

            public SimulatedDevice Device
            {
                get { return _device; }
            }

            public void Fail()
            {
                lock (this)
                {
                    _failed = !_finished;
                }
            }

            public void Start()
            {
                lock (this)
                {
                    if (_file != null)
                    {
                        return;
                    }
                    _file = new FileStream(_fileName, FileMode.Create, FileAccess.Write, FileShare.Read);
                }
                _timer.Change(DownloadTick, DownloadTick);
            }

            private void Step()
            {
                lock (this)
                {
                    if (_file == null || _finished || _failed || !_device.Online)
                    {
                        return;
                    }
                    int chunk = Math.Min((_data.Length + DownloadSteps - 1) / DownloadSteps, _data.Length - _written);
                    _file.Write(_data, _written, chunk);
                    _written += chunk;
                    if (_written == _data.Length)
                    {
                        _file.Dispose();
                        _file = null;
                        _finished = true;
                        _timer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }
            }

            public void Dispose()
            {
                _timer.Dispose();
                lock (this)
                {
                    if (_file != null)
                    {
                        _file.Dispose();
                        _file = null;
                    }
                }
            }
        }

        #endregion
    }
}
