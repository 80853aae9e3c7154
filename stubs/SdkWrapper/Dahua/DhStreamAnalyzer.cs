// Stand-in for the Dahua stream analyzer (SdkWrapper.Dahua.StreamAnalyzer): splits the data a
// device sends into frames.
namespace SdkWrapper.Dahua.StreamAnalyzer
{
    using System;

    public static class DhStreamAnalyzer
    {
        public static IntPtr CreateStream() { throw new NotImplementedException(); }
        public static void ClearBuffer(IntPtr handle) { throw new NotImplementedException(); }
        public static void InputData(IntPtr handle, IntPtr buffer, int size) { throw new NotImplementedException(); }
        public static GetMediaFrameResult GetMediaFrame(IntPtr handle, out FrameInfo frameInfo) { throw new NotImplementedException(); }
        public static void Destroy(IntPtr handle) { throw new NotImplementedException(); }
    }
}
