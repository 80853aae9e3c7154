/*
 * Models one numbered channel of a video device: it tracks the channel's status, owns its streams,
 * resolves its display name and forwards PTZ commands and record queries to an SDK implementor
 * that a subclass supplies. Status follows a state pattern: one state object per ChannelStatuses
 * value lives in a dictionary, and device and stream status events are handed to the current state
 * under one lock, and that state asks the channel to switch. A new channel starts in Fault, and
 * only the device reporting Connected lets the Fault state work out the real status from the
 * streams. The constructor subscribes to device status, and Init must then be called to create the
 * streams and mark the channel initialized. Name and Message changes are announced through the UI
 * dispatcher, while status and initialization changes are announced on the calling thread.
 */
using GalaSoft.MvvmLight.Threading;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
#region
using Entities.Annotations;
#endregion

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Base for an SDK-specific channel. Subclasses supply naming, coordinate conversion,
    /// watermark, record-check queries and PTZ index ranges, while this class keeps status,
    /// streams, name and PTZ command forwarding. Status changes are published both through
    /// ChannelStatusChanged and through PropertyChanged("Status").
    /// </summary>
    public abstract class Channel : IChannel, INotifyPropertyChanged
    {
        #region Static
        /// <summary>
        /// Every channel starts in this status. The initial state is set without a transition, so
        /// nothing is raised for it.
        /// </summary>
        private const ChannelStatuses DefaultChannelStatus = ChannelStatuses.Fault;
        /// <summary>
        /// Shared by all channels. In this class only PtzFastGoTo writes to it.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
 
        #endregion

      #region AbstractMembers
        protected abstract string GetName();
        protected abstract void SetName(string newName);

        /// <summary>
        /// Every device command issued here goes through this implementor: record file queries, PTZ
        /// moves, fast go-to, presets, tours and line scans. Each call passes the first entry of
        /// the device's DeviceConnections together with ChannelNumber.
        /// </summary>
        protected abstract SdkImplementor Imp { get; }

        public abstract bool WatermarkEnabled { get; set; }
        public abstract string WatermarkText { get; set; }
        public abstract bool WatermarkAbility { get; }
        
        public abstract bool IsQuickMonthQueryCheckRecordsSupported { get; }
        public abstract IEnumerable<byte> QuickMonthQueryCheckRecords(DateTime dateTime);
        public abstract bool QueryCheckRecords(DateTime dateTime);
        public abstract IEnumerable<byte> SlowMonthQueryCheckRecords(DateTime dateTime);
    
        public abstract byte MinPtzSpeed { get;}
        public abstract byte MaxPtzSpeed { get;}

        public abstract int MinPesetIndex { get;}
        public abstract int MaxPresetIndex { get; }

        /// <summary>
        /// PtzStopTour sends MinTourIndex as the tour number when no tour number is remembered from
        /// PtzStartTour.
        /// </summary>
        public abstract int MinTourIndex { get; }
        public abstract int MaxTourIndex { get; }
        #endregion
      /// <summary>
      /// Turns frame borders and two points given in WPF coordinates into the center and zoom that
      /// the implementor's fast go-to takes. PtzFastGoTo is its only caller here, and it logs
      /// instead of rethrowing anything this raises.
      /// </summary>
      protected abstract void GetSdkCoordinates(int leftFrameBorderX, int rightFrameBorederX, int topFrameBorderY,
                                                int bottomFrameBorderY, int wpfPointX1, int wpfPointY1, int wpfPointX2,
                                                int wpfPointY2, out int xCenter, out int yCenter, out int zoom);



      /// <summary>
      /// RecordedStream uses this to pick the recording stream. The constructor sets it from its
      /// recordStreamType argument.
      /// </summary>
      public StreamTypes RecordStreamType { get; set; }

      #region IChannel implementation
        
        public Guid ChannelGuid { get { return _guid; }}

        long _id;
        /// <summary>
        /// The setter is internal, and this class never assigns Id itself.
        /// </summary>
        public long Id { get { return _id; } internal set { _id = value; } }

        
        #region string name_im
        /// <summary>
        /// Backing delegate for OnChannelInitialized. It is changed only through the lock-free
        /// loops below and read once by RaiseOnChannelInitialized.
        /// </summary>
        EventHandler _onChannelInitialized;
        public event EventHandler OnChannelInitialized
        {
            // Lock-free subscribe. It reads the current delegate, builds the combined one, and
            // publishes it with CompareExchange only if the field still holds what was read. If
            // another thread changed it meanwhile, the loop retries with the fresh value, so no
            // concurrent add is lost.
            add
            {
                EventHandler initHandler;
                EventHandler initHandler2;
                do
                {
                    initHandler = _onChannelInitialized;
                    initHandler2 = (EventHandler)Delegate.Combine(initHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref _onChannelInitialized, initHandler2, initHandler) !=
                         initHandler);
            }
            // Same loop for unsubscribe. Removing a handler that was never added leaves the
            // delegate unchanged, so the loop ends after one pass. Removing the last handler
            // leaves null.
            remove
            {
                EventHandler initHandler;
                EventHandler initHandler2;
                do
                {
                    initHandler = _onChannelInitialized;
                    initHandler2 = (EventHandler)Delegate.Remove(initHandler, value);
                } while (System.Threading.Interlocked.CompareExchange(ref _onChannelInitialized, initHandler2, initHandler) !=
                         initHandler);
            }
        }

        /// <summary>
        /// Volatile, so a thread reading IsInitialized sees the write made by Init without taking a
        /// lock.
        /// </summary>
        private volatile bool _isInitialized;
        public bool IsInitialized
        {
            get
            {
                return _isInitialized;
            }
            // OnChannelInitialized fires on every write of true, even if the value was already
            // true. PropertyChanged fires on every write. Both are raised synchronously on the
            // writer's thread, the event first, unlike Name and Message, which go through the UI
            // dispatcher.
            private set
            {
                _isInitialized = value;
                if (_isInitialized == true) RaiseOnChannelInitialized();
                ChannelOnPropertyChanged("IsInitialized");
            }
        }

        readonly Device _device;
        public IDevice CoupledDevice { get { return _device; } }

        readonly int _channelNumber;
        public int ChannelNumber { get { return _channelNumber; } }

        
        /// <summary>
        /// The database name is set by the constructor and the Name setter. The device name is set
        /// by UpdateName and InitializeChannelNameFromDevice. Setting Name to null lets the device
        /// name show through again.
        /// </summary>
        string _nameStoredInDatabase;
        string _nameStoredInDevice;
        public string Name
        {
            get
            {
                // The name comes from the database name first, then the device name, then the
                // generated name. For ChannelNumber 3 the generated name is "Channel3", also after
                // a failed UpdateName.
                return _nameStoredInDatabase ?? _nameStoredInDevice ??
                       string.Format("Channel{0}", ChannelNumber);
            }
            // Only the database-side name is written, and the device name is kept.
            // DispatcherHelper raises PropertyChanged at once on the UI thread, but from another
            // thread it is posted, so handlers may run after this setter returns.
            set
            {
                _nameStoredInDatabase = value;
                DispatcherHelper.CheckBeginInvokeOnUI(() => ChannelOnPropertyChanged("Name"));
            }
        }
        #endregion

        #region ChannelStatus status_im
        
        /// <summary>
        /// Raised from ChangeChannelState while _changeStateSyncObj is held, so handlers run inside
        /// that lock on the thread whose device or stream event caused the change.
        /// </summary>
        public event EventHandler<ChannelStatusChangedEventArgs> ChannelStatusChanged;

        protected virtual void OnChannelStatusChanged(ChannelStatusChangedEventArgs eventArgs)
        {
            // The handler is copied to a local, so an unsubscribe between the check and the call
            // does not matter.
            EventHandler<ChannelStatusChangedEventArgs> handler = ChannelStatusChanged;
            if (handler != null) handler(this, eventArgs);
        }

        /// <summary>
        /// Filled only by Init, with at most one stream per stream type. Streams returns this
        /// collection itself, not a copy.
        /// </summary>
        readonly ObservableCollection<Stream> _streams = new ObservableCollection<Stream>();
        public virtual IEnumerable<IStream> Streams { get { return _streams; } }

        /// <summary>
        /// Read from the current state object, so it changes at the moment ChangeChannelState swaps
        /// _channelState.
        /// </summary>
        public ChannelStatuses Status
        {
            get { return _channelState.ChannelStatus; }
        }

        
        ChannelStatuses _status = DefaultChannelStatus;
        /// <summary>
        /// Holds one state object per status, created once in InitChannelStates. ChangeChannelState
        /// only switches between these instances and ignores a status that has no entry.
        /// </summary>
        readonly Dictionary<ChannelStatuses, ChannelState> _channelStatesDict = new Dictionary<ChannelStatuses, ChannelState>();

        
        
        string _message;
        public string Message
        {
            get { return _message; }
            // PropertyChanged("Message") goes through the UI dispatcher, like Name.
            protected set
            {
                _message = value;
                DispatcherHelper.CheckBeginInvokeOnUI(() => ChannelOnPropertyChanged("Message"));
            }
        }

        /// <summary>
        /// Starts at 4, inside the 1 to 8 range that the PtzSpeed setter enforces.
        /// </summary>
        byte _ptzSpeed = 4;

        internal readonly object FreeConnectionSelectorLocker = new object();


        /// <summary>
        /// Guards _channelState. Every transition, and every delivery of device and stream events
        /// to the current state, takes this lock, so the current state handles one event at a time.
        /// </summary>
        readonly object _changeStateSyncObj=new object();

        /// <summary>
        /// Backs RecordStreamtype and starts as MainStream. The constructor's recordStreamType
        /// argument goes to RecordStreamType, not here.
        /// </summary>
        StreamTypes _recordStreamtype = StreamTypes.MainStream;
        public StreamTypes RecordStreamtype
        {
            get { return _recordStreamtype; }
            set { _recordStreamtype = value; }
        } 

        protected Channel(Device device, int channelNumber, Guid guid, string nameStoredInDatabase, StreamTypes recordStreamType)
        {
            RecordStreamType = recordStreamType;
            _device = device;
            _channelNumber = channelNumber;
            // An empty guid is replaced by a new random one, so ChannelGuid is never Guid.Empty.
            _guid = guid == Guid.Empty ? Guid.NewGuid() : guid;
            _nameStoredInDatabase = nameStoredInDatabase;

            // From here on, device status changes reach this channel. Streams exist only after
            // Init.
            device.DeviceStatusChanged += CoupledDeviceOnDeviceStatusChanged;
            InitChannelStates();
        }

        /// <summary>
        /// Each of the five states gets a back reference to this channel. The starting state is
        /// assigned directly rather than through ChangeChannelState, so no ChannelStatusChanged,
        /// PropertyChanged or Activate happens for the initial Fault.
        /// </summary>
        private void InitChannelStates()
        {
            _channelStatesDict.Add(ChannelStatuses.Fault, new FaultChannelState(this));
            _channelStatesDict.Add(ChannelStatuses.Inactive, new InactiveChannelState(this));
            _channelStatesDict.Add(ChannelStatuses.Active, new ActiveChannelState(this));
            _channelStatesDict.Add(ChannelStatuses.AttemptingToGetVideo, new AttemptingToGetVideoChannelState(this));
            _channelStatesDict.Add(ChannelStatuses.Removed, new RemovedChannelState(this));

            _channelState = _channelStatesDict[DefaultChannelStatus];
        }

        /// <summary>
        /// Called from the state objects through ChangeState, and from GoToRemovedState and
        /// UpdateName. It returns without effect when the requested status is already current or
        /// has no registered state.
        /// </summary>
        protected void ChangeChannelState(ChannelStatuses channelStatus, string message = null)
        {
    
            lock (_changeStateSyncObj)
            {
                if (channelStatus == _channelState.ChannelStatus || (_channelStatesDict.ContainsKey(channelStatus)==false)) return;
            
                // The order matters here. The state is swapped first, so ChannelStatusChanged
                // handlers and the "Status" PropertyChanged already read the new Status. Activate
                // runs last. The lock is reentrant, so a state that calls ChangeState while this
                // thread holds it does not block, and it is released even when a handler throws.
                var oldStatus = _channelState.ChannelStatus;
                _channelState = _channelStatesDict[channelStatus];
                OnChannelStatusChanged(new ChannelStatusChangedEventArgs(_channelState.ChannelStatus, oldStatus));

                ChannelOnPropertyChanged("Status");

                _channelState.Activate();
            }
        }

        /// <summary>
        /// Removed ignores stream changes and keeps the base class's empty device handler, so no
        /// device or stream event moves the channel out of it. Only a failing UpdateName can still
        /// change it, to Fault.
        /// </summary>
        public void GoToRemovedState()
        {
            ChangeChannelState(ChannelStatuses.Removed);
        }
        
        /// <summary>
        /// Runs on whatever thread raises the device event. The lock orders it with stream events
        /// and transitions, and the current state decides what the device status means.
        /// </summary>
        private void CoupledDeviceOnDeviceStatusChanged(object sender, DeviceStatusChangedEventArgs deviceStatusChangedEventArgs)
        {

            lock (_changeStateSyncObj)
            {
                _channelState.CoupledDeviceOnStateChanged(deviceStatusChangedEventArgs.DeviceStatus);
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// The current state object. Once the constructor finishes it is always one of the
        /// instances in _channelStatesDict.
        /// </summary>
        ChannelState _channelState;

        #region State
        
        /// <summary>
        /// A state receives device and stream events from the channel while the channel's lock is
        /// held. It asks for transitions through ChangeState, which takes the same lock again on
        /// the same thread.
        /// </summary>
        abstract class ChannelState
        {
            private readonly Channel _parentChannel;

            protected ChannelState(Channel parentChannel)
            {
                _parentChannel = parentChannel;
            }

            protected Channel ParentChannel { get { return _parentChannel; } }

            /// <summary>
            /// True while this state object is the channel's current one.
            /// </summary>
            protected bool IsActive { get { return _parentChannel.Status == ChannelStatus; } }

            protected void ChangeState(ChannelStatuses channelStatus, string message = null)
            {
                ParentChannel.ChangeChannelState(channelStatus, message);
            }

            internal abstract ChannelStatuses ChannelStatus { get; }

            /// <summary>
            /// Called by ChangeChannelState after the swap and after the notifications. Every state
            /// defined here has an empty OnStateActivated.
            /// </summary>
            internal void Activate()
            {
                OnStateActivated();
            }

            protected abstract void OnStateActivated();

            /// <summary>
            /// By default a state ignores device status. Removed relies on this.
            /// </summary>
            internal virtual void CoupledDeviceOnStateChanged(DeviceStatuses deviceStatus)
            {
            }

            /// <summary>
            /// Shared handling for Active, AttemptingToGetVideo and Inactive. Any stream that loses
            /// or is still seeking video sends the channel to AttemptingToGetVideo. A stream
            /// becoming Active moves the channel to Active only if every stream is Active or
            /// Inactive, so {Active, Inactive} gives Active, while {Active, VideoTimeoutFault}
            /// leaves the status as it is.
            /// </summary>
            public virtual void ChildStreamStatusChanged(object sender, StreamStatusChangedEventArgs streamStatusChangedEventArgs)
            {
                // A stream status not listed in this switch leaves the channel status as it is.
                switch (streamStatusChangedEventArgs.StreamStatus)
                {
                    case StreamStatuses.VideoTimeoutFault:
                    case StreamStatuses.AttemptingToGetVideo:
                    case StreamStatuses.DisconnectedAlreadySubscribed:
                    case StreamStatuses.DisconnectedNonSubscribed:
                        ChangeState(ChannelStatuses.AttemptingToGetVideo);
                        break;
                    case StreamStatuses.Active:
                        if (ParentChannel.Streams.All(stream => stream.Status == StreamStatuses.Active || stream.Status == StreamStatuses.Inactive)) ChangeState(ChannelStatuses.Active);
                        break;
                    case StreamStatuses.Inactive:
                        // {Inactive, Inactive} gives Inactive. {Inactive, Active} gives Active,
                        // because one stream is Active and all others are Active or Inactive.
                        // {Inactive, AttemptingToGetVideo} passes neither test, so the status
                        // stays.
                        if (ParentChannel.Streams.All(stream => stream.Status == StreamStatuses.Inactive)) ChangeState(ChannelStatuses.Inactive);
                        if (ParentChannel.Streams.Any(stream => stream.Status == StreamStatuses.Active)) if (ParentChannel.Streams.All(stream => stream.Status == StreamStatuses.Active || stream.Status == StreamStatuses.Inactive)) ChangeState(ChannelStatuses.Active);
                        
                        break;
                }
            }

        }

        class ActiveChannelState : ChannelState
        {
            public ActiveChannelState(Channel parentChannel)
                : base(parentChannel)
            {
            }

            internal override ChannelStatuses ChannelStatus
            {
                get { return ChannelStatuses.Active; }
            }

            protected override void OnStateActivated()
            {
            }
            /// <summary>
            /// Device Connecting or NotAvailable drops the channel to Fault. IsRemoved and
            /// Connected leave it Active.
            /// </summary>
            internal override void CoupledDeviceOnStateChanged(DeviceStatuses deviceStatus)
            {
                switch (deviceStatus)
                {
                    case DeviceStatuses.IsRemoved:
                        break;
                    case DeviceStatuses.Connected:
                        break;
                    case DeviceStatuses.Connecting:
                    case DeviceStatuses.NotAvailable:
                        ChangeState(ChannelStatuses.Fault);
                        break;
                    default:
                        return;
                }
            }
        }

        class AttemptingToGetVideoChannelState : ChannelState
        {
            public AttemptingToGetVideoChannelState(Channel parentChannel)
                : base(parentChannel)
            {
            }

            internal override ChannelStatuses ChannelStatus
            {
                get { return ChannelStatuses.AttemptingToGetVideo; }
            }

            protected override void OnStateActivated()
            {
            }
            /// <summary>
            /// Same device handling as Active: Connecting or NotAvailable goes to Fault, and
            /// IsRemoved and Connected are ignored.
            /// </summary>
            internal override void CoupledDeviceOnStateChanged(DeviceStatuses deviceStatus)
            {
                switch (deviceStatus)
                {
                    case DeviceStatuses.IsRemoved:
                        break;
                    case DeviceStatuses.Connected:
                        break;
                    case DeviceStatuses.Connecting:
                    case DeviceStatuses.NotAvailable:
                        ChangeState(ChannelStatuses.Fault);
                        break;
                    default:
                        return;
                }
            }
        }

        class FaultChannelState : ChannelState
        {
            public FaultChannelState(Channel parentChannel)
                : base(parentChannel)
            {
            }

            internal override ChannelStatuses ChannelStatus
            {
                get { return ChannelStatuses.Fault; }
            }

            protected override void OnStateActivated()
            {
            }

            /// <summary>
            /// The streams follow the device's Connected after the channel does, so a stream's
            /// move works the status out again while the device is Connected.
            /// </summary>
            public override void ChildStreamStatusChanged(object sender, StreamStatusChangedEventArgs streamStatusChangedEventArgs)
            {
                CoupledDeviceOnStateChanged(ParentChannel.CoupledDevice.Status);
            }

            /// <summary>
            /// Fault is left only when the device reports Connected. The new status is then worked
            /// out from the streams. For {Active, VideoTimeoutFault} it becomes
            /// AttemptingToGetVideo. For {Active, Inactive} it becomes Active. For {Inactive,
            /// Inactive} or with no streams it becomes Inactive. With only Disconnected streams it
            /// stays Fault until they move.
            /// </summary>
            internal override void CoupledDeviceOnStateChanged(DeviceStatuses deviceStatus)
            {
                if (deviceStatus != DeviceStatuses.Connected) return;
                var newChannelStatus = ChannelStatuses.Fault;
                if (ParentChannel.Streams.Any(stream => stream.Status == StreamStatuses.AttemptingToGetVideo || stream.Status==StreamStatuses.VideoTimeoutFault))newChannelStatus = ChannelStatuses.AttemptingToGetVideo;
                if (ParentChannel.Streams.All(stream => stream.Status == StreamStatuses.Active || stream.Status == StreamStatuses.Inactive))
                {
                    newChannelStatus = ParentChannel.Streams.Any(stream => stream.Status == StreamStatuses.Active) ? ChannelStatuses.Active : ChannelStatuses.Inactive;
                }
                // If no test matched, newChannelStatus is still Fault, and ChangeChannelState
                // returns without raising anything.
                ChangeState(newChannelStatus);
                
            }
        }

        class InactiveChannelState : ChannelState
        {
            public InactiveChannelState(Channel parentChannel)
                : base(parentChannel)
            {
            }

            internal override ChannelStatuses ChannelStatus
            {
                get { return ChannelStatuses.Inactive; }
            }

            protected override void OnStateActivated()
            {
            }

            /// <summary>
            /// Same device handling as Active: Connecting or NotAvailable goes to Fault, and
            /// IsRemoved and Connected are ignored.
            /// </summary>
            internal override void CoupledDeviceOnStateChanged(DeviceStatuses deviceStatus)
            {

                switch (deviceStatus)
                {
                    case DeviceStatuses.IsRemoved:
                        break;
                    case DeviceStatuses.Connected:
                        break;
                    case DeviceStatuses.Connecting:
                    case DeviceStatuses.NotAvailable:
                        ChangeState(ChannelStatuses.Fault);
                        break;
                    default:
                        return;
                }

            }
        }

        class RemovedChannelState : ChannelState
        {
            public RemovedChannelState(Channel parentChannel)
                : base(parentChannel)
            {
            }

            internal override ChannelStatuses ChannelStatus
            {
                get { return ChannelStatuses.Removed; }
            }

            protected override void OnStateActivated()
            {
            }
            
            /// <summary>
            /// Stream changes are dropped, so streams can no longer move a removed channel.
            /// </summary>
            public override void ChildStreamStatusChanged(object sender, StreamStatusChangedEventArgs streamStatusChangedEventArgs)
            {
            }
         
        } 
        #endregion

        /// <summary>
        /// Creates one stream for each StreamTypes flag set in the device's ExtraStreamNum,
        /// skipping JpgSnapshot and any type already present, so a second call adds only missing
        /// types. For example, with two flags set, two streams are made on the first call and none
        /// on the next. IsInitialized is set last, so OnChannelInitialized handlers see the full
        /// stream list, and each call raises that event again.
        /// </summary>
        internal void Init()
        {
            foreach (StreamTypes streamType in
                Enum.GetValues(typeof(StreamTypes)).Cast<StreamTypes>().Where(
                    streamType =>
                    streamType != StreamTypes.JpgSnapshot && CoupledDevice.ExtraStreamNum.HasFlag(streamType)))
            {
                if (Streams != null && Streams.Any(stream => stream.StreamType == streamType)) continue;
                var stream = CoupledDevice.Factory.CreateStream(this, streamType);
                // The stream is subscribed before it joins the collection. Its status changes are
                // routed to the current state under the channel's lock.
                stream.StreamStatusChanged += StreamOnStreamStatusChanged;
                _streams.Add(stream);
            }

            IsInitialized = true;
        }

        private void StreamOnStreamStatusChanged(object sender, StreamStatusChangedEventArgs streamStatusChangedEventArgs)
        {
            lock (_changeStateSyncObj)
            {
                _channelState.ChildStreamStatusChanged(sender, streamStatusChangedEventArgs);
            }
        }


        #region INotifyPropertyChanged
        public List<Rtsp> Rtsps { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the event synchronously on the caller's thread. Name and Message reach it through
        /// the UI dispatcher, while Status and IsInitialized call it directly, Status from inside
        /// the state lock.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void ChannelOnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        /// <summary>
        /// Asks the device for the name through the subclass's GetName. On success the device name
        /// appears in Name only while no database name is set, since Name prefers the database
        /// name.
        /// </summary>
        public void UpdateName()
        {
            try
            {
                _updateNameInProgress = true;
                _nameStoredInDevice = GetName();
                DispatcherHelper.CheckBeginInvokeOnUI(() => ChannelOnPropertyChanged("Name"));
            }
            catch (Exception)
            {
                // On failure the device name is dropped, the channel goes to Fault, and Message
                // shows the error text. The exception does not reach the caller.
                _nameStoredInDevice = null;
                ChangeChannelState(ChannelStatuses.Fault, "Не удалось запросить имя канала");
                Message = "Не удалось запросить имя канала";
            }
            finally
            {
                _updateNameInProgress = false;
            }
        }

        /// <summary>
        /// Uses the first device connection, and First throws InvalidOperationException if
        /// DeviceConnections is empty. Exceptions from the implementor reach the caller. Each
        /// returned entry is wrapped by the device factory with this channel as owner, in the
        /// implementor's order.
        /// </summary>
        public List<PlayBackDeviceRecord> QueryRecordFiles(DateTime timeStart, DateTime timeEnd)
        {
            var netRecordFileInfos = Imp.QueryRecordFiles(CoupledDevice.DeviceConnections.First(), ChannelNumber, timeStart, timeEnd);
            var playBackDeviceRecords = new List<PlayBackDeviceRecord>();
            foreach (var netRecordFileInfo in netRecordFileInfos)
            {
                playBackDeviceRecords.Add(CoupledDevice.Factory.CreatePlayBackDeviceRecord(netRecordFileInfo, this));
            }
            return playBackDeviceRecords;
        }

        /// <summary>
        /// Null when no stream has RecordStreamType, for example before Init or when ExtraStreamNum
        /// lacks that flag.
        /// </summary>
        public IStream RecordedStream { get { return Streams.FirstOrDefault(x => x.StreamType == RecordStreamType); } }
        
        public override string ToString()
        {
            return string.Format("chNum={0}, Name={1}", ChannelNumber, Name);
        }

        #region PTZ
        readonly Guid _guid;

        bool _updateNameInProgress;

        /// <summary>
        /// True for any device whose ChannelNum is not 1, and only a device with ChannelNum 1
        /// consults its own PtzEnabled. Every PTZ command below returns silently when this is
        /// false.
        /// </summary>
        public virtual bool PtzEnabled
        {
            get { return CoupledDevice.ChannelNum != 1 || CoupledDevice.PtzEnabled; }
        }

        public virtual bool PtzMouseControlEnbled
        {
            get { return false; }
        }

        /// <summary>
        /// Clamped to 1 to 8: 0 becomes 1, 12 becomes 8, and 5 stays 5. Moves and line scans send
        /// the clamped value.
        /// </summary>
        public byte PtzSpeed
        {
            get
            {
                return _ptzSpeed;
            }
            set
            {
                if (value < 1)
                {
                    _ptzSpeed = 1;
                    return;
                }
                if (value > 8)
                {
                    _ptzSpeed = 8;
                    return;
                }
                _ptzSpeed = value;
            }
        }

        /// <summary>
        /// Start and stop send the same direction and speed, and the last argument tells the
        /// implementor which one this is. Exceptions from these two calls reach the caller.
        /// </summary>
        public void PtzMoveOperationStart(PtzDirectionCommand ptzDirectionCommand)
        {
            if (PtzEnabled == false) return;
            Imp.PtzMove(CoupledDevice.DeviceConnections.First(), ChannelNumber, ptzDirectionCommand, PtzSpeed, false);
        }

        public void PtzMoveOperationStop(PtzDirectionCommand ptzDirectionCommand)
        {
            if (PtzEnabled == false) return;
            Imp.PtzMove(CoupledDevice.DeviceConnections.First(), ChannelNumber, ptzDirectionCommand, PtzSpeed, true);
        }

        /// <summary>
        /// Exceptions from the coordinate conversion or from the implementor are logged with the
        /// method name and swallowed, so the caller gets no sign of failure.
        /// </summary>
        public void PtzFastGoTo(int leftFrameBorderX, int rightFrameBorderX, int topFrameBorderY, int bottomFrameBorderY,
                                int wpfPointX1, int wpfPointY1, int wpfPointX2, int wpfPointY2)
        {
            if (PtzEnabled == false) return;
            try
            {
                int xCenter;
                int yCenter;
                int zoom;
                GetSdkCoordinates(leftFrameBorderX, rightFrameBorderX, topFrameBorderY, bottomFrameBorderY, wpfPointX1, wpfPointY1, wpfPointX2, wpfPointY2, out xCenter, out yCenter, out zoom);
                Imp.PtzFastGoTo(CoupledDevice.DeviceConnections.First(), ChannelNumber, xCenter, yCenter, zoom);
            }
            catch (Exception ex)
            {
                Logger.Error("method: {0}; message: {1}", MethodInfo.GetCurrentMethod().Name, ex.Message);
            }
        }

        public void PtzGoToPreset(int presetNumber)
        {
            if (PtzEnabled == false) return;
            Imp.PtzGoToPreset(CoupledDevice.DeviceConnections.First(), ChannelNumber, presetNumber);
        }

        /// <summary>
        /// Remembered so PtzStopTour can stop the same tour, and cleared when a start or stop call
        /// throws.
        /// </summary>
        int? _activatedTourNumber;
        public void PtzStartTour(int tourNumber)
        {
            if (PtzEnabled == false) return;
            // Recorded before the call and reset to null if the call throws, so after a failed
            // start no tour number is kept.
            _activatedTourNumber = tourNumber;
            try
            {
                Imp.PtzPerformTour(CoupledDevice.DeviceConnections.First(), ChannelNumber, tourNumber, PtzTourAction.Start);
            }
            catch (Exception)
            {
                _activatedTourNumber = null;
            }
        }

        /// <summary>
        /// Stops the remembered tour, or MinTourIndex when none is remembered. For example, after
        /// PtzStartTour(3) it stops tour 3. A successful stop keeps the number, so a later stop
        /// without a new start targets tour 3 again.
        /// </summary>
        public void PtzStopTour()
        {
            if (PtzEnabled == false) return;
            try
            {
                Imp.PtzPerformTour(CoupledDevice.DeviceConnections.First(), ChannelNumber, _activatedTourNumber ?? MinTourIndex,
                                      PtzTourAction.Stop);
            }
            catch (Exception)
            {
                _activatedTourNumber = null;
            }
        }

        /// <summary>
        /// Local record of whether a line scan was started. Start and stop return early when it
        /// already matches, so a repeated start sends nothing. It changes only when the device call
        /// succeeds, and on failure it keeps its previous value.
        /// </summary>
        bool _isLineScanActivated;
        public void PtzStartLineScan()
        {
            if (PtzEnabled == false || _isLineScanActivated == true) return;
            try
            {
                // The boolean is false to start and true to stop, as in the stop flag of PtzMove.
                Imp.PtzPerformLineScan(CoupledDevice.DeviceConnections.First(), ChannelNumber, false, PtzSpeed);
                _isLineScanActivated = true;
            }
            catch (Exception)
            {
                _isLineScanActivated = false;
            }
        }

        public void PtzStopLineScan()
        {
            if (PtzEnabled == false || _isLineScanActivated == false) return;
            try
            {
                Imp.PtzPerformLineScan(CoupledDevice.DeviceConnections.First(), ChannelNumber, true, PtzSpeed);
                _isLineScanActivated = false;
            }
            catch (Exception)
            {
                _isLineScanActivated = true;
            }
        }

        #endregion

        /// <summary>
        /// Same effect on Name as a successful UpdateName, but with a name already fetched, and
        /// without contacting the device or touching status.
        /// </summary>
        internal void InitializeChannelNameFromDevice(string channelName)
        {
            _nameStoredInDevice = channelName;
            DispatcherHelper.CheckBeginInvokeOnUI(() => ChannelOnPropertyChanged("Name"));
        }

        /// <summary>
        /// Reads the delegate field once, so a concurrent add or remove cannot swap it between the
        /// null check and the call. Handlers run on the thread that set IsInitialized.
        /// </summary>
        protected virtual void RaiseOnChannelInitialized()
        {
            var handler = _onChannelInitialized;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
