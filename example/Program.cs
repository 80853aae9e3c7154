/*
 * Runs the library end to end against simulated devices and prints what it sees. It looks up three
 * addresses through DeviceManager and authorizes each one, blocking until it answers. Only devices
 * that come online are used after that. Each step then works on those devices in turn: alarm
 * handlers, a short frame count per device, a PTZ move, an archive download, raised alarms, a
 * device search, and finally Close. Device callbacks arrive on other threads, so the main thread
 * waits between steps with Thread.Sleep or a ManualResetEvent. Simulated maps an IDevice back to
 * its simulated device by address and port, so the PTZ and alarm steps can read or change that
 * device's state directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Entities.DeviceOriented;
using SdkWrapper.Simulation;

namespace Entities.Example
{
    /// <summary>
    /// Uses the library the way the client program does, against the simulated devices of the
    /// SdkWrapper stand-in: adds, authorizes and drives one device of each vendor, then ends.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Bounds the waits in Authorize and ListAndDownload. When it runs out, the device counts
        /// as not answering or the download as not completed.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        private static void Main()
        {
            var devices = new List<IDevice>();
            // Only the second entry passes an account. The others rely on whatever the
            // two-argument DeviceSearchInfo constructor supplies.
            var addresses = new[]
            {
                new DeviceSearchInfo("127.0.0.11", 37777),
                new DeviceSearchInfo("127.0.0.21", 8000, "admin", "12345"),
                new DeviceSearchInfo("127.0.0.31", 30001)
            };
            foreach (DeviceSearchInfo address in addresses)
            {
                IDevice device = DeviceManager.Instance.GetDevice(address);
                // A device that fails or times out is dropped here, so no later step touches it.
                if (Authorize(device))
                {
                    devices.Add(device);
                }
            }

            // Several devices can share one AlarmService. Distinct subscribes each service once,
            // so a single alarm is not printed once per device.
            foreach (AlarmService alarmService in devices.Select(d => d.Factory.Imp.AlarmService).Distinct())
            {
                alarmService.ChannelAlarm += (sender, e) => Console.WriteLine("  alarm: {0} {1}, channel {2} of {3}", e.DateTime.ToLongTimeString(), e.Source, e.Channel.Name, e.Channel.CoupledDevice.IP);
                alarmService.DeviceAlarmInput += (sender, e) => Console.WriteLine("  alarm: {0} {1}, {2}", e.DateTime.ToLongTimeString(), e.Source, e.Device.IP);
            }

            foreach (IDevice device in devices)
            {
                // First throws InvalidOperationException if a device reports no channels, or if
                // its first channel has no streams.
                TakeFrames(device.Channels.First().Streams.First());
            }

            // Gives null when no authorized device has a PTZ-enabled channel, and the PTZ step is
            // then skipped.
            IChannel ptzChannel = devices.SelectMany(d => d.Channels).FirstOrDefault(c => c.PtzEnabled);
            if (ptzChannel != null)
            {
                // The state is fetched before the move, and the same object is printed after the
                // start and again after the stop.
                PtzState state = Simulated(ptzChannel.CoupledDevice).Ptz(ptzChannel.ChannelNumber);
                ptzChannel.PtzMoveOperationStart(PtzDirectionCommand.Right);
                Console.WriteLine("PTZ on {0} of {1}: the camera got {2} at speed {3}, moving: {4}", ptzChannel.Name, ptzChannel.CoupledDevice.IP, state.Command, state.Speed, state.Moving);
                // Keeps the move running for half a second, so the stop follows an actual
                // movement.
                Thread.Sleep(500);
                ptzChannel.PtzMoveOperationStop(PtzDirectionCommand.Right);
                Console.WriteLine("  after the stop, moving: {0}", state.Moving);
            }

            // Picks the first device of the two vendors named, for the archive query.
            IDevice recorder = devices.FirstOrDefault(d => d.Vendor == API.Vendor.Dahua || d.Vendor == API.Vendor.HikVision);
            if (recorder != null)
            {
                ListAndDownload(recorder.Channels.First());
            }

            Console.WriteLine("Motion and an alarm input at each camera:");
            foreach (IDevice device in devices)
            {
                SimulatedDevice camera = Simulated(device);
                // Channel 0 and input 0 are switched on and, 200 ms later, off again. The handlers
                // subscribed above should therefore report both a start and an end for each
                // device.
                camera.SetMotion(0, true);
                camera.SetAlarmInput(0, true);
                Thread.Sleep(200);
                camera.SetMotion(0, false);
                camera.SetAlarmInput(0, false);
            }
            // Some devices report the end of an alarm only after a quiet interval.
            Thread.Sleep(4000);

            Console.WriteLine("Search:");
            // The handler is attached before StartSearchDevices so that no early announcement is
            // missed. The search then runs for three seconds.
            DeviceManager.Instance.NewDevice += (sender, e) => Console.WriteLine("  found {0}:{1} {2} serial {3}, {4} video inputs",
                e.DeviceSearchInfo.IpAddress, e.DeviceSearchInfo.Port, e.DeviceSearchInfo.DeviceType, e.DeviceSearchInfo.SerialNo, e.DeviceSearchInfo.VideoInputCh);
            DeviceManager.Instance.StartSearchDevices();
            Thread.Sleep(3000);
            DeviceManager.Instance.StopSearchDevices();

            foreach (IDevice device in devices)
            {
                device.Close();
                // Status is read after Close, so it shows the state the device is left in.
                Console.WriteLine("{0} closed: {1}", device.IP, device.Status);
            }
        }

        /// <summary>
        /// First throws if no simulated device has the same address and port as the IDevice.
        /// </summary>
        private static SimulatedDevice Simulated(IDevice device)
        {
            return SimulatedDevices.All.First(d => d.Address == device.IP && d.Port == device.Port);
        }

        /// <summary>
        /// Turns the asynchronous StartAuthorize into a blocking call. The handler stores the event
        /// args and sets the event, and the caller waits up to Timeout. The handler is removed
        /// whether or not it fired.
        /// </summary>
        private static bool Authorize(IDevice device)
        {
            AuthorizationCompletedEventArgs result = null;
            var done = new ManualResetEvent(false);
            EventHandler<AuthorizationCompletedEventArgs> onCompleted = (sender, e) =>
            {
                result = e;
                done.Set();
            };
            device.AuthorizationCompleted += onCompleted;
            device.StartAuthorize(true);
            bool completed = done.WaitOne(Timeout);
            device.AuthorizationCompleted -= onCompleted;
            // When completed is false, result is still null. The short-circuit keeps
            // result.IsOnline from being read in that case, and the message falls back to "no
            // answer".
            if (!completed || !result.IsOnline)
            {
                Console.WriteLine("{0}:{1} not authorized: {2}", device.IP, device.Port, completed ? result.Message : "no answer");
                return false;
            }
            Console.WriteLine("{0} {1} at {2}:{3}: {4}, serial {5}, {6} channels, {7} alarm inputs, {8} alarm outputs, status {9}",
                device.Vendor, device.ModelName, device.IP, device.Port, device.DeviceType, SdkImplementor.DefaultBytesToString(device.Serial),
                device.ChannelNum, device.AlarmInPortNum, device.AlarmOutPortNum, device.Status);
            Console.WriteLine("  channels: {0}", string.Join(", ", device.GetChannelNames()));
            return true;
        }

        /// <summary>
        /// Counts the frames and bytes that arrive in two seconds. NewFrameData fires on another
        /// thread, so both counters use Interlocked. Interlocked.Read keeps the 64-bit byte total
        /// from being read half-written.
        /// </summary>
        private static void TakeFrames(IStream stream)
        {
            int frames = 0;
            long bytes = 0;
            EventHandler<FrameDataEventArgs> onFrame = (sender, e) =>
            {
                Interlocked.Increment(ref frames);
                Interlocked.Add(ref bytes, e.BufferSize);
            };
            stream.NewFrameData += onFrame;
            Thread.Sleep(2000);
            Console.WriteLine("{0}, {1} of {2}: {3}x{4} {5}, {6} frames ({7} bytes) in 2 s, status {8}",
                stream.CoupledChannel.CoupledDevice.IP, stream.StreamType.GetTitleString(), stream.CoupledChannel.Name,
                stream.ImageSize.Width, stream.ImageSize.Height, stream.EncodeMode, frames, Interlocked.Read(ref bytes), stream.Status);
            // The handler is removed only after the print, so frames that arrive in between are
            // counted but never shown.
            stream.NewFrameData -= onFrame;
        }

        /// <summary>
        /// Lists the records of the last 24 hours (now minus one day up to now) and prints at most
        /// three of them. It then downloads the first record to a temp file and waits up to Timeout
        /// for DownloadCompleted.
        /// </summary>
        private static void ListAndDownload(IChannel channel)
        {
            DateTime now = DateTime.Now;
            List<PlayBackDeviceRecord> records = channel.QueryRecordFiles(now.AddDays(-1), now);
            Console.WriteLine("Archive of {0} on {1}, last day: {2} records", channel.Name, channel.CoupledDevice.IP, records.Count);
            foreach (PlayBackDeviceRecord r in records.Take(3))
            {
                Console.WriteLine("  {0} - {1}, {2} bytes, {3}", r.NetRecordFileInfo.StartTime, r.NetRecordFileInfo.EndTime, r.NetRecordFileInfo.Size, r.NetRecordFileInfo.RecordEventType);
            }
            PlayBackDeviceRecord record = records.FirstOrDefault();
            // With no records there is nothing to download, so the method ends after the listing.
            if (record == null)
            {
                return;
            }
            string file = Path.Combine(Path.GetTempPath(), "entities-example-record.dav");
            var completed = new ManualResetEvent(false);
            uint progress = 0;
            // Both handlers are attached before Download, so events raised right away are not
            // lost. progress keeps only the last value reported.
            record.DownloadProgressUpdated += (sender, e) => progress = e.Progress;
            record.DownloadCompleted += (sender, e) => completed.Set();
            record.Download(file);
            bool done = completed.WaitOne(Timeout);
            // StopDownload is called whether or not the wait succeeded, so an unfinished transfer
            // is ended before the file size is read.
            record.StopDownload();
            Console.WriteLine("  downloaded the first record to {0}: {1}, {2} bytes (last progress {3} %)",
                Path.GetFileName(file), done ? "completed" : "not completed", new FileInfo(file).Length, progress);
        }
    }
}
