// Stand-in for the HikVision device search (SADP) of the wrapper assembly SdkWrapper: announces
// each simulated HikVision device through the search callback.
namespace SdkWrapper.Hik.Sadp
{
    using System;

    /// <summary>A device as the search announces it.</summary>
    public class SadpDeviceInfo
    {
        public string Ipv4Address { get; set; }

        public ushort Port { get; set; }

        public string DevDesc { get; set; }

        public string SerialNo { get; set; }

        public uint NumberOfEncoders { get; set; }

        public string Mac { get; set; }
    }

    public delegate void FDeviceSearch(SadpDeviceInfo deviceInfo, IntPtr userData);

    public static class SadpClient
    {
        public static void Start(FDeviceSearch callBack) { throw new NotImplementedException(); }

        public static void Stop() { throw new NotImplementedException(); }
    }
}
