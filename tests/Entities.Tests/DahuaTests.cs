/*
 * Drives the device classes end to end against the simulated devices: adding and authorizing, live
 * streams and their statuses, pictures through DhPlay, encoding and watermark settings, local and
 * device-side records, playback, download, PTZ, alarms, search and raw settings blocks. Most tests
 * get an authorized device through DeviceManager, act through the public interfaces, read the
 * effect back from the simulated device or from a second device object, and close what they
 * opened. The helpers wait on events or poll with one shared timeout, because the library reports
 * through callbacks on other threads. Renames, stopped video and a moved recording start are
 * undone in finally blocks, because the simulated devices are shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Entities.DeviceOriented;
using Entities.DeviceOriented.Dahua;
using SdkWrapper.Dahua;
using SdkWrapper.Simulation;
using Xunit;

namespace Entities.Tests
{
    /// <summary>
    /// The Dahua jobs, run through DeviceManager and the public classes against the simulated
    /// Dahua devices (127.0.0.11: admin/admin, 4 channels, PTZ on the first; 127.0.0.12: locked).
    /// </summary>
    public class DahuaTests
    {
        private const string Address = "127.0.0.11";
        private const string LockedAddress = "127.0.0.12";
        private const int Port = 37777;
        /// <summary>
        /// This is how many milliseconds any awaited event or polled condition may take before the
        /// test fails.
        /// </summary>
        private const int Timeout = 15000;

        private static SimulatedDevice Simulated(string address)
        {
            // Single fails unless exactly one simulated device of the vendor has this address, so
            // a test never acts on the wrong one.
            return SimulatedDevices.OfVendor("Dahua").Single(d => d.Address == address);
        }

        private static IDevice NewDevice(string address = Address, string password = "admin")
        {
            // The search info carries no factory, so adding the device involves a login, and a
            // wrong password already throws here, as one test checks.
            return DeviceManager.Instance.GetDevice(new DeviceSearchInfo(address, Port, "admin", password));
        }

        /// <summary>Starts authorization and waits for its first outcome.</summary>
        private static AuthorizationCompletedEventArgs Authorize(IDevice device)
        {
            // A list is used because the event may fire more than once, but only the first outcome
            // is returned.
            var results = new List<AuthorizationCompletedEventArgs>();
            var done = new ManualResetEventSlim();
            device.AuthorizationCompleted += (sender, e) =>
            {
                // The lock is needed because the handler runs on a library thread while the test
                // thread reads the list.
                lock (results) results.Add(e);
                done.Set();
            };
            // Authorization starts only after the handler is attached, so an outcome raised at
            // once is not missed.
            device.StartAuthorize(true);
            // Waiting with the shared timeout turns a missing callback into a failed assertion
            // instead of a hang.
            Assert.True(done.Wait(Timeout), "no AuthorizationCompleted");
            return results[0];
        }

        private static IDevice AuthorizedDevice()
        {
            IDevice device = NewDevice();
            // This fails the calling test at once if the default credentials do not bring the
            // device online.
            Assert.True(Authorize(device).IsOnline);
            return device;
        }

        private static void WaitFor(Func<bool> condition, string what, int timeout = Timeout)
        {
            // The condition is polled every 20 ms against a wall-clock deadline, so one that never
            // holds fails after the timeout with the given description.
            var until = DateTime.Now.AddMilliseconds(timeout);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void DeviceIsAddedByAddressWithAndWithoutFactory()
        {
            var found = NewDevice();
            Assert.IsType<DahuaDevice>(found);

            // The other form of DeviceSearchInfo names the factory and passes nulls and zeros for
            // the rest, and both paths must give the same device class.
            var withFactory = DeviceManager.Instance.GetDevice(new DeviceSearchInfo(DahuaFactory.Instance, Address, Port, null, null, 0, 0, 0, 0, 0, null));
            Assert.IsType<DahuaDevice>(withFactory);
        }

        [Fact]
        public void WrongPasswordIsRefusedWhenAdding()
        {
            var e = Assert.Throws<EntitiesDeviceAuthenticationException>(() => NewDevice(password: "wrong"));
            // The wrapper's exception is kept as the inner one, and its error number 1 is the same
            // code the authorization outcome reports for a wrong password.
            Assert.Equal(1, ((SdkWrapper.GarvolixVssSdkWrapperException)e.InnerException).ErrorNumber);
        }

        [Fact]
        public void AuthorizationFillsDeviceChannelsStreamsAndReserveConnections()
        {
            // Added with its factory: no test login, so the reserve connection is opened here.
            IDevice device = DeviceManager.Instance.GetDevice(new DeviceSearchInfo(DahuaFactory.Instance, Address, Port, null, null, 0, 0, 0, 0, 0, null));
            var statuses = new List<DeviceStatuses>();
            // Statuses are collected under a lock, because status changes come from connection
            // threads.
            device.DeviceStatusChanged += (sender, e) => { lock (statuses) statuses.Add(e.DeviceStatus); };

            var result = Authorize(device);

            Assert.True(result.IsOnline);
            // The login connection reports its status once the device's handler has run, which may
            // be just after AuthorizationCompleted.
            WaitFor(() => device.Status == DeviceStatuses.Connected, "the Connected status");
            // Only presence is checked, because the list also holds Connected and possibly other
            // statuses, in whatever order the callbacks bring them.
            Assert.Contains(DeviceStatuses.Connecting, statuses);
            Assert.Equal(4, device.ChannelNum);
            Assert.Equal(4, device.AlarmInPortNum);
            Assert.Equal(2, device.AlarmOutPortNum);
            // Serial is a byte array, and DefaultBytesToString drops its NUL padding before the
            // comparison.
            Assert.Equal("DH2C0411PAW00001", SdkImplementor.DefaultBytesToString(device.Serial));
            Assert.Equal(DeviceTypes.Nvr, device.DeviceType);
            Assert.Equal("DH-NVR4104", device.ModelName);
            Assert.True(device.PtzEnabled);
            // ExtraStreamNum is a set of stream-type flags, here the main and first extra stream,
            // which matches the two streams each channel gets below.
            Assert.Equal(StreamTypes.MainStream | StreamTypes.ExtraStream1, device.ExtraStreamNum);
            Assert.Equal(4, device.Channels.Count());
            Assert.All(device.Channels, c => Assert.Equal(new[] { StreamTypes.MainStream, StreamTypes.ExtraStream1 }, c.Streams.Select(s => s.StreamType).ToArray()));
            // The first connection and one reserve connection for the extra stream, both logged in.
            WaitFor(() => ((Device)device).DeviceConnections.Count(c => c.IsOnline && c.Status == DeviceStatuses.Connected) == 2, "the reserve connection");
            // Exactly two connections means authorization opened nothing beyond the one reserve
            // connection for the extra stream.
            Assert.Equal(2, ((Device)device).DeviceConnections.Count());

            // The list is captured before Close, so the logout check below still reaches every
            // connection the device had.
            var connections = ((Device)device).DeviceConnections.Cast<DahuaDeviceConnection>().ToList();
            device.Close();
            Assert.Equal(DeviceStatuses.Disconnected, device.Status);
            // Logged out: no connection keeps the closed login handle.
            Assert.All(connections, c => Assert.Equal(0, c.LoginId));
        }

        [Fact]
        public void WrongPasswordAndLockedAccountFailAuthorization()
        {
            IDevice device = DeviceManager.Instance.GetDevice(new DeviceSearchInfo(DahuaFactory.Instance, Address, Port, null, null, 0, 0, 0, 0, 0, null));
            // The password changes after adding, so the refusal shows up in the authorization
            // outcome instead of as an exception.
            device.Password = "wrong";
            var wrong = Authorize(device);
            Assert.False(wrong.IsOnline);
            Assert.Equal(1, wrong.ErrorCode);
            Assert.Equal("Wrong password", wrong.Message);
            Assert.True(wrong.IncorrectLoginPassword);
            Assert.False(wrong.DeviceAccountLocked);
            // A failed login leaves the device NotAvailable, and that status is reported
            // asynchronously like the others.
            WaitFor(() => device.Status == DeviceStatuses.NotAvailable, "the NotAvailable status");

            IDevice locked = DeviceManager.Instance.GetDevice(new DeviceSearchInfo(DahuaFactory.Instance, LockedAddress, Port, null, null, 0, 0, 0, 0, 0, null));
            var refused = Authorize(locked);
            Assert.False(refused.IsOnline);
            // The locked device's outcome sets DeviceAccountLocked but not IncorrectLoginPassword,
            // so the two flags tell the cases apart.
            Assert.Equal(5, refused.ErrorCode);
            Assert.True(refused.DeviceAccountLocked);
            Assert.False(refused.IncorrectLoginPassword);
        }

        [Fact]
        public void ChannelNamesComeFromTheDevice()
        {
            IDevice device = AuthorizedDevice();
            // GetChannelNames asks the device directly and returns the names in channel order.
            Assert.Equal(new[] { "Entrance", "Parking", "Hall", "Stock" }, device.GetChannelNames());
            IChannel stock = device.Channels.ElementAt(3);
            // Channel objects get their names after authorization completes, so Name is polled
            // rather than read at once.
            WaitFor(() => stock.Name == "Stock", "the name after authorization");

            // Renamed at the camera: UpdateName reads the new name.
            Simulated(Address).Channels[3].Name = "Stock room";
            try
            {
                stock.UpdateName();
                Assert.Equal("Stock room", stock.Name);
            }
            finally
            {
                // The name is restored even on failure, because later tests expect the shared
                // device's original names.
                Simulated(Address).Channels[3].Name = "Stock";
            }
            device.Close();
        }

        [Fact]
        public void LiveVideoGivesFramesAndMovesTheStreamThroughItsStatuses()
        {
            IDevice device = AuthorizedDevice();
            IChannel channel = device.Channels.ElementAt(1);
            // Single fails unless the channel has exactly one stream of the first extra type.
            IStream stream = channel.Streams.Single(s => s.StreamType == StreamTypes.ExtraStream1);
            var frames = 0;
            // Frames of channel 1 (byte 4) and its first extra stream (byte 5).
            EventHandler<FrameDataEventArgs> onFrame = (sender, e) =>
            {
                // Interlocked is used because frames arrive on a library thread while the test
                // thread reads the count.
                if (Marshal.ReadByte(e.Buffer, 4) == 1 && Marshal.ReadByte(e.Buffer, 5) == 1) Interlocked.Increment(ref frames);
            };

            var statuses = new List<StreamStatuses>();
            stream.StreamStatusChanged += (sender, e) => { lock (statuses) statuses.Add(e.StreamStatus); };

            // Subscribing the first frame handler starts getting video, and unsubscribing the last
            // one stops it, as the end of the test checks.
            stream.NewFrameData += onFrame;
            WaitFor(() => stream.Status == StreamStatuses.Active && frames > 5, "live frames");
            // Exactly these two transitions must occur, in this order, with no fault or retry
            // status on a healthy stream.
            Assert.Equal(new[] { StreamStatuses.AttemptingToGetVideo, StreamStatuses.Active }, statuses.ToArray());
            Assert.Equal(ChannelStatuses.Active, channel.Status);

            stream.AbortGettingFrameData();
            // Abort keeps the subscription, hence DisconnectedAlreadySubscribed, and this lets
            // Restart resume without subscribing again.
            Assert.Equal(StreamStatuses.DisconnectedAlreadySubscribed, stream.Status);
            stream.RestartGettingFrameData();
            WaitFor(() => stream.Status == StreamStatuses.Active, "the restarted stream");

            stream.NewFrameData -= onFrame;
            Assert.Equal(StreamStatuses.Inactive, stream.Status);
            Assert.Equal(ChannelStatuses.Inactive, channel.Status);
            // The count is sampled after unsubscribing and compared 300 ms later, so no frame may
            // still be counted once the stream is inactive.
            var stopped = frames;
            Thread.Sleep(300);
            Assert.Equal(stopped, frames);
            device.Close();
        }

        [Fact]
        public void StreamWhoseVideoStopsIsReportedLostOnceThenRecoveredOnce()
        {
            IDevice device = AuthorizedDevice();
            IStream stream = device.Channels.ElementAt(2).Streams.First();
            var events = new List<Tuple<string, object>>();
            device.VideoStreamLost += (sender, e) => { lock (events) events.Add(Tuple.Create("lost", sender)); };
            device.VideoStreamRecovery += (sender, e) => { lock (events) events.Add(Tuple.Create("recovered", sender)); };
            // An empty handler is enough to keep the stream subscribed and receiving.
            EventHandler<FrameDataEventArgs> onFrame = (sender, e) => { };
            stream.NewFrameData += onFrame;
            WaitFor(() => stream.Status == StreamStatuses.Active, "live video");

            // Each retry gives up sooner, so the stream falls into the fault more than once.
            ((Entities.DeviceOriented.Stream)stream).VideoTimeoutWhenAttemptingToGetVideo = 300;
            var faults = 0;
            // This handler is attached only once the stream is active, so only faults caused by
            // the stopped video are counted.
            stream.StreamStatusChanged += (sender, e) => { if (e.StreamStatus == StreamStatuses.VideoTimeoutFault) Interlocked.Increment(ref faults); };

            // This stops the simulated video of channel 2, the channel this stream belongs to.
            Simulated(Address).SetVideo(2, false);
            try
            {
                // Two faults mean the first loss plus at least one retry that also timed out, and
                // the single lost event must cover both.
                WaitFor(() => faults >= 2, "the lost video and a failed retry");
            }
            finally
            {
                Simulated(Address).SetVideo(2, true);
            }
            // Once the video resumes, the stream must get back to Active on its own through its
            // retries.
            WaitFor(() => stream.Status == StreamStatuses.Active, "the video back");

            // Despite the repeated faults there is exactly one lost and one recovered event, in
            // that order, and the stream itself sends each.
            Assert.Equal(new[] { "lost", "recovered" }, events.Select(e => e.Item1).ToArray());
            Assert.All(events, e => Assert.Same(stream, e.Item2));
            stream.NewFrameData -= onFrame;
            device.Close();
        }

        [Fact]
        public void WindowCallsShowThePictureThroughDhPlay()
        {
            IDevice device = AuthorizedDevice();
            IStream stream = device.Channels.ElementAt(1).Streams.First();
            // FrameShown reports the window handle each frame was shown in, so comparing against
            // this value picks out this test's frames.
            var window = new IntPtr(4242);
            var shown = 0;
            Action<int, IntPtr, DateTime> onShown = (port, hWnd, time) =>
            {
                if (hWnd == window) Interlocked.Increment(ref shown);
            };
            DhPlay.FrameShown += onShown;
            try
            {
                // Adding a window handle starts the stream's video by itself, with no NewFrameData
                // handler attached.
                stream.AddPlayHandle(window);
                WaitFor(() => shown > 5, "frames in the window");

                stream.RealPlayPause(true);
                // The first sleep lets frames already on their way land, and only the following
                // 300 ms must show none.
                Thread.Sleep(100);
                var frozen = shown;
                Thread.Sleep(300);
                Assert.Equal(frozen, shown);

                // Removing the only window ends the stream's last use, so the stream returns to
                // Inactive.
                stream.RemovePlayHandle(window);
                Assert.Equal(StreamStatuses.Inactive, stream.Status);
            }
            finally
            {
                DhPlay.FrameShown -= onShown;
                device.Close();
            }
        }

        [Fact]
        public void EncodingSettingsAreWrittenToTheDeviceAndReadBack()
        {
            IDevice device = AuthorizedDevice();
            IStream main = device.Channels.ElementAt(1).Streams.First();
            IStream extra = device.Channels.ElementAt(1).Streams.Last();
            // The extra stream offers only the smaller sizes, while the main stream also has the
            // larger ones.
            Assert.Equal(new[] { new ImageSize(704, 576), new ImageSize(352, 240), new ImageSize(1280, 720), new ImageSize(1920, 1080) }, main.SupportedImageSizes);
            Assert.Equal(new[] { new ImageSize(352, 240), new ImageSize(176, 144) }, extra.SupportedImageSizes);
            Assert.Equal(new[] { EncodeModes.Mjpg, EncodeModes.H264 }, main.SupportedEncodeModes.ToArray());
            Assert.Equal(new ImageSize(1920, 1080), main.ImageSize);

            // Each setter writes to the device at once, and no separate save call follows.
            main.ImageSize = new ImageSize(1280, 720);
            main.EncodeMode = EncodeModes.Mjpg;
            main.AudioEncodeMode = AudioEncodeModes.Aac;
            main.AudioIsEnabled = true;
            main.BitRate = 2048;
            main.BitRateType = BitRateTypes.Vbr;
            main.FrameRate = 20;
            main.KeyFrameInterval = 40;
            extra.FrameRate = 10;

            // A new device object reads what the device keeps.
            IDevice again = AuthorizedDevice();
            // A second device object reads its settings during its own authorization, so matching
            // values prove the writes reached the simulated device.
            IStream read = again.Channels.ElementAt(1).Streams.First();
            Assert.Equal(new ImageSize(1280, 720), read.ImageSize);
            Assert.Equal(EncodeModes.Mjpg, read.EncodeMode);
            Assert.Equal(AudioEncodeModes.Aac, read.AudioEncodeMode);
            Assert.True(read.AudioIsEnabled);
            Assert.Equal(2048, read.BitRate);
            Assert.Equal(BitRateTypes.Vbr, read.BitRateType);
            Assert.Equal(20, read.FrameRate);
            Assert.Equal(40, read.KeyFrameInterval);
            Assert.Equal(10, again.Channels.ElementAt(1).Streams.Last().FrameRate);
            // 640x480 is not in the main stream's supported list above, so setting it throws.
            Assert.Throws<EntitiesDeviceException>(() => main.ImageSize = new ImageSize(640, 480));
            device.Close();
            again.Close();
        }

        [Fact]
        public void WatermarkIsWrittenAndReadBack()
        {
            IDevice device = AuthorizedDevice();
            IChannel channel = device.Channels.ElementAt(2);
            Assert.True(channel.WatermarkAbility);

            channel.WatermarkEnabled = true;
            channel.WatermarkText = "Garvolix VSS";

            // The values are read through a separate authorized device, so they come back from the
            // simulated device.
            IChannel read = AuthorizedDevice().Channels.ElementAt(2);
            Assert.True(read.WatermarkEnabled);
            Assert.Equal("Garvolix VSS", read.WatermarkText);
            // The second device is reached through its channel and closed as well.
            read.CoupledDevice.Close();
            device.Close();
        }

        [Fact]
        public void LocalRecordingIsWrittenListedAndPlayed()
        {
            // A fresh directory per run makes this test's recording the only file the query can
            // find.
            ArchiveSettingsOld.Instance.RecordsDirectory = Path.Combine(Path.GetTempPath(), "dahua-records-" + Guid.NewGuid().ToString("N"));
            IDevice device = AuthorizedDevice();
            IStream stream = device.Channels.First().Streams.First();
            EventHandler<FrameDataEventArgs> onFrame = (sender, e) => { };
            stream.NewFrameData += onFrame;
            WaitFor(() => stream.Status == StreamStatuses.Active, "live video");
            var started = DateTime.Now;
            stream.StartRecord();
            // About two seconds are recorded, so the file's span must fall between one and three
            // seconds.
            Thread.Sleep(2200);
            stream.StopRecord();
            stream.NewFrameData -= onFrame;

            var files = stream.QueryRecordFiles(started.AddMinutes(-1), DateTime.Now);
            var player = Assert.IsType<DahuaFilePlayer>(Assert.Single(files));
            // The recorded main stream is marked _Str1 at the end of the file name.
            Assert.EndsWith("_Str1.dav", player.FileName);
            Assert.InRange(player.FileTimeSpan, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3));

            var window = new IntPtr(4343);
            var times = new List<DateTime>();
            Action<int, IntPtr, DateTime> onShown = (port, hWnd, time) =>
            {
                if (hWnd == window) lock (times) times.Add(time);
            };
            DhPlay.FrameShown += onShown;
            try
            {
                // Play shows the file in the window through DhPlay, so FrameShown reports the
                // file's frames with their recorded times.
                player.Play(window);
                WaitFor(() => times.Count > 5, "the file's frames");
                player.Stop();
                Thread.Sleep(100);
                var played = times.Count;
                Thread.Sleep(200);
                Assert.Equal(played, times.Count);
                // Every shown time must lie within the few seconds after recording started, so the
                // frames come from the file.
                Assert.All(times, t => Assert.InRange(t, started, started.AddSeconds(3)));
            }
            finally
            {
                DhPlay.FrameShown -= onShown;
                device.Close();
            }
        }

        [Fact]
        public void PtzStateFollowsTheCommands()
        {
            IDevice device = AuthorizedDevice();
            IChannel channel = device.Channels.First();
            PtzState ptz = Simulated(Address).Ptz(0);
            // The speed is set once and carried by every start command, as each check of ptz.Speed
            // shows.
            channel.PtzSpeed = 6;
            // This maps each generic direction to the simulator's command, compared by the
            // DhPtzCommands value's name.
            var commands = new Dictionary<PtzDirectionCommand, DhPtzCommands>
            {
                { PtzDirectionCommand.Up, DhPtzCommands.Up }, { PtzDirectionCommand.Down, DhPtzCommands.Down },
                { PtzDirectionCommand.Left, DhPtzCommands.Left }, { PtzDirectionCommand.Right, DhPtzCommands.Right },
                { PtzDirectionCommand.LeftUp, DhPtzCommands.LeftUp }, { PtzDirectionCommand.RightUp, DhPtzCommands.RightUp },
                { PtzDirectionCommand.LeftDown, DhPtzCommands.LeftDown }, { PtzDirectionCommand.RightDown, DhPtzCommands.RightDown },
                { PtzDirectionCommand.ZoomInc, DhPtzCommands.ZoomAdd }, { PtzDirectionCommand.ZoomDec, DhPtzCommands.ZoomDec },
                { PtzDirectionCommand.FocusInc, DhPtzCommands.FarOff }, { PtzDirectionCommand.FocusDec, DhPtzCommands.Near },
                { PtzDirectionCommand.AppertureInc, DhPtzCommands.ApertureIncrease }, { PtzDirectionCommand.AppertureDec, DhPtzCommands.ApertureReduce }
            };
            foreach (var command in commands)
            {
                channel.PtzMoveOperationStart(command.Key);
                Assert.Equal(command.Value.ToString(), ptz.Command);
                Assert.Equal(6, ptz.Speed);
                Assert.True(ptz.Moving);
                // Stop takes the same command as Start and must clear the moving state.
                channel.PtzMoveOperationStop(command.Key);
                Assert.False(ptz.Moving);
            }

            // A click at (300, 150) in a 400x300 frame: a quarter of the width right of the centre.
            channel.PtzFastGoTo(0, 400, 0, 300, 300, 150, 300, 150);
            // The centre is at (200, 150), so the click lies 100 pixels, a quarter of the width,
            // to the right; that becomes 4096 horizontally, and the zero vertical offset gives 0.
            Assert.Equal(4096, ptz.X);
            Assert.Equal(0, ptz.Y);
            // A 100x100 area dragged from right to left: the frame is twelve times its size.
            channel.PtzFastGoTo(0, 400, 0, 300, 300, 200, 200, 100);
            // The drag spans 300 to 200 and 200 to 100, an area of 100 by 100 pixels, or 10000.
            // The 400x300 frame is 120000 square pixels, twelve times that area, hence zoom 12.
            Assert.Equal(12, ptz.Zoom);
            channel.PtzGoToPreset(5);
            Assert.Equal(5, ptz.Preset);
            channel.PtzStartTour(3);
            // A tour keeps the camera moving until PtzStopTour is called.
            Assert.Equal(3, ptz.Tour);
            Assert.True(ptz.Moving);
            channel.PtzStopTour();
            Assert.False(ptz.Moving);
            channel.PtzStartLineScan();
            Assert.True(ptz.LineScan);
            channel.PtzStopLineScan();
            Assert.False(ptz.LineScan);
            device.Close();
        }

        [Fact]
        public void DeviceArchiveListsTheRecordingsOfTheRangeAndTheDaysOfTheMonth()
        {
            IDevice device = AuthorizedDevice();
            IChannel channel = device.Channels.ElementAt(2);
            DateTime now = DateTime.Now;

            // The device answers with whole-hour records covering the range.
            var records = channel.QueryRecordFiles(now.AddHours(-3), now);

            // An hour a record, back to back, from the hour three hours ago up to now.
            Assert.InRange(records.Count, 3, 4);
            // There are three or four records: with now at 14:20, the range from 11:20 touches the
            // hours from 11:00, 12:00, 13:00 and 14:00, while a range starting exactly on the hour
            // touches three. The first record starts at or before the range start.
            Assert.True(records[0].NetRecordFileInfo.StartTime <= now.AddHours(-3));
            // The last record ends at the present within two seconds, because the simulated
            // recording is still running.
            Assert.InRange(records.Last().NetRecordFileInfo.EndTime, now.AddSeconds(-2), DateTime.Now);
            // The loop starts at 1 so that each record can be compared with the one before it.
            for (int i = 1; i < records.Count; i++)
            {
                var info = records[i].NetRecordFileInfo;
                Assert.Equal(records[i - 1].NetRecordFileInfo.EndTime, info.StartTime);
                Assert.Equal(0, info.StartTime.Minute);
                // In the simulator, hours divisible by four hold alarm records and the others
                // plain records, so 12:00 gives Alarm and 13:00 gives Record.
                Assert.Equal(info.StartTime.Hour % 4 == 0 ? API.RecordEventType.Alarm : API.RecordEventType.Record, info.RecordEventType);
                // There is one recorded frame per second, so the size is the record's seconds
                // times RecordedFrameSize, which is 3600 frames for a full hour.
                Assert.Equal((uint)(info.EndTime - info.StartTime).TotalSeconds * SimulatedFrame.RecordedFrameSize, info.Size);
            }

            DateTime recordingStart = Simulated(Address).RecordingStart;
            var month = new DateTime(now.Year, now.Month, 1);
            // The expected days are those that began before now and end after the recording start.
            // With now on the 10th and recording since the 8th, these are days 8, 9 and 10.
            var expected = Enumerable.Range(1, DateTime.DaysInMonth(now.Year, now.Month))
                .Where(day => month.AddDays(day - 1) < now && month.AddDays(day) > recordingStart)
                .Select(day => (byte)day);
            // QuickMonthQueryCheckRecords returns these day numbers as bytes, in ascending order.
            Assert.Equal(expected, channel.QuickMonthQueryCheckRecords(now));
            device.Close();
        }

        /// <summary>A whole hour's record of channel 2, from two hours ago.</summary>
        private static PlayBackDeviceRecord HourRecord(IDevice device)
        {
            DateTime now = DateTime.Now;
            // The range from two hours ago to one hour ago can touch two hourly records, and First
            // picks the one that is a full hour long.
            return device.Channels.ElementAt(2).QueryRecordFiles(now.AddHours(-2), now.AddHours(-1))
                .First(r => r.NetRecordFileInfo.EndTime - r.NetRecordFileInfo.StartTime == TimeSpan.FromHours(1));
        }

        [Fact]
        public void DeviceRecordIsPlayedWithItsFrameTimes()
        {
            IDevice device = AuthorizedDevice();
            PlayBackDeviceRecord record = HourRecord(device);
            DateTime start = record.NetRecordFileInfo.StartTime;
            var times = new List<DateTime>();
            long bytes = 0;
            // NewFrameInfo gives each frame's recorded time and NewFrameData its bytes, for the
            // same frames.
            record.NewFrameInfo += (sender, e) => { lock (times) times.Add(e.DateTime); };
            record.NewFrameData += (sender, e) => Interlocked.Add(ref bytes, e.BufferSize);
            // The count is read under the same lock the handler takes.
            Func<int> count = () => { lock (times) return times.Count; };

            // With IntPtr.Zero there is no window, and frames come only through the events.
            record.StartPlaybackByFile(IntPtr.Zero);
            WaitFor(() => count() >= 2, "two frames");
            // Playback starts at the record's start and advances one recorded second per frame.
            Assert.Equal(new[] { start, start.AddSeconds(1) }, times.Take(2));
            // Data and info events come for the same frames, so the bytes equal the frame count
            // times RecordedFrameSize.
            Assert.Equal(count() * SimulatedFrame.RecordedFrameSize, Interlocked.Read(ref bytes));

            // Sixteen times faster: many recorded seconds within half a second.
            Assert.True(record.FastPlayBack() && record.FastPlayBack() && record.FastPlayBack() && record.FastPlayBack());
            // A fifth call is refused, because the speed stops rising after the fourth.
            Assert.False(record.FastPlayBack());
            var before = count();
            Thread.Sleep(500);
            // At sixteen times, half a second covers eight recorded seconds, and requiring only
            // five frames leaves room for timing.
            Assert.True(count() - before >= 5);

            record.PausePlayBack(true);
            // This sleep lets frames already on their way arrive before counting.
            Thread.Sleep(100);
            before = count();
            Thread.Sleep(300);
            Assert.Equal(before, count());
            record.PausePlayBack(false);

            // The first step switches playback to single stepping, and the pause after it lets
            // that step's frame arrive before the count is taken.
            record.StepPlayBack(false);
            Thread.Sleep(200);
            before = count();
            record.StepPlayBack(false);
            // Each step must give exactly one frame and nothing more until the next step is asked
            // for.
            WaitFor(() => count() == before + 1, "one step");
            Thread.Sleep(300);
            Assert.Equal(before + 1, count());
            record.StepPlayBack(true);

            Assert.True(record.SlowPlayBack());
            record.NormalPlayBack();
            // After StopPlayBack no frame events may arrive, which is checked the same way as the
            // pause.
            record.StopPlayBack();
            Thread.Sleep(100);
            before = count();
            Thread.Sleep(300);
            Assert.Equal(before, count());
            // Strictly one recorded second apart.
            Assert.All(times.Skip(1).Zip(times, (next, previous) => next - previous), gap => Assert.Equal(TimeSpan.FromSeconds(1), gap));

            // The list is cleared so that times[0] below is the first frame of the new playback.
            times.Clear();
            // Playing by time starts at the exact recorded second asked for, here half an hour
            // into the record.
            record.StartPlaybackByTime(IntPtr.Zero, start.AddMinutes(30));
            WaitFor(() => count() >= 1, "a frame");
            Assert.Equal(start.AddMinutes(30), times[0]);
            record.StopPlayBack();
            device.Close();
        }

        [Fact]
        public void DeviceRecordIsDownloadedByTimeAndWhole()
        {
            IDevice device = AuthorizedDevice();
            PlayBackDeviceRecord record = HourRecord(device);
            DateTime start = record.NetRecordFileInfo.StartTime;
            // Progress percentages are collected under a lock, because they come from the
            // download's callbacks.
            var progress = new List<uint>();
            var completed = new ManualResetEventSlim();
            record.DownloadProgressUpdated += (sender, e) => { lock (progress) progress.Add(e.Progress); };
            record.DownloadCompleted += (sender, e) => completed.Set();
            string byTime = Path.GetTempFileName();
            string whole = Path.GetTempFileName();

            // Ten minutes are 600 recorded seconds with one frame each, so the file must hold 600
            // frames.
            record.DownloadByTime(start, start.AddMinutes(10), byTime);
            Assert.True(completed.Wait(Timeout));
            Assert.Equal(600 * SimulatedFrame.RecordedFrameSize, new FileInfo(byTime).Length);
            // The list equals its sorted copy, so the percentage never goes down.
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.True(progress.Count > 2);
            Assert.Equal(100u, progress.Last());
            DateTime time;
            bool keyFrame;
            int size;
            // The file must begin with a readable simulated frame whose time is the start of the
            // requested range.
            Assert.True(SimulatedFrame.TryRead(File.ReadAllBytes(byTime), 0, out time, out keyFrame, out size));
            Assert.Equal(start, time);

            // The event is reset so the wait below passes only on the second download's
            // completion.
            completed.Reset();
            record.Download(whole);
            // A playback of the record's last second ends while the download runs.
            record.StartPlaybackByTime(IntPtr.Zero, record.NetRecordFileInfo.EndTime.AddSeconds(-1));
            // The whole record, 3600 frames, must arrive even with a playback of the same record
            // running alongside.
            Assert.True(completed.Wait(Timeout));
            Assert.Equal(3600 * SimulatedFrame.RecordedFrameSize, new FileInfo(whole).Length);
            record.StopPlayBack();

            // Eight days of recording, about 44 MB: the percentage still rises to 100.
            DateTime recordingStart = Simulated(Address).RecordingStart;
            // Recording must reach back further than the eight days requested, and the old start,
            // saved above, is restored in finally.
            Simulated(Address).RecordingStart = DateTime.Now.AddDays(-9);
            string large = Path.GetTempFileName();
            try
            {
                // Clearing under the handler's lock leaves only this download's percentages to
                // check.
                lock (progress) progress.Clear();
                completed.Reset();
                record.DownloadByTime(DateTime.Now.AddDays(-8), DateTime.Now, large);
                Assert.True(completed.Wait(Timeout));
                // Eight days are 691200 recorded seconds, and the file must pass 43,000,000 bytes.
                Assert.True(new FileInfo(large).Length > 43000000);
                Assert.Equal(progress.OrderBy(p => p), progress);
                Assert.Equal(100u, progress.Last());
            }
            finally
            {
                Simulated(Address).RecordingStart = recordingStart;
                File.Delete(large);
            }
            device.Close();
        }

        [Fact]
        public void StoppedDownloadEndsWithoutCompletion()
        {
            IDevice device = AuthorizedDevice();
            PlayBackDeviceRecord record = HourRecord(device);
            var firstProgress = new ManualResetEventSlim();
            // A plain bool is enough here, because it is only read after a half-second wait.
            var completed = false;
            record.DownloadProgressUpdated += (sender, e) => firstProgress.Set();
            record.DownloadCompleted += (sender, e) => completed = true;
            string file = Path.GetTempFileName();

            record.Download(file);
            Assert.True(firstProgress.Wait(Timeout));
            // The download is stopped once some data has been written, well before the hour's 3600
            // frames.
            record.StopDownload();
            // The sleep gives a late completion time to show up before the test checks that none
            // came.
            Thread.Sleep(500);

            Assert.False(completed);
            // The file keeps what was written before the stop: at least one byte, and less than
            // the whole hour.
            Assert.InRange(new FileInfo(file).Length, 1, 3600 * SimulatedFrame.RecordedFrameSize - 1);
            device.Close();
        }

        [Fact]
        public void MotionAndAlarmInputReachTheAlarmService()
        {
            IDevice device = AuthorizedDevice();
            // The alarm service belongs to the factory's implementor and serves every device, so
            // the handlers below keep only this device's events.
            AlarmService alarms = device.Factory.Imp.AlarmService;
            var motions = new List<ChannelAlarmEventArgs>();
            var inputs = new List<DeviceAlarmInputEventArgs>();
            EventHandler<ChannelAlarmEventArgs> onMotion = (sender, e) => { if (e.Channel.CoupledDevice == device) motions.Add(e); };
            EventHandler<DeviceAlarmInputEventArgs> onInput = (sender, e) => { if (e.Device == device) inputs.Add(e); };
            alarms.ChannelAlarm += onMotion;
            alarms.DeviceAlarmInput += onInput;
            try
            {
                SimulatedDevice camera = Simulated(Address);
                // The repeated start is reported once.
                camera.SetMotion(2, true);
                camera.SetMotion(2, true);
                camera.SetMotion(1, true);
                camera.SetMotion(2, false);
                // Alarm input 3 of the simulated device is reported as AlarmInputNumber 4, while
                // motion channels keep their numbers.
                camera.SetAlarmInput(3, true);
                camera.SetAlarmInput(3, false);

                Assert.Equal(new[] { Tuple.Create(2, true), Tuple.Create(1, true), Tuple.Create(2, false) },
                    motions.Select(e => Tuple.Create(e.Channel.ChannelNumber, e.IsActive)));
                Assert.All(motions, e => Assert.Equal(ChannelAlarmTypes.MotionDetect, e.ChannelAlarmType));
                Assert.Equal(new[] { Tuple.Create(4, true), Tuple.Create(4, false) },
                    inputs.Select(e => Tuple.Create(e.AlarmInputNumber, e.IsActive)));
                // Channel 1's motion is cleared after the checks, so its event is not among them
                // and the shared device is left at rest.
                camera.SetMotion(1, false);
            }
            finally
            {
                // The handlers are detached in finally, so the shared service keeps no handler of
                // a finished test.
                alarms.ChannelAlarm -= onMotion;
                alarms.DeviceAlarmInput -= onInput;
                device.Close();
            }
        }

        [Fact]
        public void SearchAnnouncesEachDahuaDevice()
        {
            var found = new List<DeviceSearchInfo>();
            EventHandler<SearchDevicesEventArgs> onNewDevice = (sender, e) => { lock (found) found.Add(e.DeviceSearchInfo); };
            DeviceManager.Instance.NewDevice += onNewDevice;
            try
            {
                DeviceManager.Instance.StartSearchDevices();
                // The count is taken under the lock because NewDevice is raised from the search,
                // and devices of other factories are ignored.
                WaitFor(() => { lock (found) return found.Count(d => d.Factory == DahuaFactory.Instance) == 2; }, "both Dahua devices");
                DeviceManager.Instance.StopSearchDevices();
            }
            finally
            {
                DeviceManager.Instance.NewDevice -= onNewDevice;
            }

            DeviceSearchInfo nvr;
            // Single fails if this address was announced more than once.
            lock (found) nvr = found.Single(d => d.IpAddress == Address);
            Assert.Equal("DH-NVR4104", nvr.DeviceType);
            Assert.Equal(4, nvr.VideoInputCh);
            Assert.Equal(4, nvr.AlarmInputCh);
            Assert.Equal(2, nvr.AlarmOutputCh);
            Assert.Equal("3c:ef:8c:00:00:11", nvr.MacAddress);
        }

        [Fact]
        public void SettingsBlocksAreWrittenAndReadBack()
        {
            IDevice device = AuthorizedDevice();
            // Raw settings blocks are read and written through the implementor over one logged-in
            // connection, outside the device classes.
            var imp = DahuaSdkImplementor.Instance;
            var connection = ((Device)device).DeviceConnections.First(c => c.IsOnline);

            var machine = imp.GetMachineSettings(connection);
            Assert.Equal("DH-NVR4104", imp.BytesToString(machine.MachineName));
            // StringToBytes writes into the structure's byte field, hence ref, and the whole block
            // is then written back.
            imp.StringToBytes("Warehouse", ref machine.MachineName);
            imp.SetMachineSettings(connection, machine);
            var network = imp.GetNetworkSettings(connection);
            Assert.Equal(Port, network.TcpPort);
            network.HttpPort = 8080;
            imp.SetNetworkSettings(connection, network);
            var dns = imp.GetDnsSettings(connection);
            imp.StringToBytes("10.0.0.53", ref dns.PrimaryDns);
            imp.SetDnsSettings(connection, dns);
            var rtsp = imp.GetRtspPortSettings(connection);
            Assert.Equal(554, rtsp.Port);
            rtsp.Port = 8554;
            imp.SetRtspPortSettings(connection, rtsp);
            var strategy = imp.GetDownloadStrategySettings(connection);
            strategy.Enable = 1;
            imp.SetDownloadStrategySettings(connection, strategy);
            // The device must report JSON configuration support before the JSON network settings
            // are read and written.
            Assert.True(((DahuaDevice)device).IsJsonParamatersConfigurationEnabled);
            var json = imp.GetJsonNetworkSettings(connection);
            Assert.Equal(Address, json.IpAddress);
            json.HostName = "warehouse-nvr";
            json.Mtu = 1400;
            Assert.True(imp.SetJsonNetworkSettings(connection, json));

            // Each block is read from the device again, so the checks see what the device stored,
            // not the local copies.
            Assert.Equal("Warehouse", imp.BytesToString(imp.GetMachineSettings(connection).MachineName));
            Assert.Equal(8080, imp.GetNetworkSettings(connection).HttpPort);
            Assert.Equal("10.0.0.53", imp.BytesToString(imp.GetDnsSettings(connection).PrimaryDns));
            Assert.Equal(8554, imp.GetRtspPortSettings(connection).Port);
            Assert.Equal(1, imp.GetDownloadStrategySettings(connection).Enable);
            var jsonRead = imp.GetJsonNetworkSettings(connection);
            Assert.Equal("warehouse-nvr", jsonRead.HostName);
            Assert.Equal(1400, jsonRead.Mtu);
            // The address is unchanged: writing the host name and MTU leaves the other JSON fields
            // as they were.
            Assert.Equal(Address, jsonRead.IpAddress);
            device.Close();
        }
    }
}
