/*
 * Models one audio/video stream of a channel as a state machine: six state objects are built once
 * per stream, and ChangeStreamState swaps between them. Adding the first NewFrameData handler, or
 * calling AddPlayHandle, calls StartGettingFrameData on the current state; from Inactive that
 * moves to AttemptingToGetVideo, which picks a free device connection, registers the data callback
 * and waits for KeepAliveData, raised through OnKeepAliveData, before going Active. Active,
 * AttemptingToGetVideo and VideoTimeoutFault use one-shot thread-pool timers to detect missing
 * data and to retry. Device and connection status events move the stream through the two
 * Disconnected states and back, and removing the last handler stops playback. Recording support
 * only tracks a flag and builds per-device, per-channel file names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NLog;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Описывает поток аудио и видеоданных, получаемых из какого-либо одного источника.
    /// Источник выражается в текущей реализации как экземпляр <see cref="Entities.DeviceOriented.Channel"/>
    /// </summary>
    public abstract class Stream : IStream
    {
        /// <summary>
        /// Set once in the constructor; its device's status events drive the state machine, and its
        /// Streams list is consulted when picking a connection.
        /// </summary>
        private readonly Channel _channel;
        /// <summary>
        /// Current state object, always one of the values in _streamStatesDict; assigned in
        /// InitStreamStates and afterwards only in ChangeStreamState.
        /// </summary>
        private StreamState _streamState;
        /// <summary>
        /// Backing field of SelectedConnection; read it through the property, which drops a
        /// connection the device no longer lists.
        /// </summary>
        private DeviceConnection _selectedConnection;

        protected abstract SdkImplementor Imp { get; }

        public abstract bool AudioIsEnabled { get; set; }

        public abstract int DeviceVendorType { get; }

        public abstract ImageSize ImageSize { get; set; }

        public abstract IEnumerable<ImageSize> SupportedImageSizes { get; }

        public abstract EncodeModes EncodeMode { get; set; }

        public abstract AudioEncodeModes AudioEncodeMode { get; set; }

        public abstract IEnumerable<EncodeModes> SupportedEncodeModes { get; }

        public abstract int BitRate { get; set; }

        public abstract byte FrameRate { get; set; }

        public abstract byte KeyFrameInterval { get; set; }

        public abstract BitRateTypes BitRateType { get; set; }

        /// <summary>
        /// BindVideoToHwnd and UnbindVideoFromHwnd are called here only by the obsolete
        /// window-handle methods AddPlayHandle and RemovePlayHandle.
        /// </summary>
        protected abstract void BindVideoToHwnd(IntPtr hWnd);

        /// <summary>
        /// Checked by RemovePlayHandle: when false, unbinding a window leaves frame data running.
        /// </summary>
        public abstract bool CanUnsignGettingVideoData { get; }

        protected abstract void UnbindVideoFromHwnd(IntPtr hWnd);

        /// <summary>
        /// Called by RealPlayStart under a lock on the selected connection once it is online;
        /// UnRegisterDataCallBack is its counterpart, called only from RealPlayStop.
        /// </summary>
        protected abstract void RegisterDataCallBack();

        protected abstract void UnRegisterDataCallBack();

        [Obsolete("Данный метод может только \"заморозить\" текущую картинку, но при повторном вызове ничего не происходит")]
        public abstract void RealPlayPause(bool pause);

        public abstract List<FilePlayer> QueryRecordFiles(DateTime timeStart, DateTime timeEnd);

        /// <summary>
        /// Тип потока
        /// </summary>
        public StreamTypes StreamType
        {
            get { return _streamType; }
        }

        /// <summary>
        /// Источник потока аудио- и видеоданных. В текущей реализации - экземпляр <see cref="Entities.DeviceOriented.Channel"/>
        /// </summary>
        public Channel CoupledChannel
        {
            get { return _channel; }
        }

        /// <summary>
        /// Текущий статус потока
        /// </summary>
        public StreamStatuses Status
        {
            // Read from the current state object, so the reported status always matches the state
            // that receives forwarded calls.
            get { return _streamState.StreamStatus; }
        }

        /// <summary>
        /// One instance per status, filled by InitStreamStates; re-entering a status reuses the
        /// same object and its timers, and each OnStateActivated resets what that state needs.
        /// </summary>
        private readonly Dictionary<StreamStatuses, StreamState> _streamStatesDict = new Dictionary<StreamStatuses, StreamState>();

        /// <summary>
        /// Интервал таймаута в мс., при истечении которого будет переход в состояние VideoTimeoutFault, если был активен и от камеры не получены видеоданные
        /// </summary>
        public int VideoTimeoutWhenActiveInterval = 1000;

        /// <summary>
        /// Интервал таймаута в мс., при истечении которого будет переход в состояние VideoTimeoutFault, если была попытка воспроизведения и от камеры не получены видеоданные
        /// </summary>
        public int VideoTimeoutWhenAttemptingToGetVideo = 8000;

        /// <summary>
        /// Интервал в мс., через который в активном состоянии начинается ожидание очередных видеоданных
        /// </summary>
        public int KeepAliveTimerInterval = 1000;

        /// <summary>
        /// Интервал таймаута в мс., при истечении которого в состоянии VideoTimeoutFault будет предпринят повторный коннект
        /// </summary>
        public int ReconnectTimeout = 100;

        /// <summary>
        /// Guards _eventHandler so that adding, removing and raising see a consistent delegate.
        /// </summary>
        private readonly object _eventHandlerLockObject = new object();
        /// <summary>
        /// Example: Active, Fault, Attempting, Fault, Attempting, Active calls OnVideoStreamLost
        /// once, at the first Fault, and OnVideoStreamRecovery once, at the final Active.
        /// </summary>
        private bool _videoLost;

        /// <summary>
        /// States are built before subscribing to device status, so a status event arriving at once
        /// already finds _streamState set.
        /// </summary>
        protected Stream(Channel channel, StreamTypes streamType)
        {
            _channel = channel;
            _streamType = streamType;
            InitStreamStates();
            _channel.CoupledDevice.DeviceStatusChanged += CoupledDeviceOnDeviceStatusChanged;
        }

        private void CoupledDeviceOnDeviceStatusChanged(object sender, DeviceStatusChangedEventArgs deviceStatusChangedEventArgs)
        {
            // Forwarded to whichever state is current; each state decides whether the new device
            // status matters to it.
            _streamState.CoupledDeviceOnStateChanged(deviceStatusChangedEventArgs.DeviceStatus);
        }

        private void InitStreamStates()
        {
            _streamStatesDict.Add(StreamStatuses.Inactive, new InactiveStreamState(this));
            _streamStatesDict.Add(StreamStatuses.AttemptingToGetVideo, new AttemptingToGetVideoStreamState(this));
            _streamStatesDict.Add(StreamStatuses.Active, new ActiveStreamState(this));
            _streamStatesDict.Add(StreamStatuses.VideoTimeoutFault, new VideoTimeoutFaultStreamState(this));
            _streamStatesDict.Add(StreamStatuses.DisconnectedAlreadySubscribed, new DisconnectedAlreadySubscribedStreamState(this));
            _streamStatesDict.Add(StreamStatuses.DisconnectedNonSubscribed, new DisconnectedNonSubscribedStreamState(this));
            // Every stream starts Inactive; playback begins only when a subscriber or window
            // handle arrives.
            _streamState = _streamStatesDict[StreamStatuses.Inactive];
        }

        protected void ChangeStreamState(StreamStatuses streamStatus, string message = null)
        {
            // Requesting the current status is ignored, so its OnStateActivated does not run again
            // and no event is raised; a status missing from the dictionary is ignored too.
            if (streamStatus == _streamState.StreamStatus || !_streamStatesDict.ContainsKey(streamStatus))
                return;

            var oldStatus = _streamState.StreamStatus;
            // The state is swapped before the event is raised, so handlers reading Status see the
            // new value.
            _streamState = _streamStatesDict[streamStatus];
            // Raised on whichever thread made the change, which may be a thread-pool timer thread.
            OnStreamStatusChanged(new StreamStatusChangedEventArgs(streamStatus, oldStatus, message));
            // The device is told once when the video is lost, and once when it is back.
            if (streamStatus == StreamStatuses.VideoTimeoutFault && !_videoLost)
            {
                _videoLost = true;
                ((Device)_channel.CoupledDevice).OnVideoStreamLost(this);
            }
            else if (streamStatus == StreamStatuses.Active && _videoLost)
            {
                _videoLost = false;
                ((Device)_channel.CoupledDevice).OnVideoStreamRecovery(this);
            }
            // Activate runs last and may call ChangeStreamState again from inside this call, e.g.
            // AttemptingToGetVideo failing to start moves straight on to VideoTimeoutFault.
            _streamState.Activate();
        }

        /// <summary>
        /// Подключение, которое будет использоваться для воспроизведения. Может быть назначено как автоматически, так и вручную посредством данного свойства
        /// </summary>
        internal DeviceConnection SelectedConnection
        {
            // Returns null when nothing is selected; otherwise it clears a selection the coupled
            // device no longer lists in DeviceConnections, so callers see null and RealPlayStart
            // picks a new connection.
            get
            {
                if (_selectedConnection == null)
                    return _selectedConnection;

                if (!CoupledChannel.CoupledDevice.DeviceConnections.Contains(_selectedConnection))
                    _selectedConnection = null;
                return _selectedConnection;
            }
            set { _selectedConnection = value; }
        }

        /// <summary>
        /// Static and shared by every stream, so a window handle can be bound to only one stream at
        /// a time in the process.
        /// </summary>
        protected static Dictionary<IntPtr, Stream> HandlesDict = new Dictionary<IntPtr, Stream>();

        /// <summary>
        /// Добавляет окно по данному идентификатору в список рендера потока.
        /// Вызов этого метода в потоке, который не является текущим, может привести к ошибкам в процессе
        /// выполнения метода по причине недостаточной области видимости
        /// </summary>
        /// <param name="hWnd">Идентификатор окна</param>
        [Obsolete("В связи с отказом от воспроизведения по хэндлу, т.к. в WPF это сильно ограничивает функционал")]
        public void AddPlayHandle(IntPtr hWnd)
        {
            // Checked before starting playback, so a duplicate handle throws without side effects.
            if (HandlesDict.ContainsKey(hWnd))
                throw new EntitiesException(String.Format("В данное окно с hWnd={0} уже ведется проигрывание", hWnd));

            // Frame data is requested first; in states other than Inactive and
            // DisconnectedNonSubscribed this does nothing, so a stream already playing just gains
            // another window.
            StartGettingFrameData();
            BindVideoToHwnd(hWnd);

            HandlesDict.Add(hWnd, this);
        }

        /// <summary>
        /// Удаляет окно с данным идентификатором из списка рендера потока.
        /// Вызов этого метода в потоке, который не является текущим, может привести к ошибкам в процессе
        /// выполнения метода по причине недостаточной области видимости
        /// </summary>
        /// <param name="hWnd">Идентификатор окна</param>
        [Obsolete("В связи с отказом от воспроизведения по хэндлу, т.к. в WPF это сильно ограничивает функционал")]
        public void RemovePlayHandle(IntPtr hWnd)
        {
            // An unknown handle throws before anything is unbound.
            if (!HandlesDict.ContainsKey(hWnd))
                throw new EntitiesException(String.Format("Окна с hWnd={0} в списке проигрывания не обнаружено", hWnd));

            UnbindVideoFromHwnd(hWnd);
            HandlesDict.Remove(hWnd);
            // When CanUnsignGettingVideoData is false, the stream keeps receiving data after its
            // window is removed.
            if (CanUnsignGettingVideoData)
                StopGettingFrameData();
        }

        private void StartGettingFrameData()
        {
            // Both methods forward to the current state; only InactiveStreamState and
            // DisconnectedNonSubscribedStreamState give starting an effect.
            _streamState.StartGettingFrameData();
        }

        private void StopGettingFrameData()
        {
            _streamState.StopGettingFrameData();
        }

        /// <summary>
        /// Принудительно прерывает процесс получения видеоданных. Этот процесс не возможно продолжить без участия пользователя
        /// </summary>
        public void AbortGettingFrameData()
        {
            // Only Active and AttemptingToGetVideo act on this: they stop playback and move to
            // DisconnectedAlreadySubscribed. Every other state ignores it.
            _streamState.AbortGettingFrameData();
        }

        /// <summary>
        /// Возобновить процесс получения видеоданных. Этот метод только используется при статусе потока <see cref="StreamStatuses.VideoTimeoutFault"/>.
        /// Если это состояние, то пытается возобновить процесс получения видеоданных в случае, если он еще возможен (например после восстановления соединения с DVR)
        /// </summary>
        public void RestartGettingFrameData()
        {
            // Acts in VideoTimeoutFault, and in DisconnectedAlreadySubscribed, which goes straight
            // to AttemptingToGetVideo; other states ignore it.
            _streamState.RestartGettingFrameData();
        }

        /// <summary>
        /// Backing delegate of NewFrameData, managed by hand so that the number of subscribers
        /// drives starting and stopping playback.
        /// </summary>
        private EventHandler<FrameDataEventArgs> _eventHandler;
        
        /// <summary>
        /// Событие поступления данных потока от DVR
        /// </summary>
        public event EventHandler<FrameDataEventArgs> NewFrameData 
        {
            add
            {
                // The first handler added starts frame data; see AddEventHandler.
                AddEventHandler(value);
            }

            remove
            {
                // Removing the last handler stops frame data; see RemoveEventHandler.
                RemoveEventHandler(value);
            }
        }

        /// <summary>
        /// Используется при вызове события <see cref="NewFrameData"/>
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnNewFrameData(FrameDataEventArgs e)
        {
            RaiseEventHandler(this, e);
        }

        /// <summary>
        /// Событие изменения статуса потока.
        /// </summary>
        public event EventHandler<StreamStatusChangedEventArgs> StreamStatusChanged;

        /// <summary>
        /// Используется при вызове события <see cref="StreamStatusChanged"/>
        /// </summary>
        /// <param name="streamStatusChangedEventArgs"></param>
        protected virtual void OnStreamStatusChanged(StreamStatusChangedEventArgs streamStatusChangedEventArgs)
        {
            // Copied to a local, so a handler removed on another thread between the check and the
            // call cannot cause a null invocation.
            var handler = StreamStatusChanged;
            if (handler != null) 
                handler(this, streamStatusChangedEventArgs);
        }

        #region EventHandlers

        private void AddEventHandler(EventHandler<FrameDataEventArgs> handler)
        {
            // Decided under the lock but acted on after it, so the state machine and its SDK calls
            // run without holding _eventHandlerLockObject.
            var shouldStartGettingFrameData = false;
            lock (_eventHandlerLockObject)
            {
                var eventHandler = _eventHandler;

                // An empty delegate means this is the first subscriber and playback must start.
                // Otherwise playback is already running, and the new handler first gets
                // initialization data while the lock is still held.
                if (eventHandler == null || eventHandler.GetInvocationList().Length == 0)
                    shouldStartGettingFrameData = true;
                else //если "процесс" получения данных был запущен до первого вызова handler, то необходимо сначала попытаться "быстро" вставить инициализирующие данные
                    InsertInitData(handler); 

                // A handler already in the list is not added twice, unlike with an ordinary event;
                // InsertInitData above still runs for it.
                if (eventHandler == null || !eventHandler.GetInvocationList().Contains(handler))
                    _eventHandler = eventHandler + handler;
            }
            // Example: subscriber A starts playback here; a later subscriber B only gets
            // InsertInitData and is appended.
            if (shouldStartGettingFrameData)
                StartGettingFrameData();
        }

        /// <summary>
        /// Метод может быть переопределен для "быстрого" добавления инициализирующих данных потока, если сразу первый вызов handler может вернуть нужные данные (например, атрибуты видеопотока)
        /// </summary>
        /// <param name="handler"></param>
        protected virtual void InsertInitData(EventHandler<FrameDataEventArgs> handler)
        {
        }

        private void RemoveEventHandler(EventHandler<FrameDataEventArgs> handler)
        {
            var shouldStopGettingFrameData = false;

            lock (_eventHandlerLockObject)
            {
                var eventHandler = _eventHandler;
                // Removing a handler that is not subscribed does nothing and does not stop
                // playback.
                if (eventHandler == null || !eventHandler.GetInvocationList().Contains(handler))
                    return;
                // Delegate subtraction yields null when the last handler goes, which the check
                // below treats as having no subscribers.
                eventHandler -= handler;
                _eventHandler = eventHandler;

                if (eventHandler == null || eventHandler.GetInvocationList().Length == 0)
                    shouldStopGettingFrameData = true;
            }

            // Stopping happens outside the lock, the same as starting in AddEventHandler.
            if (shouldStopGettingFrameData)
                StopGettingFrameData();
        }

        private void RaiseEventHandler(object sender, FrameDataEventArgs e)
        {
            EventHandler<FrameDataEventArgs> eventHandler;
            lock (_eventHandlerLockObject)
            {
                // Only the read of the delegate is locked. Handlers run outside the lock, so they
                // can add or remove handlers, and a handler removed just now may still receive
                // this frame.
                eventHandler = _eventHandler;
            }
            if (eventHandler != null)
                eventHandler(sender, e);
        }

        #endregion

        #region KeepAliveData event

        /// <summary>
        /// Private and raised only through OnKeepAliveData; the Active and AttemptingToGetVideo
        /// states subscribe to it to learn that data is arriving.
        /// </summary>
        private event EventHandler KeepAliveData;
        
        /// <summary>
        /// Each call moves AttemptingToGetVideo to Active, or ends Active's current wait for data;
        /// without calls, both states time out to VideoTimeoutFault.
        /// </summary>
        protected virtual void OnKeepAliveData()
        {
            var handler = KeepAliveData;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        #endregion

        #region RealPlay

        /// <summary>
        /// Serializes RealPlayStop calls, which can come from timer threads and from subscriber
        /// threads at the same time.
        /// </summary>
        private readonly object _realPlayStopLockObject = new object();

        /// <summary>
        /// Called when AttemptingToGetVideo is entered; any exception thrown here is caught there
        /// and turns into VideoTimeoutFault.
        /// </summary>
        private void RealPlayStart()
        {
            // A connection is chosen only when none is selected or the device dropped the previous
            // one.
            if (SelectedConnection == null)
            {
                // Holding the channel's lock while picking stops two streams of one channel from
                // taking the same free connection, because GetFreeConnection excludes connections
                // that other streams have selected.
                lock (CoupledChannel.FreeConnectionSelectorLocker) //мы синхронизируем потоки по выбору устройства для воспроизведения
                {
                    SelectedConnection = GetFreeConnection();
                }
                if (SelectedConnection != null)
                {
                    // Only a connection chosen here gets the status listener; one that was already
                    // selected is not subscribed again.
                    SelectedConnection.PropertyChanged += SelectedConnectionOnPropertyChanged;
                }
            }
            if (SelectedConnection == null)
                throw new EntitiesException("не удалось получить доступное подключение для потока");

            // Both failures below throw, and AttemptingToGetVideo turns them into
            // VideoTimeoutFault.
            if (SelectedConnection.IsOnline)
                lock (SelectedConnection)
                {
                    RegisterDataCallBack();
                }
            else
                throw new EntitiesException("нету подключения со статусом online");
        }

        /// <summary>
        /// Every caller in the states catches exceptions from here.
        /// </summary>
        private void RealPlayStop()
        {
            lock (_realPlayStopLockObject)
            {
                UnRegisterDataCallBack();
            }
        }

        private void SelectedConnectionOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Only Status changes matter; all other property notifications are ignored.
            if (propertyChangedEventArgs.PropertyName != "Status")
                return;

            try
            {
                // If the device dropped the selection, the connection that reported the change is
                // adopted again as SelectedConnection.
                if (SelectedConnection == null)
                {
                    var connection = sender as DeviceConnection;
                    if (connection != null)
                        SelectedConnection = connection;
                    else
                        return;
                }
                // The new status goes to the current state, and only DisconnectedAlreadySubscribed
                // reacts to it; any exception is swallowed here.
                _streamState.SelectedConnectionOnStateChanged(SelectedConnection.Status);
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Record

        /// <summary>
        /// Set by StartRecord and cleared by StopRecord, which also clears the cached file name.
        /// </summary>
        private bool _recordInProgress;
        private string _newFileName;

        public virtual void StartRecord()
        {
            // Starting while already recording first stops, which clears the cached file name, so
            // the new recording gets a fresh one.
            if (_recordInProgress)
                StopRecord();

            _recordInProgress = true;
        }

        /// <summary>
        /// Built on first read and cached until StopRecord, so every read during one recording
        /// returns the same path; the directory is created on that first read.
        /// </summary>
        protected string NewFileName
        {
            get
            {
                if (_newFileName != null)
                    return _newFileName;

                if (!System.IO.Directory.Exists(RecordDirectory))
                {
                    System.IO.Directory.CreateDirectory(RecordDirectory);
                }

                // Example: records directory R, device id 7, channel 2 and a stream type whose
                // underlying value is 1 give R\7\2\<yyyy-MM-dd-HH-mm-ss>_Str1.dav; {2:D} writes
                // the enum as its number.
                return _newFileName = String.Format(@"{0}\{1}_Str{2:D}.dav", RecordDirectory, DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss"), StreamType);
            }
        }

        protected string RecordDirectory
        {
            get
            {
                // A per-device, per-channel folder under the archive records directory, recomputed
                // on every read.
                return String.Format(@"{0}\{1}\{2}", Singleton<ArchiveSettingsOld>.Instance.RecordsDirectory, CoupledChannel.CoupledDevice.DeviceId, CoupledChannel.ChannelNumber);
            }
        }

        public virtual void StopRecord()
        {
            _recordInProgress = false;
            _newFileName = null;
        }

        #endregion

        public override string ToString()
        {
            return String.Format("StreamType={0}", StreamType);
        }
        
        #region SelectConnection

        private DeviceConnection GetFreeConnection()
        {
            // Only streams of this channel that derive from Stream are considered.
            var streams = CoupledChannel.Streams.OfType<Stream>().ToList();
            if (!streams.Any())
                return null;
            // Connections selected by the other streams of the channel; a stream with no selection
            // adds null, which matches no device connection.
            var usedConnections = 
                (from stream in streams where !ReferenceEquals(stream, this) select stream.SelectedConnection).Distinct();
            // Example: with device connections C1 and C2 and another stream holding C1, C2 is
            // returned. If both are held, StartLogin(false) is called on the device and its result
            // is used, and RealPlayStart throws if that is null.
            var connections = CoupledChannel.CoupledDevice.DeviceConnections.Except(usedConnections).ToList();
            if (connections.Any())
                return connections.First();
            return CoupledChannel.CoupledDevice.StartLogin(false);
        }

        #endregion

        #region States

        /// <summary>
        /// Base for the per-status objects; every operation does nothing by default, so a state
        /// overrides only what it reacts to.
        /// </summary>
        private abstract class StreamState
        {
            private readonly Stream _parentStream;
            
            internal abstract StreamStatuses StreamStatus { get; }

            protected abstract void OnStateActivated();

            protected StreamState(Stream parentStream)
            {
                _parentStream = parentStream;
            }

            protected Stream ParentStream
            {
                get { return _parentStream; }
            }

            /// <summary>
            /// True only while this object is the stream's current state; timer callbacks and event
            /// handlers check it because a timer can fire after its state has been left.
            /// </summary>
            protected bool IsActive { get { return _parentStream.Status == StreamStatus; } }

            protected void ChangeState(StreamStatuses streamStatus, string message = null)
            {
                ParentStream.ChangeStreamState(streamStatus, message);
            }


            /// <summary>
            /// Called by ChangeStreamState after the swap and after the status event.
            /// </summary>
            internal void Activate()
            {
                OnStateActivated();
            }

            internal virtual void StartGettingFrameData()
            {
            }

            internal virtual void StopGettingFrameData()
            {
            }

            internal virtual void AbortGettingFrameData()
            {
            }

            internal virtual void RestartGettingFrameData()
            {
            }

            internal virtual void CoupledDeviceOnStateChanged(DeviceStatuses deviceStatus)
            {
            }

            internal virtual void SelectedConnectionOnStateChanged(DeviceStatuses connectionStatus)
            {
            }
        }

        /// <summary>
        /// Поток активен, видеоданные поступают
        /// </summary>
        private class ActiveStreamState : StreamState
        {
            /// <summary>
            /// Two one-shot timers: the keep-alive timer decides when to start waiting for data,
            /// and the data-timeout timer limits how long that wait lasts.
            /// </summary>
            private readonly Timer _keepAliveTimer;
            private readonly Timer _videoDataTimeoutTimer;
            private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

            public ActiveStreamState(Stream parentStream) : base(parentStream)
            {
                // Created disabled (Infinite due time); each later Change with an Infinite period
                // makes a single shot on a thread-pool thread.
                _keepAliveTimer = new Timer(KeepAliveTimerOnElapsed, null, Timeout.Infinite, Timeout.Infinite);
                _videoDataTimeoutTimer = new Timer(VideoDataTimeoutTimerOnElapsed, null, Timeout.Infinite, Timeout.Infinite);
            }

            private void StopKeepAliveTimer()
            {
                _keepAliveTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            private void StopDataTimeoutTimer()
            {
                _videoDataTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            private void StartKeepAliveTimer()
            {
                _keepAliveTimer.Change(ParentStream.KeepAliveTimerInterval, Timeout.Infinite);
            }

            private void StartDataTimeoutTimer()
            {
                _videoDataTimeoutTimer.Change(ParentStream.VideoTimeoutWhenActiveInterval, Timeout.Infinite);
            }

            private void StopTimers()
            {
                StopKeepAliveTimer();
                StopDataTimeoutTimer();
            }

            private void VideoDataTimeoutTimerOnElapsed(object state)//истек таймер ожидания видеоданных
            {
                // The timer may fire after the state was left (stopped); then it does nothing.
                if (!IsActive)
                    return;

                // The handler is detached first, so a late keep-alive cannot restart the timers
                // once the fault is decided.
                ParentStream.KeepAliveData -= ParentStreamOnKeepAliveData;
                StopTimers();
                try
                {
                    ParentStream.RealPlayStop();
                }
                catch (Exception e)
                {
                    Logger.Error("Поток {0}. Канал {1}. Устройство {2}. Сообщение: {3}",
                        ParentStream.StreamType, ParentStream.CoupledChannel.Name, ParentStream.CoupledChannel.CoupledDevice.Name, e.Message);
                }
                ChangeState(StreamStatuses.VideoTimeoutFault, "таймаут ожидания видеоданных от потока");
            }

            /// <summary>
            /// Example with default intervals: entered at 0 ms, this fires at 1000 and the wait
            /// begins; with no data by 2000 the stream faults. Data at 1300 instead re-arms this
            /// timer for 2300, and that wait ends at 3300.
            /// </summary>
            private void KeepAliveTimerOnElapsed(object state)//начинаем ожидание очередных видеоданных
            {
                // The handler is attached only during a waiting window, so data arriving between
                // windows does not count.
                ParentStream.KeepAliveData += ParentStreamOnKeepAliveData;
                StartDataTimeoutTimer();
            }

            /// <summary>
            /// Data arrived in time: the wait ends and the next keep-alive period begins.
            /// </summary>
            private void ParentStreamOnKeepAliveData(object sender, EventArgs eventArgs)
            {
                StopDataTimeoutTimer();
                StopKeepAliveTimer();
                ParentStream.KeepAliveData -= ParentStreamOnKeepAliveData;
                StartKeepAliveTimer();
            }

            internal override void CoupledDeviceOnStateChanged(DeviceStatuses deviceStatus)
            {
                // Losing the device keeps the subscription, so DisconnectedAlreadySubscribed
                // resumes playback when the device and connection return.
                if (IsActive && (deviceStatus == DeviceStatuses.NotAvailable || deviceStatus == DeviceStatuses.Connecting))
                {
                    StopTimers();
                    ParentStream.KeepAliveData -= ParentStreamOnKeepAliveData;
                    ChangeState(StreamStatuses.DisconnectedAlreadySubscribed);
                }
            }

            internal override StreamStatuses StreamStatus
            {
                get { return StreamStatuses.Active; }
            }

            protected override void OnStateActivated()
            {
                // Entering only schedules the first keep-alive; no waiting for data happens until
                // it fires.
                StartKeepAliveTimer();
            }

            /// <summary>
            /// Stops the timers and playback and returns to Inactive, passing any RealPlayStop
            /// error as the status message; only a failure outside that inner block leads to
            /// VideoTimeoutFault.
            /// </summary>
            internal override void StopGettingFrameData()
            {
                try
                {
                    StopTimers();
                    ParentStream.KeepAliveData -= ParentStreamOnKeepAliveData;
                    try
                    {
                        ParentStream.RealPlayStop();
                        ChangeState(StreamStatuses.Inactive);
                    }
                    catch (Exception e)
                    {
                        ChangeState(StreamStatuses.Inactive, e.Message);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Поток {0}. Канал {1}. Устройство {2}. Сообщение: {3}",
                        ParentStream.StreamType, ParentStream.CoupledChannel.Name, ParentStream.CoupledChannel.CoupledDevice.Name, e.Message);
                    ChangeState(StreamStatuses.VideoTimeoutFault, e.Message);
                }
            }

            /// <summary>
            /// Playback is stopped, with errors ignored, and the stream waits in
            /// DisconnectedAlreadySubscribed for reconnection or for RestartGettingFrameData.
            /// </summary>
            internal override void AbortGettingFrameData()
            {
                StopTimers();
                ParentStream.KeepAliveData -= ParentStreamOnKeepAliveData;
                try
                {
                    ParentStream.RealPlayStop();
                }
                catch
                {
                }

                ChangeState(StreamStatuses.DisconnectedAlreadySubscribed);
            }
        }

        /// <summary>
        /// Идет попытка установить видеопоток
        /// </summary>
        private class AttemptingToGetVideoStreamState : StreamState
        {
            /// <summary>
            /// One-shot timer that limits the wait for the first data to
            /// VideoTimeoutWhenAttemptingToGetVideo, 8000 ms by default.
            /// </summary>
            private readonly Timer _videoDataTimeoutTimer;
            private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

            public AttemptingToGetVideoStreamState(Stream parentStream) : base(parentStream)
            {
                _videoDataTimeoutTimer = new Timer(VideoDataTimeoutTimerOnElapsed, null, Timeout.Infinite, Timeout.Infinite);
            }

            private void StartTimer()
            {
                _videoDataTimeoutTimer.Change(ParentStream.VideoTimeoutWhenAttemptingToGetVideo, Timeout.Infinite);
            }
            
            private void StopTimer()
            {
                _videoDataTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            internal override StreamStatuses StreamStatus
            {
                get { return StreamStatuses.AttemptingToGetVideo; }
            }

            protected override void OnStateActivated()
            {
                // Playback starts as soon as this state is entered, so every path into
                // AttemptingToGetVideo runs RealPlayStart again.
                TryStartGettingFrameData();
            }

            private void TryStartGettingFrameData()
            {
                try
                {
                    // The keep-alive handler and the timer are set up only after RealPlayStart
                    // succeeds. If it throws, playback is stopped with errors ignored and the
                    // stream moves to VideoTimeoutFault, whose retry timer tries again.
                    ParentStream.RealPlayStart();
                    ParentStream.KeepAliveData += ParentStreamOnKeepAliveData;
                    StartTimer();
                }
                catch (Exception e)
                {
                    Logger.Error("TryStartGettingFrameData() Поток {0}. Канал {1}. Устройство {2}. Сообщение: {3}",
                        ParentStream.StreamType, ParentStream.CoupledChannel.Name, ParentStream.CoupledChannel.CoupledDevice.Name, e.Message);
                    try
                    {
                        ParentStream.RealPlayStop();
                    }
                    catch
                    {
                        
                    }
                    ChangeState(StreamStatuses.VideoTimeoutFault, e.Message);
                }
            }

            internal override void AbortGettingFrameData()
            {
                StopTimer();
                ParentStream.KeepAliveData -= ParentStreamOnKeepAliveData;
                try
                {
                    ParentStream.RealPlayStop();
                }
                catch
                {
                }

                ChangeState(StreamStatuses.DisconnectedAlreadySubscribed);
            }

            /// <summary>
            /// Any data during the attempt counts as success.
            /// </summary>
            private void ParentStreamOnKeepAliveData(object sender, EventArgs eventArgs)
            {
                StopTimer(); //кто-то произвел коннект, значит все ок
                ParentStream.KeepAliveData -= ParentStreamOnKeepAliveData;
                ChangeState(StreamStatuses.Active);
            }

            /// <summary>
            /// With the default interval, this runs when no data came within 8000 ms of a
            /// successful RealPlayStart.
            /// </summary>
            private void VideoDataTimeoutTimerOnElapsed(object state)//истек таймер ожидания видеоданных
            {
                if (!IsActive)
                    return;

                ParentStream.KeepAliveData -= ParentStreamOnKeepAliveData;
                try
                {
                    ParentStream.RealPlayStop();
                }
                catch
                {
                }

                ChangeState(StreamStatuses.VideoTimeoutFault, "таймаут ожидания видеопотока от камеры");
            }

            /// <summary>
            /// Losing the device during an attempt is handled like AbortGettingFrameData, which
            /// keeps the subscription so playback can resume later.
            /// </summary>
            internal override void CoupledDeviceOnStateChanged(DeviceStatuses deviceStatus)
            {
                if (IsActive && (deviceStatus == DeviceStatuses.NotAvailable || deviceStatus == DeviceStatuses.Connecting))
                {
                    AbortGettingFrameData();
                }
            }

            /// <summary>
            /// As in Active, returns to Inactive with any RealPlayStop error as the message; other
            /// errors are only logged and the state stays as it is.
            /// </summary>
            internal override void StopGettingFrameData()
            {
                try
                {
                    StopTimer();
                    ParentStream.KeepAliveData -= ParentStreamOnKeepAliveData;
                    try
                    {
                        ParentStream.RealPlayStop();
                        ChangeState(StreamStatuses.Inactive);
                    }
                    catch (Exception e)
                    {
                        ChangeState(StreamStatuses.Inactive, e.Message);
                    }

                }
                catch (Exception e)
                {
                    Logger.Error("StopGettingFrameData() Поток {0}. Канал {1}. Устройство {2}. Сообщение: {3}",
                        ParentStream.StreamType, ParentStream.CoupledChannel.Name, ParentStream.CoupledChannel.CoupledDevice.Name, e.Message);
                }
            }
        }

        /// <summary>
        /// Соединение с DVR не установлено, видео недоступно
        /// </summary>
        private class DisconnectedNonSubscribedStreamState : StreamState
        {
            /// <summary>
            /// Reset to false on each entry, so only a Connected report received while in this
            /// state counts.
            /// </summary>
            private bool _deviceIsConnected;

            public DisconnectedNonSubscribedStreamState(Stream parentStream) : base(parentStream)
            {
            }

            internal override StreamStatuses StreamStatus
            {
                get { return StreamStatuses.DisconnectedNonSubscribed; }
            }

            protected override void OnStateActivated()
            {
                _deviceIsConnected = false;
            }

            internal override void CoupledDeviceOnStateChanged(DeviceStatuses deviceStatus)
            {
                // Once the device is connected again, the stream goes back to Inactive and waits
                // for a subscriber.
                if (IsActive && deviceStatus == DeviceStatuses.Connected)
                {
                    _deviceIsConnected = true;
                    CheckAndChangeState();
                }
            }

            private void CheckAndChangeState()
            {
                if (_deviceIsConnected)
                    ChangeState(StreamStatuses.Inactive);
            }

            /// <summary>
            /// A subscriber came while disconnected: playback starts once the device is back.
            /// </summary>
            internal override void StartGettingFrameData()
            {
                ChangeState(StreamStatuses.DisconnectedAlreadySubscribed);
            }
        }

        /// <summary>
        /// Соединение с DVR не установлено, но ранее видеопоток был активен
        /// </summary>
        private class DisconnectedAlreadySubscribedStreamState : StreamState
        {
            /// <summary>
            /// Both flags are cleared on entry, so resuming needs fresh Connected reports received
            /// after entering this state.
            /// </summary>
            private bool _deviceIsConnected;
            private bool _selectedConnectionIsConnected;

            public DisconnectedAlreadySubscribedStreamState(Stream parentStream) : base(parentStream)
            {
            }

            internal override StreamStatuses StreamStatus
            {
                get { return StreamStatuses.DisconnectedAlreadySubscribed; }
            }

            protected override void OnStateActivated()
            {
                _deviceIsConnected = false;
                _selectedConnectionIsConnected = false;
            }

            internal override void CoupledDeviceOnStateChanged(DeviceStatuses deviceStatus)
            {
                if (IsActive && deviceStatus == DeviceStatuses.Connected)
                {
                    _deviceIsConnected = true;
                    CheckAndResumeGettingFrameData();
                }
            }

            private void CheckAndResumeGettingFrameData()
            {
                // Playback resumes only when both the device and the selected connection have
                // reported Connected since this state was entered; a selected connection the
                // device dropped (authorizing again) is not waited for.
                if (_deviceIsConnected && (_selectedConnectionIsConnected || ParentStream.SelectedConnection == null))
                {
                    // Example: the device reports Connected, then the selected connection does,
                    // and that second report starts AttemptingToGetVideo; if the selection was
                    // dropped, the device report alone is enough.
                    ChangeState(StreamStatuses.AttemptingToGetVideo);
                }
            }

            internal override void SelectedConnectionOnStateChanged(DeviceStatuses connectionStatus)
            {
                if (IsActive && connectionStatus == DeviceStatuses.Connected)
                {
                    _selectedConnectionIsConnected = true;
                    CheckAndResumeGettingFrameData();
                }
            }

            internal override void RestartGettingFrameData()
            {
                // Forces an attempt without waiting for status reports; if the connection is still
                // down, the attempt fails to VideoTimeoutFault, which keeps retrying.
                ChangeState(StreamStatuses.AttemptingToGetVideo);
            }

            /// <summary>
            /// The last subscriber left while disconnected: playback does not resume on reconnect.
            /// </summary>
            internal override void StopGettingFrameData()
            {
                ChangeState(StreamStatuses.DisconnectedNonSubscribed);
            }
        }

        /// <summary>
        /// Соединение с DVR установлено, но не был получен видеопоток
        /// </summary>
        private class VideoTimeoutFaultStreamState : StreamState
        {
            /// <summary>
            /// Polls every ReconnectTimeout ms, 100 by default, until the device reports Connected.
            /// </summary>
            private readonly Timer _reconnectAttemptTimeoutTimer;

            public VideoTimeoutFaultStreamState(Stream parentStream) : base(parentStream)
            {
                _reconnectAttemptTimeoutTimer = new Timer(ReconnectAttemptTimeoutTimerOnElapsed, null, Timeout.Infinite, Timeout.Infinite);
            }

            private void StartTimer()
            {
                _reconnectAttemptTimeoutTimer.Change(ParentStream.ReconnectTimeout, Timeout.Infinite);
            }

            private void StopTimer()
            {
                _reconnectAttemptTimeoutTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            private void ReconnectAttemptTimeoutTimerOnElapsed(object state)
            {
                // The timer may fire after the state was left (stopped); then it does nothing.
                if (!IsActive)
                    return;

                // Checks the device status rather than the selected connection;
                // RestartGettingFrameData checks the connection instead.
                if (ParentStream.CoupledChannel.CoupledDevice.Status == DeviceStatuses.Connected)
                {
                    ChangeState(StreamStatuses.AttemptingToGetVideo);
                    return;
                }
                // Device not yet connected: re-arm for another ReconnectTimeout, so polling goes
                // on until the device connects, is reported lost or playback stops.
                StartTimer();
            }

            internal override StreamStatuses StreamStatus
            {
                get { return StreamStatuses.VideoTimeoutFault; }
            }

            protected override void OnStateActivated()
            {
                StartTimer();
            }

            internal override void RestartGettingFrameData()
            {
                // The pending poll is cancelled first, so it does not fire while this call decides
                // what to do.
                StopTimer();
                var selectedConnection = ParentStream.SelectedConnection;
                if (selectedConnection != null && selectedConnection.Status == DeviceStatuses.Connected) //если подключение доступно, то все хорошо
                {
                    ChangeState(StreamStatuses.AttemptingToGetVideo);
                    return;
                }
                StartTimer(); //иначе снова запускаем таймер попыток
            }

            internal override void CoupledDeviceOnStateChanged(DeviceStatuses deviceStatus)
            {
                // Device loss moves to DisconnectedAlreadySubscribed, where resuming waits for
                // status reports instead of polling.
                if (IsActive && (deviceStatus == DeviceStatuses.NotAvailable || deviceStatus == DeviceStatuses.Connecting))
                {
                    StopTimer();

                    ChangeState(StreamStatuses.DisconnectedAlreadySubscribed);
                }
            }

            internal override void StopGettingFrameData()
            {
                StopTimer();

                ChangeState(StreamStatuses.Inactive);
            }
        }

        /// <summary>
        /// Поток не используется
        /// </summary>
        private class InactiveStreamState : StreamState
        {
            public InactiveStreamState(Stream parentStream) : base(parentStream)
            {
            }

            internal override StreamStatuses StreamStatus
            {
                get { return StreamStatuses.Inactive; }
            }

            /// <summary>
            /// Nothing is started on entry; playback waits for StartGettingFrameData.
            /// </summary>
            protected override void OnStateActivated()
            {

            }

            /// <summary>
            /// Only the Inactive state starts playback; DisconnectedNonSubscribed waits for the
            /// device instead, and in other states StartGettingFrameData does nothing.
            /// </summary>
            internal override void StartGettingFrameData()
            {
                base.StartGettingFrameData();
                ChangeState(StreamStatuses.AttemptingToGetVideo);
            }

            internal override void CoupledDeviceOnStateChanged(DeviceStatuses deviceStatus)
            {
                // Device loss with no subscriber leads to DisconnectedNonSubscribed, which comes
                // back here when the device connects.
                if (IsActive && (deviceStatus == DeviceStatuses.NotAvailable || deviceStatus == DeviceStatuses.Connecting))
                {
                    ChangeState(StreamStatuses.DisconnectedNonSubscribed);
                }
            }
        }

        #endregion

        /// <summary>
        /// Set in the constructor; backs StreamType and the _Str number in recording file names.
        /// </summary>
        private readonly StreamTypes _streamType;
    }
}
