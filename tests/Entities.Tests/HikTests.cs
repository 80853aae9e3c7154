using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Entities.DeviceOriented;
using Entities.DeviceOriented.HikVision;
using SdkWrapper.Simulation;
using Xunit;

namespace Entities.Tests
{
    /// <summary>
    /// The HikVision jobs, run through DeviceManager and the public classes against the devices
    /// that the SdkWrapper stand-in simulates (127.0.0.21: 2 analog + 2 IP channels, one IP
    /// channel switched off, PTZ on the first; 127.0.0.22: a locked account).
    /// </summary>
    public class HikTests : IDisposable
    {
        private const string Address = "127.0.0.21";
        private const string LockedAddress = "127.0.0.22";
        private const int Port = 8000;
        private const string Password = "12345";
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        private readonly List<IDevice> _devices = new List<IDevice>();

        private static SimulatedDevice Camera
        {
            get { return SimulatedDevices.OfVendor("HikVision").Single(d => d.Address == Address); }
        }

        public void Dispose()
        {
            foreach (IDevice device in _devices)
            {
                device.Close();
            }
        }

        private static void WaitFor(Func<bool> condition, string what)
        {
            DateTime end = DateTime.Now + Timeout;
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>Adds the device as the client does (no factory: port 8000 tries Hik with a test login).</summary>
        private IDevice AddDevice(string address = Address, string password = Password)
        {
            IDevice device = DeviceManager.Instance.GetDevice(new DeviceSearchInfo(address, Port, "admin", password));
            _devices.Add(device);
            return device;
        }

        private static AuthorizationCompletedEventArgs StartAuthorize(IDevice device)
        {
            AuthorizationCompletedEventArgs result = null;
            device.AuthorizationCompleted += (sender, e) => result = result ?? e;
            device.StartAuthorize(true);
            WaitFor(() => result != null, "AuthorizationCompleted");
            return result;
        }

        private IDevice AuthorizedDevice()
        {
            IDevice device = AddDevice();
            AuthorizationCompletedEventArgs result = StartAuthorize(device);
            Assert.True(result.IsOnline, result.Message);
            WaitFor(() => device.Channels.Count() == 3 && device.DeviceConnections.Count(c => c.IsOnline) >= 2, "the channels and the reserve connection");
            return device;
        }

        private static IChannel ChannelOf(IDevice device, int number)
        {
            return device.Channels.Single(c => c.ChannelNumber == number);
        }

        private static string Text(FrameDataEventArgs e)
        {
            var bytes = new byte[4];
            Marshal.Copy(e.Buffer, bytes, 0, 4);
            return Encoding.ASCII.GetString(bytes);
        }

        // Job 1

        [Fact]
        public void AddsAHikDeviceByAddressWithAndWithoutAFactory()
        {
            IDevice tested = AddDevice();
            Assert.IsType<HikDevice>(tested);
            Assert.Equal(API.Vendor.HikVision, tested.Vendor);

            IDevice fromFactory = DeviceManager.Instance.GetDevice(new DeviceSearchInfo(HikFactory.Instance, Address, Port, "DS-7604NI-E1", null, 4, 0, 0, 0, 0, null));
            _devices.Add(fromFactory);
            Assert.IsType<HikDevice>(fromFactory);
            Assert.Empty(fromFactory.DeviceConnections);
        }

        [Fact]
        public void AWrongPasswordGivesTheAuthenticationException()
        {
            var exception = Assert.Throws<EntitiesDeviceAuthenticationException>(() => AddDevice(password: "wrong"));
            Assert.Equal(1, ((SdkWrapper.GarvolixVssSdkWrapperException)exception.InnerException).ErrorNumber);
        }

        // Job 2

        [Fact]
        public void AuthorizeReadsTheDeviceFactsChannelsAndStreamsThenLogsOut()
        {
            IDevice device = AuthorizedDevice();

            Assert.Equal(DeviceStatuses.Connected, device.Status);
            Assert.Equal(4, device.AlarmInPortNum);
            Assert.Equal(1, device.AlarmOutPortNum);
            Assert.StartsWith("DS-7604NI-E10420140101CCWR000001", Encoding.ASCII.GetString(device.Serial));
            Assert.Equal("DS-7604NI-E1", device.ModelName);
            Assert.Equal(StreamTypes.MainStream | StreamTypes.ExtraStream1, device.ExtraStreamNum);
            // Two analog channels (1, 2) and the enabled one of the two IP channels (33).
            Assert.Equal(new[] { 1, 2, 33 }, device.Channels.Select(c => c.ChannelNumber).OrderBy(n => n));
            Assert.Equal(3, device.ChannelNum);
            Assert.All(device.Channels, c => Assert.Equal(new[] { StreamTypes.MainStream, StreamTypes.ExtraStream1 }, c.Streams.Select(s => s.StreamType).OrderBy(t => t).ToArray()));

            device.Close();
            Assert.All(device.GetChannelNames(), name => Assert.Equal(string.Empty, name));
        }

        [Fact]
        public void AFailedAuthorizationTellsTheErrorAndTheBadAccount()
        {
            IDevice device = DeviceManager.Instance.GetDevice(new DeviceSearchInfo(HikFactory.Instance, Address, Port, null, null, 0, 0, 0, 0, 0, null));
            _devices.Add(device);
            ((Device)device).Password = "wrong";

            AuthorizationCompletedEventArgs result = StartAuthorize(device);

            Assert.False(result.IsOnline);
            Assert.Equal(1, result.ErrorCode);
            Assert.True(result.IncorrectLoginPassword);
            Assert.False(result.DeviceAccountLocked);
        }

        [Fact]
        public void ALockedAccountIsToldOnAuthorization()
        {
            IDevice device = DeviceManager.Instance.GetDevice(new DeviceSearchInfo(HikFactory.Instance, LockedAddress, Port, null, null, 0, 0, 0, 0, 0, null));
            _devices.Add(device);
            ((Device)device).Password = Password;

            AuthorizationCompletedEventArgs result = StartAuthorize(device);

            Assert.False(result.IsOnline);
            Assert.Equal(46, result.ErrorCode);
            Assert.True(result.DeviceAccountLocked);
            Assert.False(result.IncorrectLoginPassword);
        }

        // Job 3

        [Fact]
        public void ALostLinkMakesTheDeviceNotAvailableAndItsReturnConnected()
        {
            IDevice device = AuthorizedDevice();
            int disconnects = 0, reconnects = 0;
            device.Disconnect += (sender, e) => disconnects++;
            device.Reconnect += (sender, e) => reconnects++;
            try
            {
                Camera.SetOnline(false);
                WaitFor(() => device.Status == DeviceStatuses.NotAvailable && disconnects == 1, "NotAvailable");
                Camera.SetOnline(true);
                WaitFor(() => device.Status == DeviceStatuses.Connected && reconnects == 1, "Connected");
            }
            finally
            {
                Camera.SetOnline(true);
            }
        }

        // Job 4

        [Fact]
        public void ChannelNamesAreReadFromTheDevice()
        {
            IDevice device = AuthorizedDevice();

            Assert.Equal(new[] { "Office", "Corridor", "Yard" }, device.GetChannelNames());
        }
    }
}
