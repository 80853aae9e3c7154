// Stand-in for the Dahua play SDK (DhPlay of the wrapper assembly SdkWrapper): play ports that
// take a stream or open a file.
namespace SdkWrapper.Dahua
{
    using System;

    public static class DhPlay
    {
        public static void GetFreePort(out int port) { throw new NotImplementedException(); }
        public static void ReleasePort(int port) { throw new NotImplementedException(); }
        public static void OpenStream(int port, IntPtr fileHeader, int headerSize, int bufferSize) { throw new NotImplementedException(); }
        public static void SetStreamOpenMode(int port, StreamOpenModes mode) { throw new NotImplementedException(); }
        public static void CloseStream(int port) { throw new NotImplementedException(); }
        public static void InputData(int port, IntPtr buffer, uint size) { throw new NotImplementedException(); }
        public static void OpenFile(int port, string fileName) { throw new NotImplementedException(); }
        public static void CloseFile(int port) { throw new NotImplementedException(); }
        public static uint GetFileTime(int port) { throw new NotImplementedException(); }
        public static void SetFileEndCallBack(int port, FFileEndCallback cbFileEnd) { throw new NotImplementedException(); }
        public static void Play(int port, IntPtr hWnd) { throw new NotImplementedException(); }
        public static void Stop(int port) { throw new NotImplementedException(); }
        public static void Pause(int port, bool pause) { throw new NotImplementedException(); }
        public static void SetPlayedTimeEx(int port, uint milliseconds) { throw new NotImplementedException(); }
    }
}
