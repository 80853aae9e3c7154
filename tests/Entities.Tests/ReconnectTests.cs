/*
 * Runs xUnit tests against one simulated camera per vendor (Dahua, HikVision, Sunell) to check
 * repeated authorization, Close, and a lost link coming back. Helpers pick the camera, add it
 * through DeviceManager with or without the vendor factory, and wait on conditions by polling.
 * Tests switch the simulated camera offline and online and raise motion on it. Interlocked
 * counters track frames, alarms and device events raised on other threads. Finally blocks put the
 * camera back online, so an assertion that fails mid-test does not leave it unreachable for later
 * tests.
 */
using System;
using System.Linq;
using System.Threading;
using Entities.DeviceOriented;
using Entities.DeviceOriented.Dahua;
using Entities.DeviceOriented.HikVision;
using Entities.DeviceOriented.Sunell;
using SdkWrapper.Simulation;
using Xunit;

namespace Entities.Tests
{
    /// <summary>
    /// Job 3 of every vendor: authorizing again, after Close, and a lost link coming back twice.
    /// </summary>
    public class ReconnectTests
    {
        /// <summary>
        /// Upper bound for every WaitFor poll in this class; a condition still false after 45 s
        /// fails the test.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(45);

        private static SimulatedDevice Camera(string vendor)
        {
            string address = vendor == "Dahua" ? "127.0.0.11" : vendor == "HikVision" ? "127.0.0.21" : "127.0.0.31";
            return SimulatedDevices.OfVendor(vendor).Single(d => d.Address == address);
        }

        /// <summary>With its factory, as from a search result (no test login, a reserve connection), or by address.</summary>
        private static IDevice AddDevice(string vendor, bool withFactory)
        {
            SimulatedDevice camera = Camera(vendor);
            if (!withFactory)
            {
                // Only address, port and credentials are given, so DeviceManager has to work out
                // the vendor itself.
                return DeviceManager.Instance.GetDevice(new DeviceSearchInfo(camera.Address, camera.Port, camera.UserName, camera.Password));
            }
            VendorFactory factory = vendor == "Dahua" ? DahuaFactory.Instance : vendor == "HikVision" ? (VendorFactory)HikFactory.Instance : SunellFactory.Instance;
            // The factory names the vendor; the credentials are null and the remaining fields are
            // zero or null, as they would be in a search result.
            IDevice device = DeviceManager.Instance.GetDevice(new DeviceSearchInfo(factory, camera.Address, camera.Port, null, null, 0, 0, 0, 0, 0, null));
            // Only the password is filled in afterwards; the user name stays as it was passed.
            device.Password = camera.Password;
            return device;
        }

        private static AlarmService AlarmServiceOf(string vendor)
        {
            // Uses the same vendor order as Camera, with Sunell as the fallback, and returns that
            // vendor's singleton alarm service.
            return vendor == "Dahua" ? DahuaAlarmService.Instance : vendor == "HikVision" ? (AlarmService)HikAlarmService.Instance : SunellAlarmService.Instance;
        }

        private static void WaitFor(Func<bool> condition, string what)
        {
            // Polls every 20 ms. Once DateTime.Now passes end, Assert.True fails with a message
            // naming what was awaited.
            DateTime end = DateTime.Now + Timeout;
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        private static AuthorizationCompletedEventArgs Authorize(IDevice device)
        {
            AuthorizationCompletedEventArgs result = null;
            // Keeps only the first event (result ?? e), so a later completion cannot overwrite the
            // one this call waits for.
            EventHandler<AuthorizationCompletedEventArgs> handler = (sender, e) => result = result ?? e;
            device.AuthorizationCompleted += handler;
            device.StartAuthorize(true);
            WaitFor(() => result != null, "AuthorizationCompleted");
            // Removing the handler keeps repeated Authorize calls on one device from stacking
            // handlers.
            device.AuthorizationCompleted -= handler;
            return result;
        }

        [Theory]
        [InlineData("Dahua")]
        [InlineData("HikVision")]
        [InlineData("Sunell")]
        public void AuthorizingAgainAndAfterCloseGivesNamesAndVideo(string vendor)
        {
            IDevice device = AddDevice(vendor, true);
            IStream stream = null;
            int frames = 0;
            EventHandler<FrameDataEventArgs> onFrame = (sender, e) => Interlocked.Increment(ref frames);
            // The live view stays open across the three authorizations.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Attempts 0 and 1 authorize an open device again, and attempt 2 authorizes it
                // after Close.
                if (attempt == 2) device.Close();
                AuthorizationCompletedEventArgs result = Authorize(device);

                Assert.True(result.IsOnline, result.Message);
                Assert.All(device.GetChannelNames(), name => Assert.False(string.IsNullOrEmpty(name)));
                // The frame handler is attached once, on the first attempt, and stays attached
                // through the later authorizations and the Close.
                if (stream == null)
                {
                    stream = device.Channels.First().Streams.First();
                    stream.NewFrameData += onFrame;
                }
                int before = frames;
                // Each attempt needs more than 5 new frames, counted from its own starting point.
                // Video must therefore keep flowing after every new authorization and after the
                // Close.
                WaitFor(() => frames > before + 5, "live frames");
            }
            stream.NewFrameData -= onFrame;

            device.Close();
            // A final Close has to leave the device Disconnected.
            Assert.Equal(DeviceStatuses.Disconnected, device.Status);
        }

        [Theory]
        [InlineData("Dahua")]
        [InlineData("HikVision")]
        [InlineData("Sunell")]
        public void LinkLostAndBackTwiceGivesTheChannelsBackOneVideoAndCloseDisconnects(string vendor)
        {
            // Adds the device by address, so the vendor is found through DeviceManager.
            IDevice device = AddDevice(vendor, false);
            Assert.True(Authorize(device).IsOnline);
            SimulatedDevice camera = Camera(vendor);
            IChannel playing = device.Channels.First();
            IStream stream = playing.Streams.First();
            // All counters are changed with Interlocked because the handlers run on threads other
            // than the test's.
            int frames = 0, alarms = 0, completions = 0, disconnects = 0, reconnects = 0;
            EventHandler<FrameDataEventArgs> onFrame = (sender, e) => Interlocked.Increment(ref frames);
            EventHandler<ChannelAlarmEventArgs> onAlarm = (sender, e) => Interlocked.Increment(ref alarms);
            // Attached after the first Authorize, so completions counts only authorizations
            // triggered by the link coming back.
            device.AuthorizationCompleted += (sender, e) => Interlocked.Increment(ref completions);
            device.Disconnect += (sender, e) => Interlocked.Increment(ref disconnects);
            device.Reconnect += (sender, e) => Interlocked.Increment(ref reconnects);
            stream.NewFrameData += onFrame;
            // The alarm handler is on the vendor's shared alarm service, not on the device.
            AlarmServiceOf(vendor).ChannelAlarm += onAlarm;
            try
            {
                for (int cycle = 1; cycle <= 2; cycle++)
                {
                    // Each cycle starts from live video, which on the second cycle is the video
                    // restored by the first return.
                    WaitFor(() => stream.Status == StreamStatuses.Active, "live video");
                    camera.SetOnline(false);
                    WaitFor(() => device.Status == DeviceStatuses.NotAvailable, "the lost link");
                    // The pause lets frames already in flight arrive before offline is taken as
                    // the baseline.
                    Thread.Sleep(100);
                    int offline = frames;
                    // Motion raised while the camera is offline must produce no alarm. The 500 ms
                    // that follow give any stray frame or alarm time to show up.
                    camera.SetMotion(0, true);
                    camera.SetMotion(0, false);
                    Thread.Sleep(500);
                    // An offline device sends nothing.
                    Assert.Equal(offline, frames);
                    Assert.Equal(0, alarms);

                    camera.SetOnline(true);
                    // Both conditions are waited on together, because the device can report
                    // Connected before the stream is Active again.
                    WaitFor(() => device.Status == DeviceStatuses.Connected && stream.Status == StreamStatuses.Active, "the return");
                    // The playing channel is Active again, the others Inactive.
                    WaitFor(() => playing.Status == ChannelStatuses.Active, "the playing channel");
                    Assert.All(device.Channels.Skip(1), channel => Assert.Equal(ChannelStatuses.Inactive, channel.Status));
                    // The stream delivers once, at the device's 25 frames a second.
                    int before = frames;
                    // At 25 frames a second, 2 s gives about 50 frames. The range 30 to 70 allows
                    // for timing jitter but rejects a stream delivered twice, which would give
                    // about 100.
                    Thread.Sleep(2000);
                    Assert.InRange(frames - before, 30, 70);
                    // Counts equal to the cycle number mean each loss raised exactly one
                    // Disconnect and one Reconnect.
                    Assert.Equal(cycle, disconnects);
                    Assert.Equal(cycle, reconnects);
                }
                // Dahua and Sunell log in anew on return, which authorizes again; Hik keeps its login.
                Assert.Equal(vendor == "HikVision" ? 0 : 2, completions);
            }
            finally
            {
                // Repeated here so a failed assertion mid-cycle still leaves the camera online.
                camera.SetOnline(true);
                AlarmServiceOf(vendor).ChannelAlarm -= onAlarm;
                stream.NewFrameData -= onFrame;
            }

            device.Close();
            Assert.Equal(DeviceStatuses.Disconnected, device.Status);
        }

        [Fact]
        public void CloseStopsTheLoginRetriesAndTheReconnect()
        {
            // A refused login is retried every second until the device is closed.
            var device = (Device)AddDevice("Dahua", true);
            SimulatedDevice camera = Camera("Dahua");
            // A wrong password makes the login fail, and AuthAttemptInternal is set to 1 for the
            // retry interval that the comment above describes.
            device.Password = "wrong";
            device.AuthAttemptInternal = 1;
            int refused = 0, authorized = 0;
            // The first handler counts every completion and the second counts only the online
            // ones.
            device.AuthorizationCompleted += (sender, e) => Interlocked.Increment(ref refused);
            device.AuthorizationCompleted += (sender, e) => { if (e.IsOnline) Interlocked.Increment(ref authorized); };
            device.StartAuthorize();
            WaitFor(() => refused > 0, "the refused login");
            device.Close();
            // Putting back the right password after Close means any retry that still ran would
            // succeed. The 2.5 s wait leaves room for at least two 1-second retries, so authorized
            // staying at 0 shows none ran.
            device.Password = camera.Password;
            Thread.Sleep(2500);
            Assert.Equal(0, authorized);

            // A lost link is reconnected 30 s after the loss, unless the device is closed; one
            // authorization gives one AuthorizationCompleted.
            Assert.True(Authorize(device).IsOnline);
            try
            {
                camera.SetOnline(false);
                WaitFor(() => device.Status == DeviceStatuses.NotAvailable, "the lost link");
                device.Close();
                camera.SetOnline(true);
                // 33 s is 3 s past the 30 s reconnect delay, so a reconnect that was not stopped
                // by Close would have happened by now.
                Thread.Sleep(33000);
                Assert.NotEqual(DeviceStatuses.Connected, device.Status);
                // Only the explicit Authorize above has counted, so 1 means the closed device did
                // not authorize again.
                Assert.Equal(1, authorized);
            }
            finally
            {
                camera.SetOnline(true);
                // Close is called again here so the device is closed even if an assertion failed
                // before the Close above.
                device.Close();
            }
        }

        [Fact]
        public void ThrowingChannelStatusSubscriberLeavesTheChannelFollowingItsDevice()
        {
            IDevice device = AddDevice("Dahua", true);
            Assert.True(Authorize(device).IsOnline);
            // Cast to Channel to reach GoToRemovedState, which is called on the last channel.
            var channel = (Channel)device.Channels.Last();
            EventHandler<ChannelStatusChangedEventArgs> throwing = (sender, e) => { throw new InvalidOperationException(); };
            channel.ChannelStatusChanged += throwing;
            // The throwing subscriber's exception comes back out of GoToRemovedState to the
            // caller.
            Assert.Throws<InvalidOperationException>(() => channel.GoToRemovedState());
            channel.ChannelStatusChanged -= throwing;

            // The device's status change reaches the channel on another thread.
            var closing = new Thread(() => device.Close()) { IsBackground = true };
            closing.Start();
            Assert.True(closing.Join(10000), "Close waits for the channel");
            Assert.Equal(DeviceStatuses.Disconnected, device.Status);
        }

        /// <summary>The Hik camera keeps its login and returns at once; the stream's rules are the same for every vendor.</summary>
        [Fact]
        public void SubscribingOrLeavingWhileTheLinkIsDownHoldsOnReturn()
        {
            // The HikVision camera is used here, added by address.
            IDevice device = AddDevice("HikVision", false);
            Assert.True(Authorize(device).IsOnline);
            SimulatedDevice camera = Camera("HikVision");
            IStream stream = device.Channels.First().Streams.First();
            int frames = 0;
            EventHandler<FrameDataEventArgs> onFrame = (sender, e) => Interlocked.Increment(ref frames);
            try
            {
                // The last subscriber leaves while the link is down: the video does not come back.
                stream.NewFrameData += onFrame;
                WaitFor(() => stream.Status == StreamStatuses.Active, "live video");
                camera.SetOnline(false);
                WaitFor(() => device.Status == DeviceStatuses.NotAvailable, "the lost link");
                // The only subscriber leaves while the device is NotAvailable.
                stream.NewFrameData -= onFrame;
                camera.SetOnline(true);
                // The wait accepts either Inactive or Active once the device is Connected, so the
                // assertion that follows decides which, rather than a timeout.
                WaitFor(() => device.Status == DeviceStatuses.Connected && (stream.Status == StreamStatuses.Inactive || stream.Status == StreamStatuses.Active), "the return");
                Assert.Equal(StreamStatuses.Inactive, stream.Status);

                // A subscriber that comes while the link is down gets the video on return.
                camera.SetOnline(false);
                // With no subscriber and the link down, the stream must report
                // DisconnectedNonSubscribed before a subscriber is added.
                WaitFor(() => device.Status == DeviceStatuses.NotAvailable && stream.Status == StreamStatuses.DisconnectedNonSubscribed, "the lost link");
                stream.NewFrameData += onFrame;
                camera.SetOnline(true);
                WaitFor(() => device.Status == DeviceStatuses.Connected && (stream.Status == StreamStatuses.Inactive || stream.Status == StreamStatuses.Active), "the return");
                // The subscriber added while the link was down must find the stream Active on
                // return, and more than 5 new frames must then arrive.
                Assert.Equal(StreamStatuses.Active, stream.Status);
                int resumed = frames;
                WaitFor(() => frames > resumed + 5, "live frames");
            }
            finally
            {
                camera.SetOnline(true);
                stream.NewFrameData -= onFrame;
            }
            // Close runs only if the test got this far; the finally block above only restores the
            // camera and the handler.
            device.Close();
        }
    }
}
