/*
 * Exercises the device layer through its public entry points. DeviceManager.Instance resolves an
 * address and port to a vendor device, or throws an authentication or not-exist exception, and its
 * search raises NewDevice for the simulated devices until it is stopped. SdkImplementor.GetMac is
 * checked against the kernel's ARP table, and FakeDevice's fixed tree of channels and streams is
 * inspected. The tests share the DeviceManager singleton, so the search test removes its handler
 * in a finally block and no event subscription outlives the test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Entities.DeviceOriented;
using Entities.DeviceOriented.Fakes;
using Entities.DeviceOriented.Sunell;
using SdkWrapper.Simulation;
using Xunit;

namespace Entities.Tests
{
    /// <summary>
    /// The jobs that join the vendors, GetMac and the fakes.
    /// </summary>
    public class DeviceManagerTests
    {
        [Fact]
        public void DeviceOnAPortNoVendorClaimsIsFoundByTryingEveryVendor()
        {
            // A Sunell camera on port 9000: Dahua and HikVision are tried first and do not answer.
            IDevice device = DeviceManager.Instance.GetDevice(new DeviceSearchInfo("127.0.0.33", 9000));
            Assert.IsType<SunellDevice>(device);

            // The same address and port with the credentials admin/wrong must throw the
            // authentication exception. An address where nothing answers throws the not-exist
            // exception, which keeps the address that was asked for.
            Assert.Throws<EntitiesDeviceAuthenticationException>(() => DeviceManager.Instance.GetDevice(new DeviceSearchInfo("127.0.0.33", 9000, "admin", "wrong")));
            var missing = Assert.Throws<EntitiesDeviceNotExistException>(() => DeviceManager.Instance.GetDevice(new DeviceSearchInfo("127.0.0.99", 37777)));
            Assert.Equal("127.0.0.99", missing.Address);
        }

        [Fact]
        public void SearchAnnouncesEverySimulatedDeviceUntilStopped()
        {
            var found = new HashSet<string>();
            int afterStop = 0;
            bool stopped = false;
            // NewDevice may be raised on another thread, so the set and the stopped flag are only
            // touched under the same lock; afterStop counts announcements that arrive after
            // StopSearchDevices has returned.
            System.EventHandler<SearchDevicesEventArgs> onNewDevice = (sender, e) =>
            {
                lock (found)
                {
                    found.Add(e.DeviceSearchInfo.IpAddress + ":" + e.DeviceSearchInfo.Port + " " + e.DeviceSearchInfo.SerialNo);
                    if (stopped) afterStop++;
                }
            };
            DeviceManager.Instance.NewDevice += onNewDevice;
            try
            {
                DeviceManager.Instance.StartSearchDevices();
                Thread.Sleep(3000);
                DeviceManager.Instance.StopSearchDevices();
                // The flag is set under the lock, then the 1.5 s wait gives any late announcement
                // time to arrive and be counted.
                lock (found) stopped = true;
                Thread.Sleep(1500);
            }
            finally
            {
                DeviceManager.Instance.NewDevice -= onNewDevice;
            }

            // The keys, address:port serial, must match one entry per simulated device; the
            // HashSet absorbs repeated announcements, so repeats pass but an extra or a missing
            // device fails.
            Assert.Equal(SimulatedDevices.All.Select(d => d.Address + ":" + d.Port + " " + d.Serial).OrderBy(a => a), found.OrderBy(a => a));
            Assert.Equal(0, afterStop);
        }

        [Fact]
        public void GetMacAnswersFromTheArpTable()
        {
            // Complete entries (flag 0x2) of the kernel's ARP table, as "address mac".
            var entries = File.ReadAllLines("/proc/net/arp").Skip(1)
                .Select(line => line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries))
                .Where(columns => columns[2] == "0x2")
                .ToList();
            // Each complete ARP entry's address must map to the MAC in its fourth column, compared
            // as text, so GetMac must return the same text form the kernel prints.
            foreach (var columns in entries)
            {
                Assert.Equal(columns[3], SdkImplementor.GetMac(columns[0]));
            }

            // Loopback has no ARP entry, and GetMac answers with an empty string rather than an
            // exception.
            Assert.Equal(string.Empty, SdkImplementor.GetMac("127.0.0.1"));
        }

        [Fact]
        public void FakeDeviceHasThreeNamedFakeChannelsWithAFakeMainStream()
        {
            IDevice device = new FakeDevice();
            device.IP = "10.1.1.1";

            Assert.Equal(new[] { "Ch #1", "Ch #2", "Ch #3" }, device.Channels.Select(c => c.Name));
            Assert.All(device.Channels, c => Assert.IsType<FakeChannel>(c));
            IStream stream = Assert.Single(device.Channels.First().Streams);
            Assert.IsType<FakeStream>(stream);
            // The single stream's type must give exactly this localized title string.
            Assert.Equal("Основной поток", stream.StreamType.GetTitleString());
            Assert.Equal("127.0.0.1", device.IP);
            Assert.Equal(DeviceStatuses.Connected, device.Status);
        }
    }
}
