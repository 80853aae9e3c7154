// Stand-in for the Dahua play SDK (DhPlay of the wrapper assembly SdkWrapper): play ports that
// take a live stream or open a recorded file and show its frames in a window. What a window
// would show is announced through FrameShown.
namespace SdkWrapper.Dahua
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using SdkWrapper.Simulation;

    /// <summary>
    /// Keeps play ports in a locked dictionary, numbered upward from one, and raises this stub's
    /// exception with code 4 for an unknown port and 7 for a missing stream, file or frames. Stream
    /// data put in is buffered and split into SimulatedFrame records; any partial tail waits for
    /// the next call, and a whole frame counts as shown only while the port plays and is not
    /// paused, otherwise it is discarded. Opening a file reads all of it at once into a list of
    /// frame times. Play on an open file starts a timer that shows one frame every 1000 /
    /// SimulatedFrame.KeyFrameInterval milliseconds, whatever the frame times are. Past the last
    /// frame, the timer stops and the file-end callback gets the port and IntPtr.Zero. FrameShown
    /// handlers run outside the port lock.
    /// </summary>
    public static class DhPlay
    {
        private static readonly Dictionary<int, PlayPort> Ports = new Dictionary<int, PlayPort>();
        private static int _lastPort;

        private sealed class PlayPort
        {
            public bool StreamOpened;
            public List<byte> Pending = new List<byte>();
            public List<DateTime> FileFrames;
            public int Position;
            public bool Playing;
            public bool Paused;
            public IntPtr Window;
            public Timer Timer;
            public FFileEndCallback FileEnd;
        }

        /// <summary>A frame appeared in the window a port plays into: the port, the window and the frame's time.</summary>
        public static event Action<int, IntPtr, DateTime> FrameShown;

        public static void GetFreePort(out int port)
        {
            lock (Ports)
            {
                port = ++_lastPort;
                Ports.Add(port, new PlayPort());
            }
        }

        public static void ReleasePort(int port)
        {
            lock (Ports)
            {
                Get(port);
                Ports.Remove(port);
            }
        }

        public static void OpenStream(int port, IntPtr fileHeader, int headerSize, int bufferSize)
        {
            PlayPort playPort = Get(port);
            lock (playPort)
            {
                playPort.StreamOpened = true;
                playPort.Pending.Clear();
            }
        }

        public static void SetStreamOpenMode(int port, StreamOpenModes mode)
        {
            Get(port);
        }

        public static void CloseStream(int port)
        {
            PlayPort playPort = Get(port);
            lock (playPort)
            {
                playPort.StreamOpened = false;
                playPort.Pending.Clear();
            }
        }

        /// <summary>Takes stream data; each whole frame in it is shown while the port plays and is not paused.</summary>
        public static void InputData(int port, IntPtr buffer, uint size)
        {
            PlayPort playPort = Get(port);
            var shown = new List<DateTime>();
            lock (playPort)
            {
                if (!playPort.StreamOpened)
                {
                    throw new GarvolixVssSdkWrapperException("No stream is open on the port", 7);
                }
                var data = new byte[size];
                Marshal.Copy(buffer, data, 0, (int)size);
                playPort.Pending.AddRange(data);
                byte[] pending = playPort.Pending.ToArray();
                int offset = 0;
                DateTime time;
                bool keyFrame;
                int frameSize;
                while (SimulatedFrame.TryRead(pending, offset, out time, out keyFrame, out frameSize))
                {
                    if (playPort.Playing && !playPort.Paused)
                    {
                        shown.Add(time);
                    }
                    offset += frameSize;
                }
                playPort.Pending.RemoveRange(0, offset);
            }
            Show(port, playPort.Window, shown);
        }

        public static void OpenFile(int port, string fileName)
        {
            PlayPort playPort = Get(port);
            if (!File.Exists(fileName))
            {
                throw new GarvolixVssSdkWrapperException("The file cannot be opened: " + fileName, 7);
            }
            byte[] data;
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
            }
            var frames = new List<DateTime>();
            int offset = 0;
            DateTime time;
            bool keyFrame;
            int frameSize;
            while (SimulatedFrame.TryRead(data, offset, out time, out keyFrame, out frameSize))
            {
                frames.Add(time);
                offset += frameSize;
            }
            if (frames.Count == 0)
            {
                throw new GarvolixVssSdkWrapperException("The file holds no frames: " + fileName, 7);
            }
            lock (playPort)
            {
                playPort.FileFrames = frames;
                playPort.Position = 0;
            }
        }

        public static void CloseFile(int port)
        {
            PlayPort playPort = Get(port);
            lock (playPort)
            {
                StopTimer(playPort);
                playPort.FileFrames = null;
            }
        }

        /// <summary>The length of the open file in whole seconds, rounded up.</summary>
        public static uint GetFileTime(int port)
        {
            List<DateTime> frames = OpenedFile(port);
            return (uint)Math.Ceiling((frames[frames.Count - 1] - frames[0]).TotalSeconds);
        }

        public static void SetFileEndCallBack(int port, FFileEndCallback cbFileEnd)
        {
            PlayPort playPort = Get(port);
            lock (playPort)
            {
                playPort.FileEnd = cbFileEnd;
            }
        }

        /// <summary>Starts showing in the window: an open file frame by frame at its own pace, or the stream data put in.</summary>
        public static void Play(int port, IntPtr hWnd)
        {
            PlayPort playPort = Get(port);
            lock (playPort)
            {
                playPort.Window = hWnd;
                playPort.Playing = true;
                playPort.Paused = false;
                if (playPort.FileFrames != null && playPort.Timer == null)
                {
                    playPort.Timer = new Timer(state => ShowNextFileFrame(port, playPort), null, 0, 1000 / SimulatedFrame.KeyFrameInterval);
                }
            }
        }

        public static void Stop(int port)
        {
            PlayPort playPort = Get(port);
            lock (playPort)
            {
                playPort.Playing = false;
                StopTimer(playPort);
            }
        }

        public static void Pause(int port, bool pause)
        {
            PlayPort playPort = Get(port);
            lock (playPort)
            {
                playPort.Paused = pause;
            }
        }

        /// <summary>Moves the file play to the first frame at or after the given time from the file's start.</summary>
        public static void SetPlayedTimeEx(int port, uint milliseconds)
        {
            List<DateTime> frames = OpenedFile(port);
            PlayPort playPort = Get(port);
            lock (playPort)
            {
                int position = frames.FindIndex(t => (t - frames[0]).TotalMilliseconds >= milliseconds);
                playPort.Position = position < 0 ? frames.Count : position;
            }
        }

        private static void ShowNextFileFrame(int port, PlayPort playPort)
        {
            DateTime time;
            FFileEndCallback fileEnd = null;
            lock (playPort)
            {
                if (playPort.FileFrames == null || !playPort.Playing || playPort.Paused)
                {
                    return;
                }
                if (playPort.Position >= playPort.FileFrames.Count)
                {
                    StopTimer(playPort);
                    fileEnd = playPort.FileEnd;
                    time = DateTime.MinValue;
                }
                else
                {
                    time = playPort.FileFrames[playPort.Position++];
                }
            }
            if (fileEnd != null)
            {
                fileEnd(port, IntPtr.Zero);
                return;
            }
            if (time != DateTime.MinValue)
            {
                Show(port, playPort.Window, new List<DateTime> { time });
            }
        }

        private static void Show(int port, IntPtr window, List<DateTime> times)
        {
            var handler = FrameShown;
            if (handler == null)
            {
                return;
            }
            foreach (DateTime time in times)
            {
                handler(port, window, time);
            }
        }

        private static void StopTimer(PlayPort playPort)
        {
            if (playPort.Timer != null)
            {
                playPort.Timer.Dispose();
                playPort.Timer = null;
            }
        }

        private static List<DateTime> OpenedFile(int port)
        {
            PlayPort playPort = Get(port);
            lock (playPort)
            {
                if (playPort.FileFrames == null)
                {
                    throw new GarvolixVssSdkWrapperException("No file is open on the port", 7);
                }
                return playPort.FileFrames;
            }
        }

        private static PlayPort Get(int port)
        {
            lock (Ports)
            {
                PlayPort playPort;
                if (!Ports.TryGetValue(port, out playPort))
                {
                    throw new GarvolixVssSdkWrapperException("Invalid play port", 4);
                }
                return playPort;
            }
        }
    }
}
