/*
 * Drives the HikVision path end to end through DeviceManager, HikDevice, its channels, streams and
 * playback records, and the HikSdkImplementor and HikAlarmService singletons. Each result is
 * checked against the state that the simulated camera exposes through Camera. Most tests start
 * from AuthorizedDevice, which adds the device by address, runs StartAuthorize and waits until the
 * three enabled channels and two online connections exist. Asynchronous results (authorization,
 * frames, playback, downloads, alarms, search) are awaited by polling with WaitFor under a 20
 * second limit, and handlers that run on other threads write into lists under a lock. Each device
 * a test creates goes into _devices so that Dispose closes it when the test ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using API;
using Entities.DeviceOriented;
using Entities.DeviceOriented.Dahua;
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
        /// <summary>
        /// Upper bound for each WaitFor poll; a condition still false after this long fails the
        /// test and names what was being waited for.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Devices created by the current test. xUnit builds a new instance for each test and calls
        /// Dispose after it, so this list never spans tests.
        /// </summary>
        private readonly List<IDevice> _devices = new List<IDevice>();

        /// <summary>
        /// The simulated HikVision device at Address. Its PTZ, motion, alarm inputs, online flag
        /// and recording start are read or set directly to check what the SDK calls did; Single
        /// throws unless exactly one such device exists.
        /// </summary>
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
            // The condition is tested before the deadline, so a condition that is already true
            // returns at once. It is run again on every 50 ms poll, so any work inside it repeats,
            // which the download-after-failure test relies on to retry.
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
            // The search info has no factory, so DeviceManager chooses the vendor by port and
            // makes a test login with admin and the given password; a wrong password surfaces as
            // an exception thrown from this call.
            IDevice device = DeviceManager.Instance.GetDevice(new DeviceSearchInfo(address, Port, "admin", password));
            _devices.Add(device);
            return device;
        }

        private static AuthorizationCompletedEventArgs StartAuthorize(IDevice device)
        {
            AuthorizationCompletedEventArgs result = null;
            // Only the first AuthorizationCompleted is kept, because result ?? e keeps an earlier
            // value. The handler is attached before StartAuthorize so that a completion raised at
            // once is not missed.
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
            // Waits for exactly three channels (two analog and the one enabled IP channel) and at
            // least two online connections. Both are awaited here because they can still be
            // missing when AuthorizationCompleted is raised.
            WaitFor(() => device.Channels.Count() == 3 && device.DeviceConnections.Count(c => c.IsOnline) >= 2, "the channels and two online connections");
            return device;
        }

        private static IChannel ChannelOf(IDevice device, int number)
        {
            // Single throws if the number is absent or repeated, so a test fails at once on a
            // wrong channel map.
            return device.Channels.Single(c => c.ChannelNumber == number);
        }

        private static string Text(FrameDataEventArgs e)
        {
            var bytes = new byte[4];
            // Copies the first four bytes of the unmanaged frame buffer and reads them as ASCII.
            // The live-video test puts DataType in front, so a header frame reads as 1 followed by
            // these four characters.
            Marshal.Copy(e.Buffer, bytes, 0, 4);
            return Encoding.ASCII.GetString(bytes);
        }

        // Job 1

        [Fact]
        public void AddsAHikDeviceByAddressWithAndWithoutAFactory()
        {
            IDevice tested = AddDevice();
            Assert.IsType<HikDevice>(tested);
            // The test login leaves its connection online, with the device's facts.
            var testConnection = (HikDeviceConnection)tested.DeviceConnections.Single();
            Assert.True(testConnection.IsOnline);
            // SerialNumber is a fixed-size byte array, so the decoded text can carry trailing
            // bytes; only the prefix is compared.
            Assert.StartsWith("DS-7604NI-E10420140101CCWR000001", Encoding.ASCII.GetString(testConnection.DeviceInfo.SerialNumber));

            // With HikFactory given, the device is built from the search facts (model name, four
            // video inputs) and has no connection until it is authorized.
            IDevice fromFactory = DeviceManager.Instance.GetDevice(new DeviceSearchInfo(HikFactory.Instance, Address, Port, "DS-7604NI-E1", null, 4, 0, 0, 0, 0, null));
            _devices.Add(fromFactory);
            Assert.IsType<HikDevice>(fromFactory);
            Assert.Empty(fromFactory.DeviceConnections);
        }

        [Fact]
        public void AWrongPasswordGivesTheAuthenticationException()
        {
            var exception = Assert.Throws<EntitiesDeviceAuthenticationException>(() => AddDevice(password: "wrong"));
            // The cast also checks that the authentication exception wraps the SDK wrapper's
            // exception, which carries the SDK error number.
            Assert.Equal(1, ((SdkWrapper.GarvolixVssSdkWrapperException)exception.InnerException).ErrorNumber);
        }

        // Job 2

        [Fact]
        public void AuthorizeReadsTheDeviceFactsChannelsAndStreamsThenLogsOut()
        {
            IDevice device = AuthorizedDevice();

            // Status can become Connected later than the channels appear, so it has its own wait.
            WaitFor(() => device.Status == DeviceStatuses.Connected, "the Connected status");
            Assert.Equal(4, device.AlarmInPortNum);
            Assert.Equal(1, device.AlarmOutPortNum);
            Assert.StartsWith("DS-7604NI-E10420140101CCWR000001", Encoding.ASCII.GetString(device.Serial));
            Assert.Equal("DS-7604NI-E1", device.ModelName);
            // ExtraStreamNum holds flags here: the main stream together with the first extra
            // stream.
            Assert.Equal(StreamTypes.MainStream | StreamTypes.ExtraStream1, device.ExtraStreamNum);
            // One online connection for each stream type.
            Assert.Equal(2, device.DeviceConnections.Count(c => c.IsOnline));
            // Two analog channels (1, 2) and the enabled one of the two IP channels (33).
            Assert.Equal(new[] { 1, 2, 33 }, device.Channels.Select(c => c.ChannelNumber).OrderBy(n => n));
            // ChannelNum counts only enabled channels, so the switched-off IP channel is left out.
            Assert.Equal(3, device.ChannelNum);
            Assert.All(device.Channels, c => Assert.Equal(new[] { StreamTypes.MainStream, StreamTypes.ExtraStream1 }, c.Streams.Select(s => s.StreamType).OrderBy(t => t).ToArray()));

            // Before Close at least one connection is Connected; afterwards every connection must
            // be Disconnected, with LoginId reset to -1.
            Assert.Contains(device.DeviceConnections, c => c.Status == DeviceStatuses.Connected);
            device.Close();
            Assert.All(device.DeviceConnections, c => Assert.Equal(DeviceStatuses.Disconnected, c.Status));
            Assert.All(device.DeviceConnections, c => Assert.Equal(-1, ((HikDeviceConnection)c).LoginId));
        }

        [Fact]
        public void StartLoginLogsInFromTheLoginInfoAsLoginDoes()
        {
            HikSdkImplementor imp = HikSdkImplementor.Instance;
            var deviceInfo = new SdkWrapper.Hik.DeviceInfoV30();
            var loginInfo = new SdkWrapper.Hik.UserLoginInfo { DeviceAddress = Address, Port = Port, UserName = "admin", Password = Password };
            // StartLogin takes a filled UserLoginInfo and fills the DeviceInfoV30 passed in,
            // returning the login id that Logout releases.
            int loginId = imp.StartLogin(loginInfo, deviceInfo);
            Assert.StartsWith("DS-7604NI-E10420140101CCWR000001", Encoding.ASCII.GetString(deviceInfo.SerialNumber));
            imp.Logout(loginId);

            loginInfo.Password = "wrong";
            SdkWrapper.Hik.DeviceInfoV30 ignored;
            // A wrong password must fail the same way through Login and StartLogin: the same
            // exception type and the same ErrorNumber. ThrowsAny also accepts derived exception
            // types.
            var fromLogin = Assert.ThrowsAny<SdkWrapper.GarvolixVssSdkWrapperException>(() => imp.Login(Address, Port, "admin", "wrong", out ignored));
            var fromStartLogin = Assert.ThrowsAny<SdkWrapper.GarvolixVssSdkWrapperException>(() => imp.StartLogin(loginInfo, deviceInfo));
            Assert.Equal(fromLogin.GetType(), fromStartLogin.GetType());
            Assert.Equal(fromLogin.ErrorNumber, fromStartLogin.ErrorNumber);
        }

        [Fact]
        public void ALockedAccountIsToldOnAuthorization()
        {
            // Built through HikFactory with no credentials, so no login happens here; the password
            // is then set on Device so that StartAuthorize has one to use.
            IDevice device = DeviceManager.Instance.GetDevice(new DeviceSearchInfo(HikFactory.Instance, LockedAddress, Port, null, null, 0, 0, 0, 0, 0, null));
            _devices.Add(device);
            ((Device)device).Password = Password;

            AuthorizationCompletedEventArgs result = StartAuthorize(device);

            // The failure comes through the event, not an exception. The locked flag is set and
            // the wrong-password flag is clear, so the two failures can be told apart.
            Assert.False(result.IsOnline);
            Assert.Equal(46, result.ErrorCode);
            Assert.True(result.DeviceAccountLocked);
            Assert.False(result.IncorrectLoginPassword);
        }

        // Job 3: ReconnectTests

        // Job 4

        [Fact]
        public void ChannelNamesAreReadFromTheDevice()
        {
            IDevice device = AuthorizedDevice();

            // GetChannelNames gives one name per enabled channel, three here, compared in order.
            Assert.Equal(new[] { "Office", "Corridor", "Yard" }, device.GetChannelNames());
        }

        // Job 5

        [Fact]
        public void LiveVideoOfTheMainStreamAndTheSubStreamGivesFramesUntilUnsubscribed()
        {
            IChannel channel = ChannelOf(AuthorizedDevice(), 1);
            // The same checks run on each stream of channel 1, its main stream and its sub stream.
            foreach (IStream stream in channel.Streams)
            {
                var frames = new List<string>();
                EventHandler<FrameDataEventArgs> first = (sender, e) => { lock (frames) frames.Add(e.DataType + Text(e)); };
                // Attaching the first handler is what starts the video; Status must reach Active
                // and more than five frames must arrive.
                stream.NewFrameData += first;
                WaitFor(() => stream.Status == StreamStatuses.Active && frames.Count > 5, "frames of " + stream.StreamType);
                lock (frames)
                {
                    // The first frame a handler receives is a header with DataType 1, and every
                    // later one is stream data with DataType 2.
                    Assert.Equal("1SIMH", frames[0]);
                    Assert.All(frames.Skip(1), frame => Assert.Equal("2SIMF", frame));
                }

                var late = new List<string>();
                EventHandler<FrameDataEventArgs> second = (sender, e) => { lock (late) late.Add(e.DataType + Text(e)); };
                stream.NewFrameData += second;
                // A handler added while video is running gets the header before += returns, so
                // late[0] is read without waiting; the stream must keep the header to replay it.
                Assert.Equal("1SIMH", late[0]);

                stream.NewFrameData -= first;
                stream.NewFrameData -= second;
                // Removing the last handler stops the video, and Status reads Inactive straight
                // after the removal.
                Assert.Equal(StreamStatuses.Inactive, stream.Status);
                // A frame already on its way when the video stopped may still arrive.
                Thread.Sleep(100);
                int count = frames.Count;
                Thread.Sleep(300);
                // After a 100 ms grace for frames still in flight, the count must not change for
                // the next 300 ms.
                Assert.Equal(count, frames.Count);
            }
        }

        // Job 6

        [Fact]
        public void StreamSettingsAreReadFromTheDevice()
        {
            IDevice device = AuthorizedDevice();
            IStream analogMain = ChannelOf(device, 1).Streams.Single(s => s.StreamType == StreamTypes.MainStream);
            IStream analogSub = ChannelOf(device, 1).Streams.Single(s => s.StreamType == StreamTypes.ExtraStream1);
            // Channel 33 is the IP channel; together with the analog channel it shows that
            // settings are read for each channel and stream rather than shared.
            IStream ipMain = ChannelOf(device, 33).Streams.Single(s => s.StreamType == StreamTypes.MainStream);

            Assert.Equal(new ImageSize(704, 576), analogMain.ImageSize);
            Assert.Equal(EncodeModes.H264, analogMain.EncodeMode);
            Assert.Equal(25, analogMain.FrameRate);
            Assert.Equal(new ImageSize(352, 288), analogSub.ImageSize);
            Assert.Equal(10, analogSub.FrameRate);
            // The analog main stream is 704x576 H.264 at 25 fps, the analog sub stream 352x288 at
            // 10 fps, and the IP main stream 1920x1080.
            Assert.Equal(new ImageSize(1920, 1080), ipMain.ImageSize);
        }

        // Job 7

        [Fact]
        public void PtzCommandsMoveTheCamera()
        {
            IChannel channel = ChannelOf(AuthorizedDevice(), 1);
            // PTZ state of the camera's unit 0, which records the last command, speed, position,
            // preset, tour and line scan.
            PtzState ptz = Camera.Ptz(0);
            // The channel's PtzSpeed must reach the camera unchanged, as speed 5, with every
            // command and with line scan.
            channel.PtzSpeed = 5;
            // Each command: what the camera is told, and how far it has moved that way (focus and iris move nothing).
            var moves = new Dictionary<PtzDirectionCommand, Tuple<string, Func<int>>>
            {
                { PtzDirectionCommand.Left, Tuple.Create<string, Func<int>>("PanLeft", () => -ptz.X) },
                { PtzDirectionCommand.Right, Tuple.Create<string, Func<int>>("PanRight", () => ptz.X) },
                { PtzDirectionCommand.Up, Tuple.Create<string, Func<int>>("TiltUp", () => ptz.Y) },
                { PtzDirectionCommand.Down, Tuple.Create<string, Func<int>>("TiltDown", () => -ptz.Y) },
                { PtzDirectionCommand.LeftUp, Tuple.Create<string, Func<int>>("UpLeft", () => ptz.Y - ptz.X) },
                { PtzDirectionCommand.RightUp, Tuple.Create<string, Func<int>>("UpRight", () => ptz.X + ptz.Y) },
                { PtzDirectionCommand.LeftDown, Tuple.Create<string, Func<int>>("DownLeft", () => -ptz.X - ptz.Y) },
                { PtzDirectionCommand.RightDown, Tuple.Create<string, Func<int>>("DownRight", () => ptz.X - ptz.Y) },
                { PtzDirectionCommand.ZoomInc, Tuple.Create<string, Func<int>>("ZoomTele", () => ptz.Zoom) },
                { PtzDirectionCommand.ZoomDec, Tuple.Create<string, Func<int>>("ZoomWide", () => -ptz.Zoom) },
                { PtzDirectionCommand.FocusInc, Tuple.Create<string, Func<int>>("FocusFar", null) },
                { PtzDirectionCommand.FocusDec, Tuple.Create<string, Func<int>>("FocusNear", null) },
                { PtzDirectionCommand.AppertureInc, Tuple.Create<string, Func<int>>("IrisOpen", null) },
                { PtzDirectionCommand.AppertureDec, Tuple.Create<string, Func<int>>("IrisClose", null) }
            };
            foreach (KeyValuePair<PtzDirectionCommand, Tuple<string, Func<int>>> move in moves)
            {
                // Each function projects the position so that moving in the command's direction
                // raises it (Left uses -X, LeftUp uses Y - X); null means the command moves
                // nothing, so only its name is checked.
                int before = move.Value.Item2 == null ? 0 : move.Value.Item2();
                // Start must set Moving and the command name before it returns, and Stop must
                // clear Moving in the same way.
                channel.PtzMoveOperationStart(move.Key);
                Assert.True(ptz.Moving);
                Assert.Equal(move.Value.Item1, ptz.Command);
                Assert.Equal(5, ptz.Speed);
                Thread.Sleep(200);
                channel.PtzMoveOperationStop(move.Key);
                Assert.False(ptz.Moving);
                if (move.Value.Item2 != null)
                {
                    // Speed 5 moves 50 units a second: about 10 in 200 ms.
                    Assert.InRange(move.Value.Item2() - before, 8, 20);
                }
            }

            // Preset, tour and line scan show up on the camera at once. StopTour sets the tour
            // back to 0.
            channel.PtzGoToPreset(7);
            Assert.Equal(7, ptz.Preset);
            channel.PtzStartTour(3);
            Assert.Equal(3, ptz.Tour);
            channel.PtzStopTour();
            Assert.Equal(0, ptz.Tour);
            channel.PtzStartLineScan();
            Assert.True(ptz.LineScan);
            Assert.Equal(5, ptz.Speed);
            channel.PtzStopLineScan();
            Assert.False(ptz.LineScan);
        }

        // Job 8

        [Fact]
        public void TheArchiveListsTheRecordingsOfTheRange()
        {
            IChannel channel = ChannelOf(AuthorizedDevice(), 2);
            DateTime to = DateTime.Now;
            // Asks for the last three hours. Records are listed in time order, with each one
            // starting where the one before ended.
            DateTime from = to.AddHours(-3);

            List<PlayBackDeviceRecord> records = channel.QueryRecordFiles(from, to);

            // Three or four files cover the range, depending on where the file boundaries fall.
            Assert.InRange(records.Count, 3, 4);
            // The first file may start before from, so files that only overlap the range are
            // listed as well.
            Assert.True(records[0].NetRecordFileInfo.StartTime <= from && records[0].NetRecordFileInfo.EndTime > from);
            // The last file ends within 2 s of to, so the file still being recorded is listed up
            // to the present.
            Assert.True(to - records.Last().NetRecordFileInfo.EndTime < TimeSpan.FromSeconds(2));
            for (int i = 0; i < records.Count; i++)
            {
                INetRecordFileInfo info = records[i].NetRecordFileInfo;
                // Size lies between duration × RecordedFrameSize and one frame more; for example,
                // a 600 s file is 600 to 601 frame sizes.
                Assert.InRange(info.Size, (info.EndTime - info.StartTime).TotalSeconds * SimulatedFrame.RecordedFrameSize, (info.EndTime - info.StartTime).TotalSeconds * SimulatedFrame.RecordedFrameSize + SimulatedFrame.RecordedFrameSize);
                // Files whose start hour is divisible by 4 are alarm recordings, and all others
                // are timer recordings.
                Assert.Equal(info.StartTime.Hour % 4 == 0 ? RecordEventType.Alarm : RecordEventType.Timer, info.RecordEventType);
                // The raw SDK struct keeps the file name: ch02_ followed by the start time to the
                // second.
                Assert.Equal(string.Format("ch02_{0:yyyyMMddHHmmss}", info.StartTime), ((HikNetRecordFileInfo)info).Struct.sFileName);
                if (i > 0)
                {
                    Assert.Equal(records[i - 1].NetRecordFileInfo.EndTime, info.StartTime);
                }
            }

            // QueryCheckRecords is true at the present time and false a day before recording
            // began.
            Assert.True(channel.QueryCheckRecords(to));
            Assert.False(channel.QueryCheckRecords(Camera.RecordingStart.AddDays(-1)));
            DateTime month = to.AddDays(-1);
            var days = Enumerable.Range(1, DateTime.DaysInMonth(month.Year, month.Month)).Where(day =>
                new DateTime(month.Year, month.Month, day) >= Camera.RecordingStart.Date && new DateTime(month.Year, month.Month, day) <= to.Date);
            // The month of yesterday must list exactly the days from the recording start up to
            // today, as bytes, sorted because no order is promised. For example, recording started
            // on the 10th and today is the 15th gives days 10 to 15.
            Assert.Equal(days.Select(d => (byte)d), channel.SlowMonthQueryCheckRecords(month).OrderBy(d => d));
        }
        // Job 9

        [Fact]
        public void PlaybackOfADeviceRecordByFileAndByTime()
        {
            IChannel channel = ChannelOf(AuthorizedDevice(), 1);
            // The first file overlapping the hour from three to two hours ago.
            PlayBackDeviceRecord record = channel.QueryRecordFiles(DateTime.Now.AddHours(-3), DateTime.Now.AddHours(-2))[0];
            DateTime start = record.NetRecordFileInfo.StartTime;
            var data = new List<uint>();
            DateTime played = DateTime.MinValue;
            record.NewFrameData += (sender, e) => { lock (data) data.Add(e.DataType); };
            // NewFrameInfo carries each frame's playback time; played keeps the latest.
            record.NewFrameInfo += (sender, e) => played = e.DateTime;

            // Plays the file from its start.
            record.StartPlaybackByFile(IntPtr.Zero);
            WaitFor(() => played > start.AddSeconds(1), "the playback time to advance");
            lock (data)
            {
                // Playback gives a header with DataType 1 first and later frames with 0, unlike
                // the 2 seen for live stream data.
                Assert.Equal(1u, data[0]);
                Assert.Contains(0u, data);
            }

            // Pausing stops the playback clock: after 700 ms for frames in flight, played must not
            // move for 1.2 s.
            record.PausePlayBack(true);
            Thread.Sleep(700);
            DateTime paused = played;
            Thread.Sleep(1200);
            Assert.Equal(paused, played);

            record.PausePlayBack(false);
            // Each FastPlayBack call returns true. Over 2 s of wall time the clock then advances 5
            // to 10 s, which fits two doublings to 4×.
            Assert.True(record.FastPlayBack());
            Assert.True(record.FastPlayBack());
            DateTime fastFrom = played;
            Thread.Sleep(2000);
            Assert.InRange((played - fastFrom).TotalSeconds, 5, 10);

            // Three SlowPlayBack calls from 4× bring the speed below normal. After 600 ms for the
            // change to apply, 2 s of wall time may add at most 2 s of playback.
            Assert.True(record.SlowPlayBack());
            Assert.True(record.SlowPlayBack());
            Assert.True(record.SlowPlayBack());
            Thread.Sleep(600);
            DateTime slowFrom = played;
            Thread.Sleep(2000);
            Assert.InRange((played - slowFrom).TotalSeconds, 0, 2);

            record.StopPlayBack();
            // Once playback is stopped, FastPlayBack returns false and no more frames arrive
            // within 500 ms.
            Assert.False(record.FastPlayBack());
            int count = data.Count;
            Thread.Sleep(500);
            Assert.Equal(count, data.Count);

            record.StartPlaybackByTime(IntPtr.Zero, start.AddMinutes(10));
            // Playback by time must report times starting at the requested point, 10 minutes into
            // the file.
            WaitFor(() => played >= start.AddMinutes(10) && played < start.AddMinutes(11), "the playback from the time");
            record.StopPlayBack();

            // Playing the file again reports times from the file's start, not the time asked before.
            record.StartPlaybackByFile(IntPtr.Zero);
            WaitFor(() => played < start.AddMinutes(1), "the playback from the file's start again");
            record.StopPlayBack();
        }

        // Job 10

        [Fact]
        public void DownloadsOfADeviceRecordByTimeAndByFileNameWriteTheFile()
        {
            // Downloads are checked on channel 33, the IP channel.
            IChannel channel = ChannelOf(AuthorizedDevice(), 33);
            PlayBackDeviceRecord record = channel.QueryRecordFiles(DateTime.Now.AddHours(-3), DateTime.Now.AddHours(-2))[0];
            DateTime start = record.NetRecordFileInfo.StartTime;
            string byTime = Path.GetTempFileName();
            string byName = Path.GetTempFileName();
            var progress = new List<uint>();
            int completed = 0;
            record.DownloadProgressUpdated += (sender, e) => progress.Add(e.Progress);
            record.DownloadCompleted += (sender, e) => completed++;

            record.DownloadByTime(start.AddMinutes(1), start.AddMinutes(2), byTime);
            WaitFor(() => completed == 1, "the download by time");
            // One minute by time is exactly 60 frames, so the length is 60 × RecordedFrameSize.
            Assert.Equal(60 * SimulatedFrame.RecordedFrameSize, new FileInfo(byTime).Length);
            DateTime time;
            bool keyFrame;
            int size;
            // The first frame in the file carries the requested start, one minute into the record.
            Assert.True(SimulatedFrame.TryRead(File.ReadAllBytes(byTime), 0, out time, out keyFrame, out size));
            Assert.Equal(start.AddMinutes(1), time);

            record.Download(byName);
            WaitFor(() => completed == 2, "the download by file name");
            // A whole-file download matches the record's Size, give or take one frame.
            Assert.InRange(new FileInfo(byName).Length, record.NetRecordFileInfo.Size, record.NetRecordFileInfo.Size + SimulatedFrame.RecordedFrameSize);
            Assert.NotEmpty(progress);
            // Progress values stay within 0 to 99; completion is reported by DownloadCompleted.
            Assert.All(progress, p => Assert.InRange(p, 0u, 99u));
            File.Delete(byTime);
            File.Delete(byName);
        }

        [Fact]
        public void AStoppedDownloadEndsWithoutCompleting()
        {
            IDevice device = AuthorizedDevice();
            IChannel channel = ChannelOf(device, 1);
            PlayBackDeviceRecord record = channel.QueryRecordFiles(DateTime.Now.AddHours(-3), DateTime.Now.AddHours(-2))[0];
            string file = Path.GetTempFileName();
            int progressed = 0, completed = 0;
            record.DownloadProgressUpdated += (sender, e) => progressed++;
            record.DownloadCompleted += (sender, e) => completed++;

            record.Download(file);
            WaitFor(() => progressed > 0, "progress");
            // The download is stopped after its first progress report.
            record.StopDownload();
            long length = new FileInfo(file).Length;
            Thread.Sleep(2500);

            Assert.Equal(0, completed);
            Assert.Equal(length, new FileInfo(file).Length);
            // A stopped download raises no DownloadCompleted, the file stops growing for 2.5 s,
            // and it holds part of the record, from 1 byte to Size - 1.
            Assert.InRange(length, 1, record.NetRecordFileInfo.Size - 1);

            // A download that the lost link ends (a network error) lets the next one start.
            record.Download(file);
            WaitFor(() => new FileInfo(file).Length > 0, "the download");
            // Taking the camera offline makes the device NotAvailable, which ends the running
            // download; once the camera is back, the device returns to Connected.
            Camera.SetOnline(false);
            WaitFor(() => device.Status == DeviceStatuses.NotAvailable, "the lost link");
            Camera.SetOnline(true);
            WaitFor(() => device.Status == DeviceStatuses.Connected, "the return");
            string next = Path.GetTempFileName();
            // The download is retried on each poll until one writes bytes. A count of 1 then shows
            // that neither the stopped download nor the failed one raised DownloadCompleted.
            WaitFor(() => { record.Download(next); return new FileInfo(next).Length > 0; }, "a download after the failed one");
            WaitFor(() => completed == 1, "the download after the failed one");
            File.Delete(file);
            File.Delete(next);
        }

        // Job 11

        [Fact]
        public void MotionAndAnAlarmInputAtTheDeviceStartAndEndAlarms()
        {
            IDevice device = AuthorizedDevice();
            var channelAlarms = new List<ChannelAlarmEventArgs>();
            var inputAlarms = new List<DeviceAlarmInputEventArgs>();
            EventHandler<ChannelAlarmEventArgs> onChannelAlarm = (sender, e) => { lock (channelAlarms) channelAlarms.Add(e); };
            EventHandler<DeviceAlarmInputEventArgs> onInput = (sender, e) => { lock (inputAlarms) inputAlarms.Add(e); };
            // HikAlarmService is a singleton shared by every device, so the finally block removes
            // the handlers and resets the camera's inputs even when an assertion fails.
            HikAlarmService.Instance.ChannelAlarm += onChannelAlarm;
            HikAlarmService.Instance.DeviceAlarmInput += onInput;
            try
            {
                // Camera indexes count from zero: motion index 2 is the third channel, the IP
                // channel numbered 33, and alarm input 1 is reported as AlarmInputNumber 2.
                Camera.SetMotion(2, true);
                Camera.SetAlarmInput(1, true);
                WaitFor(() => channelAlarms.Count == 1 && inputAlarms.Count == 1, "the alarms to start");
                // The alarms are held for 3.5 s; the wait for exactly two events after the end
                // shows that a lasting alarm gives a single start event.
                Thread.Sleep(3500);
                Camera.SetMotion(2, false);
                Camera.SetAlarmInput(1, false);
                WaitFor(() => channelAlarms.Count == 2 && inputAlarms.Count == 2, "the alarms to end");

                Assert.Equal(new[] { true, false }, channelAlarms.Select(a => a.IsActive));
                // Same: the event must carry the device's own channel object, not an equal copy.
                Assert.All(channelAlarms, a => Assert.Same(ChannelOf(device, 33), a.Channel));
                Assert.All(channelAlarms, a => Assert.Equal(ChannelAlarmTypes.MotionDetect, a.ChannelAlarmType));
                Assert.Equal(new[] { true, false }, inputAlarms.Select(a => a.IsActive));
                Assert.All(inputAlarms, a => Assert.Equal(2, a.AlarmInputNumber));
                Assert.All(inputAlarms, a => Assert.Same(device, a.Device));
            }
            finally
            {
                Camera.SetMotion(2, false);
                Camera.SetAlarmInput(1, false);
                HikAlarmService.Instance.ChannelAlarm -= onChannelAlarm;
                HikAlarmService.Instance.DeviceAlarmInput -= onInput;
            }
        }

        // Job 12

        [Fact]
        public void SearchAnnouncesEachHikDeviceUntilStopped()
        {
            var found = new List<DeviceSearchInfo>();
            EventHandler<SearchDevicesEventArgs> onNewDevice = (sender, e) => { lock (found) found.Add(e.DeviceSearchInfo); };
            DeviceManager.Instance.NewDevice += onNewDevice;
            try
            {
                DeviceManager.Instance.StartSearchDevices();
                // Waits until exactly two announced devices are on port 8000.
                WaitFor(() => { lock (found) return found.Count(d => d.Port == Port) == 2; }, "both Hik devices");
                DeviceSearchInfo office;
                lock (found) office = found.Single(d => d.IpAddress == Address);
                // The search carries the model name, MAC and video input count of the device at
                // Address.
                Assert.Equal("DS-7604NI-E1", office.DeviceType);
                Assert.Equal("44:19:b6:00:00:21", office.MacAddress);
                Assert.Equal(4, office.VideoInputCh);

                DeviceManager.Instance.StopSearchDevices();
                int count;
                lock (found) count = found.Count;
                // After the search stops, the camera going off and back on line must not be
                // announced; the count must be unchanged after 500 ms.
                Camera.SetOnline(false);
                Camera.SetOnline(true);
                Thread.Sleep(500);
                lock (found) Assert.Equal(count, found.Count);
            }
            finally
            {
                // Stops again in finally so that a failed assertion cannot leave the search
                // running; a second stop after the first must not throw.
                DeviceManager.Instance.StopSearchDevices();
                DeviceManager.Instance.NewDevice -= onNewDevice;
            }
        }

        // Job 13

        [Fact]
        public void SettingsWrittenToTheDeviceAreReadBack()
        {
            IDevice device = AuthorizedDevice();
            // Settings are written through the first online connection and read back through the
            // last one, so they must be kept by the device rather than by the connection.
            DeviceConnection connection = device.DeviceConnections.First(c => c.IsOnline);
            HikSdkImplementor imp = HikSdkImplementor.Instance;

            var deviceSettings = imp.GetDeviceSettings(connection);
            Assert.Equal("DS-7604NI-E1", imp.BytesToString(deviceSettings.byDevTypeName));
            // The name is encoded with the implementor's CurrentEncoding and padded with NULs to
            // 32 characters, so non-ASCII text must come back unchanged through BytesToString.
            deviceSettings.sDVRName = imp.CurrentEncoding.GetBytes("Склад 2".PadRight(32, '\0'));
            deviceSettings.dwDVRID = 12;
            imp.SetDeviceSettings(connection, deviceSettings);

            var network = imp.GetNetworkSettings(connection);
            Assert.Equal(Address, network.sIpV4);
            network.wHttpPortNo = 8080;
            imp.SetNetworkSettings(connection, network);

            var rtsp = imp.GetRtspSettings(connection);
            rtsp.wPort = 1554;
            imp.SetRtspSettings(connection, rtsp);

            DeviceConnection other = device.DeviceConnections.Last(c => c.IsOnline);
            // NotSame checks that the read-back really uses a second connection.
            Assert.NotSame(connection, other);
            Assert.Equal("Склад 2", imp.BytesToString(imp.GetDeviceSettings(other).sDVRName));
            Assert.Equal(12u, imp.GetDeviceSettings(other).dwDVRID);
            Assert.Equal(8080, imp.GetNetworkSettings(other).wHttpPortNo);
            Assert.Equal(Address, imp.GetNetworkSettings(other).sIpV4);
            Assert.Equal(1554, imp.GetRtspSettings(other).wPort);
        }
    }
}
