// Stand-in for the devices behind the vendors' SDKs: the simulated devices, read once from
// SimulatedDevices.xml beside this assembly.
namespace SdkWrapper.Simulation
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    public static class SimulatedDevices
    {
        public const string SettingsFileName = "SimulatedDevices.xml";

        private static readonly Lazy<List<SimulatedDevice>> _all = new Lazy<List<SimulatedDevice>>(Load);

        public static IEnumerable<SimulatedDevice> All
        {
            get { return _all.Value; }
        }

        public static IEnumerable<SimulatedDevice> OfVendor(string vendor)
        {
            return All.Where(d => d.Vendor == vendor);
        }

        /// <summary>
        /// The vendor's device that answers at the address and port; none, or one whose link is down,
        /// throws the network exception with the vendor's code.
        /// </summary>
        public static SimulatedDevice Find(string vendor, string address, int port, int networkErrorCode)
        {
            SimulatedDevice device = OfVendor(vendor).FirstOrDefault(d => d.Address == address && d.Port == port);
            if (device == null || !device.Online)
            {
                throw new GarvolixVssSdkWrapperNetworkException(string.Format("No {0} device answers at {1}:{2}", vendor, address, port), networkErrorCode);
            }
            return device;
        }

        private static List<SimulatedDevice> Load()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(SimulatedDevices).Assembly.Location), SettingsFileName);
            DateTime now = DateTime.Now;
            return XDocument.Load(path).Root.Elements("Device").Select(e =>
            {
                var device = new SimulatedDevice
                {
                    Vendor = (string)e.Attribute("Vendor"),
                    Address = (string)e.Attribute("Address"),
                    Port = (int)e.Attribute("Port"),
                    UserName = (string)e.Attribute("UserName"),
                    Password = (string)e.Attribute("Password"),
                    Locked = (bool?)e.Attribute("Locked") ?? false,
                    Serial = (string)e.Attribute("Serial"),
                    Model = (string)e.Attribute("Model"),
                    Mac = (string)e.Attribute("Mac"),
                    AlarmInputs = (int?)e.Attribute("AlarmInputs") ?? 0,
                    AlarmOutputs = (int?)e.Attribute("AlarmOutputs") ?? 0,
                    ExtraStreams = (int?)e.Attribute("ExtraStreams") ?? 0,
                    RecordingStart = now.AddHours(-((double?)e.Attribute("RecordingHours") ?? 0)),
                    Description = e
                };
                device.Channels.AddRange(e.Elements("Channel").Select(c => new SimulatedChannel
                {
                    Name = (string)c.Attribute("Name"),
                    Ptz = (bool?)c.Attribute("Ptz") ?? false,
                    Enabled = (bool?)c.Attribute("Enabled") ?? true
                }));
                device.AnalogChannels = (int?)e.Attribute("AnalogChannels") ?? device.Channels.Count;
                return device;
            }).ToList();
        }
    }
}
