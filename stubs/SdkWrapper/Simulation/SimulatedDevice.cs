// Stand-in for the devices behind the vendors' SDKs: the device model that every vendor's
// simulated client shares. Devices are described in SimulatedDevices.xml beside this assembly.
namespace SdkWrapper.Simulation
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    public sealed class SimulatedChannel
    {
        public string Name { get; set; }

        public bool Ptz { get; set; }

        /// <summary>False for a channel the device has switched off.</summary>
        public bool Enabled { get; set; }
    }

    /// <summary>PTZ state of one channel, changed by the commands the device receives.</summary>
    public sealed class PtzState
    {
        public string Command { get; set; }

        public int Speed { get; set; }

        public bool Moving { get; set; }

        public int Preset { get; set; }

        public int Tour { get; set; }

        public bool LineScan { get; set; }

        public int X { get; set; }

        public int Y { get; set; }

        public int Zoom { get; set; }
    }

    /// <summary>One recording kept by a device: a whole hour of a channel, as the device records it.</summary>
    public sealed class SimulatedRecord
    {
        public int Channel { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        /// <summary>0 regular (timer), 1 alarm, 2 manual.</summary>
        public int Kind { get; set; }

        public string FileName { get; set; }

        public uint Size
        {
            get { return (uint)((End - Start).TotalSeconds * SimulatedFrame.RecordedFrameSize); }
        }
    }

    public sealed class SimulatedDevice
    {
        private readonly Dictionary<string, object> _settings = new Dictionary<string, object>();
        private readonly Dictionary<int, PtzState> _ptz = new Dictionary<int, PtzState>();
        private volatile bool _online = true;
        private readonly HashSet<int> _videoStopped = new HashSet<int>();

        public SimulatedDevice()
        {
            Channels = new List<SimulatedChannel>();
        }

        public string Vendor { get; set; }

        public string Address { get; set; }

        public int Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>The account is locked: every login is refused with the vendor's lock code.</summary>
        public bool Locked { get; set; }

        public string Serial { get; set; }

        public string Model { get; set; }

        public string Mac { get; set; }

        public int AlarmInputs { get; set; }

        public int AlarmOutputs { get; set; }

        public int ExtraStreams { get; set; }

        /// <summary>How many of the channels, counted first, are analog inputs; the rest are IP channels.</summary>
        public int AnalogChannels { get; set; }

        /// <summary>The device records every channel continuously from this moment on.</summary>
        public DateTime RecordingStart { get; set; }

        public List<SimulatedChannel> Channels { get; private set; }

        /// <summary>The device's element in the settings file, for what only one vendor describes.</summary>
        public System.Xml.Linq.XElement Description { get; set; }

        public bool Online
        {
            get { return _online; }
        }

        /// <summary>The device's link goes down or comes back.</summary>
        public event Action<SimulatedDevice, bool> OnlineChanged;

        /// <summary>Motion on a channel (number from 0) starts or stops.</summary>
        public event Action<SimulatedDevice, int, bool> Motion;

        /// <summary>An alarm input (number from 0) closes or opens.</summary>
        public event Action<SimulatedDevice, int, bool> AlarmInput;

        public void SetOnline(bool online)
        {
            _online = online;
            var handler = OnlineChanged;
            if (handler != null) handler(this, online);
        }

        public void SetMotion(int channel, bool active)
        {
            var handler = Motion;
            if (handler != null) handler(this, channel, active);
        }

        /// <summary>The camera stops or resumes sending a channel's (number from 0) live video; its link stays up.</summary>
        public void SetVideo(int channel, bool sending)
        {
            lock (_videoStopped)
            {
                if (sending) _videoStopped.Remove(channel);
                else _videoStopped.Add(channel);
            }
        }

        public void SetAlarmInput(int input, bool active)
        {
            var handler = AlarmInput;
            if (handler != null) handler(this, input, active);
        }

        /// <summary>
        /// Checks an account; a refusal throws the authentication exception with the vendor's code.
        /// </summary>
        public void CheckLogin(string userName, string password, int badUserCode, int badPasswordCode, int lockedCode)
        {
            if (Locked)
            {
                throw new GarvolixVssSdkWrapperAuthenticationException("The account is locked", lockedCode);
            }
            if (userName != UserName)
            {
                throw new GarvolixVssSdkWrapperAuthenticationException("No such user", badUserCode);
            }
            if (password != Password)
            {
                throw new GarvolixVssSdkWrapperAuthenticationException("Wrong password", badPasswordCode);
            }
        }

        /// <summary>A settings block kept by the device, or the given default when never written.</summary>
        public T GetSetting<T>(string key, T defaultValue)
        {
            lock (_settings)
            {
                object value;
                return _settings.TryGetValue(key, out value) ? (T)value : defaultValue;
            }
        }

        public void SetSetting<T>(string key, T value)
        {
            lock (_settings)
            {
                _settings[key] = value;
            }
        }

        public PtzState Ptz(int channel)
        {
            lock (_ptz)
            {
                PtzState state;
                if (!_ptz.TryGetValue(channel, out state))
                {
                    _ptz[channel] = state = new PtzState();
                }
                return state;
            }
        }

        /// <summary>
        /// The recordings of a channel that overlap the range: one an hour from the recording start up
        /// to now; every fourth hour holds an alarm recording.
        /// </summary>
        public List<SimulatedRecord> FindRecords(int channel, DateTime from, DateTime to)
        {
            var records = new List<SimulatedRecord>();
            DateTime now = DateTime.Now;
            DateTime start = new DateTime(RecordingStart.Year, RecordingStart.Month, RecordingStart.Day, RecordingStart.Hour, 0, 0);
            for (DateTime hour = start; hour < now && hour < to; hour = hour.AddHours(1))
            {
                DateTime recordStart = hour < RecordingStart ? RecordingStart : hour;
                DateTime recordEnd = hour.AddHours(1) > now ? now : hour.AddHours(1);
                recordEnd = recordEnd.AddTicks(-(recordEnd.Ticks % TimeSpan.TicksPerSecond));
                if (recordEnd <= from || recordEnd <= recordStart)
                {
                    continue;
                }
                records.Add(new SimulatedRecord
                {
                    Channel = channel,
                    Start = recordStart,
                    End = recordEnd,
                    Kind = hour.Hour % 4 == 0 ? 1 : 0,
                    FileName = string.Format("ch{0:00}_{1:yyyyMMddHHmmss}", channel + 1, recordStart)
                });
            }
            return records;
        }

        /// <summary>The recorded frames of a channel between two moments, one a second.</summary>
        public byte[] ReadRecorded(int channel, DateTime from, DateTime to)
        {
            var data = new List<byte>();
            int sequence = 0;
            for (DateTime time = from; time < to; time = time.AddSeconds(1))
            {
                data.AddRange(SimulatedFrame.Build(channel, 0, sequence++, time, SimulatedFrame.RecordedFrameSize));
            }
            return data.ToArray();
        }

        /// <summary>
        /// Starts sending live frames of a channel's stream to the handler, 25 a second, until the
        /// returned object is disposed.
        /// </summary>
        public IDisposable StartFrames(int channel, int stream, Action<byte[]> onFrame)
        {
            return new LiveFrames(this, channel, stream, onFrame);
        }

        private sealed class LiveFrames : IDisposable
        {
            private readonly Timer _timer;
            private int _sequence;

            public LiveFrames(SimulatedDevice device, int channel, int stream, Action<byte[]> onFrame)
            {
                _timer = new Timer(state =>
                {
                    bool stopped;
                    lock (device._videoStopped) stopped = device._videoStopped.Contains(channel);
                    if (device.Online && !stopped)
                    {
                        onFrame(SimulatedFrame.Build(channel, stream, Interlocked.Increment(ref _sequence) - 1, DateTime.Now, SimulatedFrame.LiveFrameSize));
                    }
                }, null, 0, 40);
            }

            public void Dispose()
            {
                _timer.Dispose();
            }
        }
    }

    /// <summary>
    /// A frame as the simulated devices send it: "SIMF", channel, stream, key-frame flag, a spare
    /// byte, the frame's whole size and its sequence number (4 bytes each), the time (8 bytes of
    /// ticks), then the picture bytes.
    /// </summary>
    public static class SimulatedFrame
    {
        public const int HeaderSize = 24;
        public const int LiveFrameSize = 256;
        public const int RecordedFrameSize = 64;
        public const int KeyFrameInterval = 25;

        public static byte[] Build(int channel, int stream, int sequence, DateTime time, int size)
        {
            var frame = new byte[size];
            frame[0] = (byte)'S';
            frame[1] = (byte)'I';
            frame[2] = (byte)'M';
            frame[3] = (byte)'F';
            frame[4] = (byte)channel;
            frame[5] = (byte)stream;
            frame[6] = (byte)(sequence % KeyFrameInterval == 0 ? 1 : 0);
            BitConverter.GetBytes(size).CopyTo(frame, 8);
            BitConverter.GetBytes(sequence).CopyTo(frame, 12);
            BitConverter.GetBytes(time.Ticks).CopyTo(frame, 16);
            for (int i = HeaderSize; i < size; i++)
            {
                frame[i] = (byte)(sequence + i);
            }
            return frame;
        }

        /// <summary>Reads the frame that starts at the offset; false when no whole frame starts there.</summary>
        public static bool TryRead(byte[] data, int offset, out DateTime time, out bool keyFrame, out int size)
        {
            time = DateTime.MinValue;
            keyFrame = false;
            size = 0;
            if (data.Length - offset < HeaderSize || data[offset] != 'S' || data[offset + 1] != 'I' || data[offset + 2] != 'M' || data[offset + 3] != 'F')
            {
                return false;
            }
            size = BitConverter.ToInt32(data, offset + 8);
            if (size < HeaderSize || data.Length - offset < size)
            {
                return false;
            }
            keyFrame = data[offset + 6] == 1;
            time = new DateTime(BitConverter.ToInt64(data, offset + 16));
            return true;
        }
    }
}
