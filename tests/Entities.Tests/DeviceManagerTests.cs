using System.IO;
using System.Linq;
using Entities.DeviceOriented;
using Entities.DeviceOriented.Fakes;
using Xunit;

namespace Entities.Tests
{
    /// <summary>
    /// The jobs that join the vendors, GetMac and the fakes.
    /// </summary>
    public class DeviceManagerTests
    {
        [Fact]
        public void GetMacAnswersFromTheArpTable()
        {
            // Complete entries (flag 0x2) of the kernel's ARP table, as "address mac".
            var entries = File.ReadAllLines("/proc/net/arp").Skip(1)
                .Select(line => line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
                .Where(columns => columns[2] == "0x2")
                .ToList();
            foreach (var columns in entries)
            {
                Assert.Equal(columns[3], SdkImplementor.GetMac(columns[0]));
            }

            Assert.Equal(string.Empty, SdkImplementor.GetMac("127.0.0.1"));
        }

        [Fact]
        public void FakeDeviceHasThreeNamedFakeChannels()
        {
            IDevice device = new FakeDevice();
            device.IP = "10.1.1.1";

            Assert.Equal(new[] { "Ch #1", "Ch #2", "Ch #3" }, device.Channels.Select(c => c.Name));
            Assert.All(device.Channels, c => Assert.IsType<FakeChannel>(c));
            Assert.Equal("127.0.0.1", device.IP);
            Assert.Equal(DeviceStatuses.Connected, device.Status);
        }
    }
}
