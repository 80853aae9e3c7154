/*
 * Tests the Sunell device path through DeviceManager, SunellFactory, SunellSdkImplementor and
 * SunellAlarmService against simulated Sunell devices on port 30001. AuthorizedDevice adds the
 * camera by address and authorizes it, waiting on a ManualResetEventSlim for up to 15 s. WaitFor
 * polls a condition and returns false on timeout, leaving the caller to assert. The tests cover
 * device creation and collection, login errors, the device facts read at login, channel names,
 * live frames, stream settings, alarms, the device searcher's output, and writing network and port
 * settings. Every test that authorizes a device closes it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Entities.DeviceOriented;
using Entities.DeviceOriented.Sunell;
using SdkWrapper;
using SdkWrapper.Simulation;
using Xunit;

namespace Entities.Tests
{
    /// <summary>
    /// The Sunell jobs, run through DeviceManager and the public classes against the simulated
    /// Sunell devices: 127.0.0.31 (admin/admin, channel "Lobby", one extra stream) and the locked
    /// 127.0.0.32.
    /// </summary>
    public class SunellTests
    {
        private const string Address = "127.0.0.31";
        private const string LockedAddress = "127.0.0.32";
        private const int Port = 30001;
        /// <summary>
        /// Used both for the authorization wait and for every WaitFor in this class.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        private static SimulatedDevice Camera(string address)
        {
            // Matches on address and port together; Single throws unless exactly one simulated
            // Sunell device fits.
            return SimulatedDevices.OfVendor("Sunell").Single(d => d.Address == address && d.Port == Port);
        }

        /// <summary>Adds the device by address (no factory: the Sunell port decides) and authorizes it.</summary>
        private static IDevice AuthorizedDevice()
        {
            IDevice device = DeviceManager.Instance.GetDevice(new DeviceSearchInfo(Address, Port));
            AuthorizationCompletedEventArgs result = Authorize(device);
            Assert.True(result.IsOnline, result.Message);
            return device;
        }

        private static AuthorizationCompletedEventArgs Authorize(IDevice device)
        {
            AuthorizationCompletedEventArgs result = null;
            using (var done = new ManualResetEventSlim())
            {
                EventHandler<AuthorizationCompletedEventArgs> handler = (sender, e) =>
                {
                    // Each completion overwrites result and sets done; the test reads result only
                    // after the wait succeeds.
                    result = e;
                    done.Set();
                };
                device.AuthorizationCompleted += handler;
                device.StartAuthorize(true);
                // Fails if no AuthorizationCompleted arrives within 15 s. The handler is removed
                // while done is still undisposed.
                Assert.True(done.Wait(Timeout), "no AuthorizationCompleted");
                device.AuthorizationCompleted -= handler;
            }
            return result;
        }

        /// <summary>
        /// Returns false on timeout rather than failing, so each caller decides whether to assert
        /// on the result.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, TimeSpan timeout)
        {
            DateTime end = DateTime.Now + timeout;
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        [Fact]
        public void DeviceIsAddedByAddressWithAndWithoutAFactory()
        {
            IDevice probed = DeviceManager.Instance.GetDevice(new DeviceSearchInfo(Address, Port));
            // A factory-built search result for the same address and port as the probed device.
            var searchResult = new DeviceSearchInfo(SunellFactory.Instance, Address, Port, "1", "SN-IPR57-000031", 1, 0, 0, 1, 1, string.Empty);
            IDevice created = DeviceManager.Instance.GetDevice(searchResult);

            Assert.IsType<SunellDevice>(probed);
            Assert.IsType<SunellDevice>(created);

            // A device that is added and dropped is not kept by the SDK's status notices (added
            // on a thread of its own, whose stack holds nothing after it ends).
            WeakReference dropped = null;
            // The device is created on its own thread and held only through a WeakReference, so no
            // local on the test thread keeps it alive.
            var adding = new Thread(() => dropped = new WeakReference(DeviceManager.Instance.GetDevice(searchResult)));
            adding.Start();
            adding.Join();
            // The second Collect reclaims anything released by finalizers that ran during
            // WaitForPendingFinalizers.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            // If the device were still alive, something such as an SDK status subscription would
            // still be holding it.
            Assert.False(dropped.IsAlive);
        }

        [Fact]
        public void WrongPasswordGivesAuthenticationException()
        {
            // With a wrong password, GetDevice throws. Its inner exception is the SDK wrapper
            // exception, carrying the same -508 that the failed authorization below reports for a
            // wrong password.
            var ex = Assert.Throws<EntitiesDeviceAuthenticationException>(() => DeviceManager.Instance.GetDevice(new DeviceSearchInfo(Address, Port, "admin", "wrong")));

            Assert.Equal(-508, ((GarvolixVssSdkWrapperException)ex.InnerException).ErrorNumber);
        }

        [Fact]
        public void FailedAuthorizationCarriesTheErrorAndItsFlags()
        {
            // Both devices are built straight from the factory with Guid.Empty, bypassing
            // DeviceManager.
            IDevice wrongPassword = SunellFactory.Instance.CreateDevice(Address, Port, "admin", "wrong", Guid.Empty);
            IDevice locked = SunellFactory.Instance.CreateDevice(LockedAddress, Port, "admin", "admin", Guid.Empty);

            AuthorizationCompletedEventArgs badAccount = Authorize(wrongPassword);
            AuthorizationCompletedEventArgs lockedAccount = Authorize(locked);

            Assert.False(badAccount.IsOnline);
            Assert.Equal(-508, badAccount.ErrorCode);
            Assert.True(badAccount.IncorrectLoginPassword);
            Assert.False(badAccount.DeviceAccountLocked);
            Assert.False(lockedAccount.IsOnline);
            // The locked device reports -515 with DeviceAccountLocked set, and its status then has
            // to become NotAvailable.
            Assert.Equal(-515, lockedAccount.ErrorCode);
            Assert.True(lockedAccount.DeviceAccountLocked);
            Assert.True(WaitFor(() => locked.Status == DeviceStatuses.NotAvailable, Timeout), "no NotAvailable status");
        }

        [Fact]
        public void AuthorizeReadsTheDeviceFactsAndCloseLogsOut()
        {
            IDevice device = AuthorizedDevice();
            try
            {
                // Status is polled rather than read once, so a Connected that comes after the
                // completion event still passes.
                Assert.True(WaitFor(() => device.Status == DeviceStatuses.Connected, Timeout), "no Connected status");
                Assert.Equal("SN-IPR57/41AUDR", device.ModelName);
                Assert.Equal(1, device.AlarmInPortNum);
                Assert.Equal(1, device.AlarmOutPortNum);
                Assert.Equal(1, device.ChannelNum);
                Assert.Equal(DeviceTypes.Ipc, device.DeviceType);
                // Serial is held as bytes and turned into text with the implementor's
                // BytesToString.
                Assert.Equal("SN-IPR57-000031", SunellSdkImplementor.Instance.BytesToString(device.Serial));
                // ExtraStreamNum is a flags value, here main plus one extra stream.
                Assert.Equal(StreamTypes.MainStream | StreamTypes.ExtraStream1, device.ExtraStreamNum);
                IChannel channel = Assert.Single(device.Channels);
                Assert.Equal(StreamTypes.MainStream | StreamTypes.ExtraStream1, channel.Streams.Aggregate((StreamTypes)0, (all, s) => all | s.StreamType));
                Assert.Equal(2, channel.Streams.Count());
            }
            finally
            {
                device.Close();
            }
            // Checked after the finally block, so it confirms Close left the device Disconnected.
            Assert.Equal(DeviceStatuses.Disconnected, device.Status);
        }

        [Fact]
        public void ChannelNameIsTheDeviceStreamName()
        {
            IDevice device = AuthorizedDevice();
            try
            {
                Assert.Equal(new List<string> { "Lobby" }, device.GetChannelNames());
                Assert.Equal("Lobby", device.Channels.Single().Name);
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void LiveFramesComeForMainAndExtraStreamUntilUnsubscribed()
        {
            IDevice device = AuthorizedDevice();
            try
            {
                IStream main = device.Channels.Single().Streams.Single(s => s.StreamType == StreamTypes.MainStream);
                IStream extra = device.Channels.Single().Streams.Single(s => s.StreamType == StreamTypes.ExtraStream1);
                var streamNumbers = new Dictionary<IStream, byte>();
                int count = 0;
                EventHandler<FrameDataEventArgs> handler = (sender, e) =>
                {
                    // Copies the first 8 bytes of the unmanaged frame buffer and takes byte 5 as
                    // the stream number, which must be 0 for main and 1 for extra.
                    var header = new byte[8];
                    Marshal.Copy(e.Buffer, header, 0, header.Length);
                    // The lock is needed because frames for the two streams may arrive on
                    // different threads.
                    lock (streamNumbers)
                    {
                        streamNumbers[(IStream)sender] = header[5];
                        count++;
                    }
                };

                main.NewFrameData += handler;
                extra.NewFrameData += handler;
                // Waits until both streams have delivered at least one frame.
                Assert.True(WaitFor(() => { lock (streamNumbers) return streamNumbers.Count == 2; }, Timeout));
                Assert.True(WaitFor(() => main.Status == StreamStatuses.Active && extra.Status == StreamStatuses.Active, Timeout));
                Assert.Equal(0, streamNumbers[main]);
                Assert.Equal(1, streamNumbers[extra]);

                main.NewFrameData -= handler;
                extra.NewFrameData -= handler;
                // The first 200 ms lets in-flight frames land. The next 500 ms must add none, and
                // main must then report Inactive.
                Thread.Sleep(200);
                int stopped = count;
                Thread.Sleep(500);
                Assert.Equal(stopped, count);
                Assert.Equal(StreamStatuses.Inactive, main.Status);
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void StreamSettingsAreReadFromTheDevice()
        {
            IDevice device = AuthorizedDevice();
            try
            {
                IStream main = device.Channels.Single().Streams.Single(s => s.StreamType == StreamTypes.MainStream);
                IStream extra = device.Channels.Single().Streams.Single(s => s.StreamType == StreamTypes.ExtraStream1);

                // Main stream is 1920x1080 H264 at 25 fps; the extra stream is 704x576 Mjpg at 12
                // fps.
                Assert.Equal(new ImageSize(1920, 1080), main.ImageSize);
                Assert.Equal(EncodeModes.H264, main.EncodeMode);
                Assert.Equal(25, main.FrameRate);
                Assert.Equal(new ImageSize(704, 576), extra.ImageSize);
                Assert.Equal(EncodeModes.Mjpg, extra.EncodeMode);
                Assert.Equal(12, extra.FrameRate);
            }
            finally
            {
                device.Close();
            }
        }

        [Fact]
        public void MotionAndAlarmInputReachTheAlarmService()
        {
            IDevice device = AuthorizedDevice();
            var channelAlarms = new List<ChannelAlarmEventArgs>();
            var inputAlarms = new List<DeviceAlarmInputEventArgs>();
            EventHandler<ChannelAlarmEventArgs> onChannelAlarm = (sender, e) => channelAlarms.Add(e);
            EventHandler<DeviceAlarmInputEventArgs> onInput = (sender, e) => inputAlarms.Add(e);
            SunellAlarmService.Instance.ChannelAlarm += onChannelAlarm;
            SunellAlarmService.Instance.DeviceAlarmInput += onInput;
            try
            {
                // The assertions follow with no wait, so the alarm events must already have
                // arrived when these Set calls return.
                Camera(Address).SetMotion(0, true);
                Camera(Address).SetMotion(0, false);
                Camera(Address).SetAlarmInput(0, true);
                Camera(Address).SetAlarmInput(0, false);
                // Motion on the locked, unauthorized device must not reach the lists, which expect
                // exactly two entries each.
                Camera(LockedAddress).SetMotion(0, true);

                Assert.Equal(new[] { true, false }, channelAlarms.Select(e => e.IsActive));
                Assert.All(channelAlarms, e => Assert.Same(device.Channels.Single(), e.Channel));
                Assert.All(channelAlarms, e => Assert.Equal(ChannelAlarmTypes.MotionDetect, e.ChannelAlarmType));
                Assert.Equal(new[] { true, false }, inputAlarms.Select(e => e.IsActive));
                Assert.All(inputAlarms, e => Assert.Same(device, e.Device));
                // Input index 0 on the camera is reported as AlarmInputNumber 1.
                Assert.All(inputAlarms, e => Assert.Equal(1, e.AlarmInputNumber));
            }
            finally
            {
                SunellAlarmService.Instance.ChannelAlarm -= onChannelAlarm;
                SunellAlarmService.Instance.DeviceAlarmInput -= onInput;
                device.Close();
            }
        }

        [Fact]
        public void SunnelDeviceSearcherPrintsEachDevice()
        {
            // The console writer is saved so it can be put back in the finally block.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            var searcher = new SunnelDeviceSearcher();
            // Synchronized wraps the StringWriter so writes from any thread are serialized.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                searcher.StartSearchDevices();
                // The WaitFor result is not checked here; the Contains assertions below fail if
                // the locked device's line never appeared.
                WaitFor(() => output.ToString().Contains(LockedAddress + Environment.NewLine), Timeout);
                searcher.StopSearchDevices();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains(Address + Environment.NewLine, output.ToString());
            Assert.Contains(LockedAddress + Environment.NewLine, output.ToString());
        }

        [Fact]
        public void NetworkAndPortSettingsAreWrittenAndReadBack()
        {
            IDevice device = AuthorizedDevice();
            try
            {
                // Settings are read and written through the first online connection.
                DeviceConnection connection = device.DeviceConnections.First(c => c.IsOnline);
                SdkWrapper.Sunell.HostNetworkParam network = SunellSdkImplementor.Instance.GetNetworkSettings(connection);
                SdkWrapper.Sunell.DevicePortParam ports = SunellSdkImplementor.Instance.GetDevicePortSettings(connection);
                Assert.Equal(Address, network.szIpAddress);
                Assert.Equal(Port, ports.nControlPort);

                // Changes the gateway and HTTP port, writes both back, then reads each again to
                // confirm the device kept them.
                network.szGateway = "127.0.0.254";
                ports.nHttpPort = 8080;
                SunellSdkImplementor.Instance.SetNetworkSettings(connection, network);
                SunellSdkImplementor.Instance.SetDevicePortSettings(connection, ports);

                Assert.Equal("127.0.0.254", SunellSdkImplementor.Instance.GetNetworkSettings(connection).szGateway);
                Assert.Equal(8080, SunellSdkImplementor.Instance.GetDevicePortSettings(connection).nHttpPort);
            }
            finally
            {
                device.Close();
            }
        }
    }
}
