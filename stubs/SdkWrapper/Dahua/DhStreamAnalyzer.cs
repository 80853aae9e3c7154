// Stand-in for the Dahua stream analyzer (SdkWrapper.Dahua.StreamAnalyzer): splits the data a
// device sends into frames and tells each frame's kind and time.
namespace SdkWrapper.Dahua.StreamAnalyzer
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading;
    using SdkWrapper.Simulation;

    public static class DhStreamAnalyzer
    {
        private static readonly Dictionary<IntPtr, List<byte>> Buffers = new Dictionary<IntPtr, List<byte>>();
        private static int _lastHandle;

        public static IntPtr CreateStream()
        {
            var handle = new IntPtr(Interlocked.Increment(ref _lastHandle));
            lock (Buffers)
            {
                Buffers.Add(handle, new List<byte>());
            }
            return handle;
        }

        public static void ClearBuffer(IntPtr handle)
        {
            List<byte> buffer = Get(handle);
            lock (buffer)
            {
                buffer.Clear();
            }
        }

        public static void InputData(IntPtr handle, IntPtr data, int size)
        {
            List<byte> buffer = Get(handle);
            var bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, size);
            lock (buffer)
            {
                buffer.AddRange(bytes);
            }
        }

        /// <summary>Takes the next whole frame out of the data put in; Null when none is complete yet.</summary>
        public static GetMediaFrameResult GetMediaFrame(IntPtr handle, out FrameInfo frameInfo)
        {
            frameInfo = default(FrameInfo);
            List<byte> buffer = Get(handle);
            lock (buffer)
            {
                byte[] data = buffer.ToArray();
                DateTime time;
                bool keyFrame;
                int size;
                if (!SimulatedFrame.TryRead(data, 0, out time, out keyFrame, out size))
                {
                    return GetMediaFrameResult.Null;
                }
                buffer.RemoveRange(0, size);
                frameInfo = new FrameInfo
                {
                    nType = MediaType.Video,
                    nSubType = keyFrame ? FrameSubType.VIDEO_I_FRAME : FrameSubType.VIDEO_P_FRAME,
                    nYear = (uint)time.Year,
                    nMonth = (uint)time.Month,
                    nDay = (uint)time.Day,
                    nHour = (uint)time.Hour,
                    nMinute = (uint)time.Minute,
                    nSecond = (uint)time.Second,
                    nMSecond = (uint)time.Millisecond
                };
                return GetMediaFrameResult.Frame;
            }
        }

        public static void Destroy(IntPtr handle)
        {
            lock (Buffers)
            {
                Get(handle);
                Buffers.Remove(handle);
            }
        }

        private static List<byte> Get(IntPtr handle)
        {
            lock (Buffers)
            {
                List<byte> buffer;
                if (!Buffers.TryGetValue(handle, out buffer))
                {
                    throw new GarvolixVssSdkWrapperException("Invalid analyzer handle", 4);
                }
                return buffer;
            }
        }
    }
}
