// Stand-in for the HikVision device search (SADP) of the wrapper assembly SdkWrapper: announces
// each simulated HikVision device through the search callback.
namespace SdkWrapper.Hik.Sadp
{
    using System;
    using System.Threading;
    using SdkWrapper.Simulation;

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

    /// <summary>
    /// The search: each simulated HikVision device that is on line answers once when the search
    /// starts, and again when it comes back on line while the search runs.
    /// </summary>
    public static class SadpClient
    {
        private static readonly object Sync = new object();
        private static FDeviceSearch _callBack;

        public static void Start(FDeviceSearch callBack)
        {
            // A search started again goes on with the new callback.
            Stop();
            lock (Sync)
            {
                _callBack = callBack;
            }
            foreach (SimulatedDevice device in SimulatedDevices.OfVendor(Hik.HikClient.Vendor))
            {
                device.OnlineChanged += OnDeviceOnlineChanged;
                SimulatedDevice answering = device;
                ThreadPool.QueueUserWorkItem(state => Announce(answering));
            }
        }

        public static void Stop()
        {
            foreach (SimulatedDevice device in SimulatedDevices.OfVendor(Hik.HikClient.Vendor))
            {
                device.OnlineChanged -= OnDeviceOnlineChanged;
            }
            lock (Sync)
            {
                _callBack = null;
            }
        }

        private static void OnDeviceOnlineChanged(SimulatedDevice device, bool online)
        {
            if (online)
            {
                ThreadPool.QueueUserWorkItem(state => Announce(device));
            }
        }

        /// <summary>Announces the device; no announcement reaches the callback after Stop returns.</summary>
        private static void Announce(SimulatedDevice device)
        {
            lock (Sync)
            {
                if (_callBack == null || !device.Online)
                {
                    return;
                }
                _callBack(new SadpDeviceInfo
                {
                    Ipv4Address = device.Address,
                    Port = (ushort)device.Port,
                    DevDesc = device.Model,
                    SerialNo = device.Serial,
                    NumberOfEncoders = (uint)device.Channels.Count,
                    Mac = device.Mac
                }, IntPtr.Zero);
            }
        }
    }
}
