/*
 * Test double for IChannel that holds one FakeStream as its only stream. Every other property is
 * an auto-property, so it reads as its default (zero, false, null or Guid.Empty) unless a test
 * sets it. IsInitialized is fixed at true. Members that would reach a device throw
 * NotImplementedException: the archive queries, every PTZ command and RecordedStream. UpdateName
 * does nothing, so tests must keep away from the throwing members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Entities.Annotations;

namespace Entities.DeviceOriented.Fakes
{
    /// <summary>
    /// This object is intended for test needs, only.
    /// </summary>
    public class FakeChannel : IChannel
    {
        /// <summary>
        /// Created once per instance, so Streams returns the same FakeStream on every read.
        /// </summary>
        private readonly IStream[] _streams = { new FakeStream() };

        #region Implementation of IChannel

        public Guid ChannelGuid { get; private set; }
        public int ChannelNumber { get; private set; }
        /// <summary>
        /// Name starts as null until a test assigns it.
        /// </summary>
        public string Name { get; set; }
        public IEnumerable<IStream> Streams { get { return _streams; } }
        public bool WatermarkEnabled { get; set; }
        public string WatermarkText { get; set; }
        public bool WatermarkAbility { get; private set; }
        public string Message { get; private set; }
        /// <summary>
        /// Fixed at true, so code that waits for channel initialization goes straight on with this
        /// fake.
        /// </summary>
        public bool IsInitialized { get { return true; } }
        /// <summary>
        /// Has no setter reachable from outside, so it stays at the default value of
        /// ChannelStatuses.
        /// </summary>
        public ChannelStatuses Status { get; private set; }
        public IDevice CoupledDevice { get; private set; }
        public long Id { get; private set; }
        public bool PtzEnabled { get; private set; }
        public byte PtzSpeed { get; set; }
        public bool PtzMouseControlEnbled { get; private set; }
        public byte MinPtzSpeed { get; private set; }
        public byte MaxPtzSpeed { get; private set; }
        public int MinPesetIndex { get; private set; }
        public int MaxPresetIndex { get; private set; }
        public int MinTourIndex { get; private set; }
        public int MaxTourIndex { get; private set; }
        /// <summary>
        /// Starts as null, not as an empty list.
        /// </summary>
        public List<Rtsp> Rtsps { get; set; }
        public bool IsQuickMonthQueryCheckRecordsSupported { get; private set; }
        public StreamTypes RecordStreamType { get; set; }
        /// <summary>
        /// Throws even on a plain read, so a debugger or a binding that touches it raises
        /// NotImplementedException.
        /// </summary>
        public IStream RecordedStream { get { throw new NotImplementedException(); } }

        /// <summary>
        /// Nothing in this class raises these events.
        /// </summary>
        public event EventHandler<ChannelStatusChangedEventArgs> ChannelStatusChanged;
        public event EventHandler OnChannelInitialized;

        public List<PlayBackDeviceRecord> QueryRecordFiles(DateTime timeStart, DateTime timeEnd)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Empty, unlike the other operations, so code that refreshes channel names can run against
        /// the fake.
        /// </summary>
        public void UpdateName()
        {
        }

        public void PtzMoveOperationStart(PtzDirectionCommand ptzDirectionCommand)
        {
            throw new NotImplementedException();
        }

        public void PtzMoveOperationStop(PtzDirectionCommand ptzDirectionCommand)
        {
            throw new NotImplementedException();
        }

        public void PtzFastGoTo(int leftFrameBorderX, int rightFrameBorderX, int topFrameBorderY, int bottomFrameBorderY, int wpfPointX1, int wpfPointY1, int wpfPointX2, int wpfPointY2)
        {
            throw new NotImplementedException();
        }

        public void PtzGoToPreset(int presetNumber)
        {
            throw new NotImplementedException();
        }

        public void PtzStartTour(int tourNumber)
        {
            throw new NotImplementedException();
        }

        public void PtzStopTour()
        {
            throw new NotImplementedException();
        }

        public void PtzStartLineScan()
        {
            throw new NotImplementedException();
        }

        public void PtzStopLineScan()
        {
            throw new NotImplementedException();
        }

        public IEnumerable<byte> QuickMonthQueryCheckRecords(DateTime dateTime)
        {
            throw new NotImplementedException();
        }

        public bool QueryCheckRecords(DateTime dateTime)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<byte> SlowMonthQueryCheckRecords(DateTime dateTime)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region Implementation of INotifyPropertyChanged

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copies the delegate to a local first, so a handler removed on another thread between
            // the check and the call cannot cause a NullReferenceException.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
