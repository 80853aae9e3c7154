using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Timers;
using Entities.Annotations;
using GalaSoft.MvvmLight.Threading;
using Timer = System.Timers.Timer;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Serializable base for devices; connections, channels, timers and event subscribers are not
    /// serialized. Connections and channels are rebuilt empty in OnDeserialized, so a deserialized
    /// device must log in again and refill its channels.
    /// </summary>
    [Serializable]
    public abstract class Device : IDevice, INotifyPropertyChanged
    {
        #region Constants
        protected static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion

        #region Constructors
        /// <summary>
        /// Конструктор создает экземпляр класса <see cref="Device"/> на основе учетных данных (IP, порт, имя, пароль).
        /// </summary>
        /// <param name="ipAddress">IP - адрес устройства</param>
        /// <param name="port">TCP или HTTP - порт приема запросов</param>
        /// <param name="userName">имя учетной записи</param>
        /// <param name="password">пароль учетной записи</param>
        /// <param name="guid">Device unique identifier. If nothing specified, <see cref="System.Guid.Empty"/> will be set and new ID will be generated</param>
        protected Device(string ipAddress, int port, string userName, string password, Guid guid)
        {
            // An empty GUID means the device has not been stored yet, so a new identifier is
            // generated.
            _guid = guid == Guid.Empty
                        //the case when the device is created when applying user settings and has not yet been saved in DB
                        ? Guid.NewGuid()
                        //the case when the device is loaded from the DB and it was stored there with some specific GUID, to  be used further along all the deployed system if needed
                        : guid;
            _ip = ipAddress;
            _port = port;
            _userName = userName;
            _password = password;
            // One-shot timer: it fires once, 30000 ms after StartReconnectAttempts, and is not
            // repeated automatically.
            _reconnectTimer = new Timer
            {
                AutoReset = false,
                Interval = InitialReconnectInterval
            };
            _reconnectTimer.Elapsed += ReconnectTimerOnElapsed;
        }

        /// <summary>
        /// Handles an event of auto-reconnect timer elapsed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="elapsedEventArgs"></param>
        private void ReconnectTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            StartReconnect();
        }
        #endregion

        #region [OnDeserialized]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "streamingContext")]
        [OnDeserialized]
        private void OnDeserialized(StreamingContext streamingContext)
        {
            // Field initializers and the constructor do not run on deserialization, so these
            // non-serialized fields would otherwise stay null.
            _deviceConnections = new List<DeviceConnection>();
            _channels = new ObservableCollection<IChannel>();
            _reconnectTimer = new Timer { AutoReset = false, Interval = InitialReconnectInterval };
            _reconnectTimer.Elapsed += ReconnectTimerOnElapsed;
        }
        #endregion

        #region Crutch

        private int _authAttemptInternal = 30;
        private int _maxReconnectionAttempts = -1;

        #endregion

        #region Fields
        private const int InitialReconnectInterval = 30000;
        [NonSerialized]
        private List<DeviceConnection> _deviceConnections = new List<DeviceConnection>();
        internal object LockObject = new object();
        private DeviceStatuses _status = DeviceStatuses.NotAvailable;
        private readonly Guid _guid;
        [NonSerialized]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2235:MarkAllNonSerializableFields")]
        private ObservableCollection<IChannel> _channels = new ObservableCollection<IChannel>();
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2235:MarkAllNonSerializableFields")]
        private object _deviceInitializationLockObject = new object();
        #endregion

        #region Device member implementation

        protected abstract SdkImplementor Imp { get; }

        /// <summary>
        /// Производитель устройства
        /// </summary>
        public abstract API.Vendor Vendor { get; }

        /// <summary>
        /// Factory of vendor-specific connections and channels
        /// </summary>
        public abstract VendorFactory Factory { get; }

        /// <summary>
        /// IP - адрес устройства
        /// </summary>
        public string IP
        {
            get { return _ip; }
            set { _ip = value; }
        }

        /// <summary>
        /// MAC-адрес устройства
        /// </summary>
        public string Mac { get; set; }

        /// <summary>
        /// TCP или HTTP - порт приема запросов
        /// </summary>
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        /// <summary>
        /// Device user name
        /// </summary>
        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        /// <summary>
        /// Device password
        /// </summary>
        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        /// <summary>
        /// Is parameter has value of 0 device could not do a PTZ
        /// </summary>
        public abstract bool PtzEnabled { get; }

        /// <summary>
        /// This field will contain latest status of device connection.
        /// </summary>
        public DeviceStatuses Status
        {
            get
            {
                return _status;
            }
            protected internal set
            {
                // Events are raised only on an actual change.
                if (_status == value) return; // no status has been changed

                var oldStatus = _status;
                _status = value;
                OnDeviceStatusChanged(new DeviceStatusChangedEventArgs(_status, oldStatus));
                OnPropertyChanged("Status");

                // The Reconnect event fires once per loss: the flag is cleared before raising it.
                if (IsDisconnected && _status == DeviceStatuses.Connected)
                {
                    IsDisconnected = false;
                    OnReconnect();
                }
            }
        }

        /// <summary>
        /// Device model name
        /// </summary>
        private string _modelNameFromDb;
        private bool _isDeviceInitialized;
        [NonSerialized]
        private Timer _channelInitializationTimeoutTimer;
        [NonSerialized]
        private Timer _channelNamesUpdateTimeoutTimer;
        public string ModelName
        {
            get
            {
                try
                {
                    // If reading the model from the device throws, the value stored from the
                    // database is returned.
                    return GetModelName();
                }
                catch (Exception)
                {
                    return _modelNameFromDb;
                }
            }
            internal set { _modelNameFromDb = value; }
        }

        /// <summary>
        /// Возвращает модель устройства.
        /// </summary>
        protected abstract string GetModelName();

        /// <summary>
        /// Возвращает тип устройства.
        /// </summary>
        public abstract DeviceTypes DeviceType { get; }

        /// <summary>
        ///  Number of the alarm In ports
        /// </summary>
        public byte AlarmInPortNum
        {
            get { return _alarmInPortNum; }
            internal set { _alarmInPortNum = value; }
        }

        /// <summary>
        ///  Number of the alarm Out ports
        /// </summary>
        public byte AlarmOutPortNum
        {
            get { return _alarmOutPortNum; }
            protected set { _alarmOutPortNum = value; }
        }

        /// <summary>
        /// Количество видеоканалов
        /// </summary>
        public byte ChannelNum
        {
            get { return _channelNum; }
            protected set { _channelNum = value; }
        }

        /// <summary>
        /// DVR serial number
        /// </summary>
        public byte[] Serial
        {
            get { return _serial; }
            protected set { _serial = value; }
        }

        public string Name
        {
            // Falls back to the IP while no name has been set.
            get { return _name ?? IP; }
            set
            {
                _name = value;
                // Notification goes through the UI dispatcher because the setter can run on
                // background threads.
                DispatcherHelper.CheckBeginInvokeOnUI(() => OnPropertyChanged("Name"));
            }
        }

        /// <summary>
        ///  Extra stream types supported by the device
        /// </summary>
        public abstract StreamTypes ExtraStreamNum { get; }

        public bool HasLocalRecords { get { return false; } }

        public int AuthAttemptInternal
        {
            get
            {
                return _authAttemptInternal;
            }
            set
            {
                // Negative values are ignored and the previous value is kept.
                if (value >= 0) _authAttemptInternal = value;
            }
        }

        public int MaxReconnectionAttempts
        {
            get
            {
                return _maxReconnectionAttempts;
            }
            set
            {
                // Negative values are ignored, so the initial -1 cannot be restored through this
                // setter.
                if (value >= 0) _maxReconnectionAttempts = value;
            }
        }

        public IEnumerable<DeviceConnection> DeviceConnections { get { return _deviceConnections; } }

        public IEnumerable<IChannel> Channels { get { return _channels; } }
        #endregion

        #region Authorize-related members

        [Obsolete("В связи с переходом на асинхронный логин статусы устройства при данном подключении не обновляется")]
        public void Authorize()
        {
            // Logs in synchronously only when no connection exists yet.
            if (!DeviceConnections.Any()) Login();

            InitializeDeviceAndChannels();
            _isDeviceInitialized = true;
        }

        /// <summary>
        /// Fills channels on the first run; on later runs it reinitializes the existing channels
        /// and refreshes their names. Errors are not thrown but reported as a failed authorization
        /// with error code 0.
        /// </summary>
        protected void InitializeDeviceAndChannels()
        {
            try
            {
                GetDeviceSettings();
                if (!Channels.Any())
                    StartFillChannels();
                else
                    InitChannels();
            }
            catch (Exception ex)
            {
                Message = ex.Message;
                OnAuthorizationCompleted(new AuthorizationCompletedEventArgs(this, false, 0, null, false, false));
            }
        }

        protected void StartReconnectAttempts()
        {
            // Stopping first restarts the full interval when a countdown is already running.
            _reconnectTimer.Stop();
            _reconnectTimer.Start();
        }

        public void StartReconnect()
        {
            // Skips while a login is in progress so two logins do not overlap.
            if (Status == DeviceStatuses.Connecting) return; // connection is in progress

            Logout();

            // Existing connections are reused. Logout unsubscribed all of them, so only the first
            // is hooked again to drive the device status, then every connection logs in again.
            if (DeviceConnections.Any())
            {
                DeviceConnections.First().PropertyChanged += ConnectionOnPropertyChanged;
                foreach (var connection in DeviceConnections) connection.StartLogin();
            }
            else
            {
                InitializationCompleted -= DeviceOnInitializationCompleted;
                InitializationCompleted += DeviceOnInitializationCompleted;
                StartLogin();
            }
        }

        public void StartAuthorize(bool performOnlyOneAttempt = false)
        {
            // The connections logged out here are dropped, so the new login is the first one.
            Logout(true);
            // Removing before adding keeps a single subscription across repeated calls.
            InitializationCompleted -= DeviceOnInitializationCompleted;
            InitializationCompleted += DeviceOnInitializationCompleted;
            StartLogin(performOnlyOneAttempt);
        }

        private void DeviceOnInitializationCompleted(object sender, InitializationCompletedEventArgs initializationCompletedEventArgs)
        {
            var device = sender as Device;
            if (device == null)
                return;

            // A channel-fill timeout is reported as a failed authorization that includes expected
            // and filled channel counts.
            if (!initializationCompletedEventArgs.IsSuccessfull)
            {
                OnAuthorizationCompleted(new AuthorizationCompletedEventArgs(this, false, 0,
                    string.Format("Таймаут ожидания заполнения списка каналов устройства: \nожидалось {0} каналов, заполнено {1} каналов", ChannelNum, Channels.Count()), false, false));
                return;
            }
            if (_channelNamesUpdateTimeoutTimer == null)
            {
                _channelNamesUpdateTimeoutTimer = new Timer
                {
                    Interval = 7000 + ChannelNum * 3000,
                    AutoReset = false
                };
                _channelNamesUpdateTimeoutTimer.Elapsed += ChannelNamesUpdateTimeoutTimerOnElapsed;
            }
            _channelNamesUpdateTimeoutTimer.Start();
            device.ChannelNamesUpdated -= DeviceOnChannelNamesUpdated;
            device.ChannelNamesUpdated += DeviceOnChannelNamesUpdated;

            device.StartUpdateChannelNames();
        }

        private void ChannelNamesUpdateTimeoutTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            // On timeout the name-reading thread is aborted and authorization is reported as
            // failed.
            if (_channelUpdateThread != null)
                _channelUpdateThread.Abort();
            OnAuthorizationCompleted(new AuthorizationCompletedEventArgs(this, false, 0, "Таймаут обновления имен каналов устройства", false, false));
        }

        private void DeviceOnChannelNamesUpdated(object sender, EventArgs e)
        {
            // Stops the timeout first so success is not followed by a timeout failure.
            if (_channelNamesUpdateTimeoutTimer != null)
                _channelNamesUpdateTimeoutTimer.Stop();
            OnAuthorizationCompleted(new AuthorizationCompletedEventArgs(this, true, 0, null, false, false));
        }

        /// <summary>
        /// Fires when device authorization completed, no exception produced in case of authorization error
        /// </summary>
        [field: NonSerialized]
        public event EventHandler<AuthorizationCompletedEventArgs> AuthorizationCompleted;

        [field: NonSerialized]
        protected event EventHandler<InitializationCompletedEventArgs> InitializationCompleted;

        [field: NonSerialized]
        public event EventHandler ChannelNamesUpdated;

        protected abstract void GetDeviceSettings();

        protected abstract bool IsAutorizationError(int error);

        protected abstract bool IsDeviceAccountLockedError(int error);

        protected virtual void OnChannelNamesUpdated()
        {
            var handler = ChannelNamesUpdated;

            if (handler != null)
                handler.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnInitializationCompleted(InitializationCompletedEventArgs eventArgs)
        {
            var handler = InitializationCompleted;

            if (handler != null)
                handler(this, eventArgs);
        }

        /// <summary>
        /// Handles the event of authorization completion
        /// </summary>
        /// <param name="authCompletedEventArgs">trivial</param>
        protected virtual void OnAuthorizationCompleted(AuthorizationCompletedEventArgs authCompletedEventArgs)
        {
            var handler = AuthorizationCompleted;

            if (handler != null)
                handler(this, authCompletedEventArgs);
        }
        /// <summary>
        /// Adds the connection to the list under the lock that Logout holds. Handlers are attached
        /// only while the device is not yet initialized, so reserve connections opened afterwards
        /// do not drive the device status and do not rerun initialization.
        /// </summary>
        public DeviceConnection StartLogin(bool performOnlyOneAttempt = false)
        {
            var connection = Factory.CreateConnection(this);
            lock (_deviceInitializationLockObject)
            {
                _deviceConnections.Add(connection);
                if (!_isDeviceInitialized)
                {
                    connection.PropertyChanged += ConnectionOnPropertyChanged;
                    // Removing first keeps one handler per connection when the same connection is
                    // passed again.
                    connection.ConnectionEstablished -= Device_ConnectionEstablished;
                    connection.ConnectionEstablished += Device_ConnectionEstablished;
                    connection.PerformOnlyOneAttempt = performOnlyOneAttempt ? 1 : 0;
                }
            }
            connection.StartLogin();
            return connection;
        }
        private void ConnectionOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            var connection = sender as DeviceConnection;
            if (connection == null)
                return;
            switch (propertyChangedEventArgs.PropertyName)
            {
                case "Status":
                    // A connection reporting Disconnected changes the device status only when
                    // every connection is Disconnected or Connecting, so one dropped reserve
                    // connection does not mark the device down while another is still connected.
                    // Any other status passes straight through.
                    if (connection.Status != DeviceStatuses.Disconnected || DeviceConnections.All(deviceConnection => deviceConnection.Status == DeviceStatuses.Disconnected || deviceConnection.Status == DeviceStatuses.Connecting))
                        Status = connection.Status;
                    break;
                case "Message":
                    Message = connection.Message;
                    break;
            }
        }
        protected void Device_ConnectionEstablished(object sender, EventArgs e)
        {
            var deviceConnection = sender as DeviceConnection;
            if (deviceConnection == null)
                return;
            // Failed login is reported with the SDK error code, classified by the vendor checks
            // for a bad credential and a locked account.
            if (!deviceConnection.IsOnline)
            {
                var authCompletedEventArgs = new AuthorizationCompletedEventArgs(this, false, deviceConnection.Error, deviceConnection.Message, IsAutorizationError(deviceConnection.Error), IsDeviceAccountLockedError(deviceConnection.Error));
                OnAuthorizationCompleted(authCompletedEventArgs);
                return;
            }
            lock (_deviceInitializationLockObject)
            {
                // When already initialized, success is reported at once and initialization does not
                // run again.
                if (_isDeviceInitialized)
                {
                    OnAuthorizationCompleted(new AuthorizationCompletedEventArgs(this, true, 0, null, false, false));
                    return;
                }
                FillDeviceAttributesFromConnectionStructures(deviceConnection);
                deviceConnection.SubscribeToAlarm();
                InitializeDeviceAndChannels();
                _isDeviceInitialized = true;
            }
            // Called outside the lock, after initialization has finished.
            StartCreateReserveConnectionsForAllStreams();
        }

        private void StartCreateReserveConnectionsForAllStreams()
        {
            // Runs only while this is the sole connection, so reserve connections are opened once
            // per login cycle and not again for each reserve that connects.
            if (DeviceConnections.Count() > 1) return;
            // Opens one extra connection for each stream type flagged in ExtraStreamNum, skipping
            // JpgSnapshot and MainStream, which never get a reserve connection here.
            foreach (StreamTypes streamType in Enum.GetValues(typeof(StreamTypes)))
            {
                if (streamType == StreamTypes.JpgSnapshot || streamType == StreamTypes.MainStream) continue;
                if (ExtraStreamNum.HasFlag(streamType))
                {
                    StartLogin();
                }
            }
        }

        protected abstract void FillDeviceAttributesFromConnectionStructures(DeviceConnection deviceConnection);

        private void InitChannels()
        {
            foreach (var channel in Channels)
            {
                var chnl = channel as Channel;
                if (chnl != null) chnl.Init();
            }
            ChannelNamesUpdated -= DeviceOnChannelNamesUpdated;
            ChannelNamesUpdated += DeviceOnChannelNamesUpdated;
            StartUpdateChannelNames();
        }

        /// <summary>
        /// Logout is called without removal, so the connection made here stays in the list unless
        /// it is still connecting.
        /// </summary>
        public void TestConnection()
        {
            Login();
            Logout();
        }

        private void StartFillChannels()
        {
            if (_channelInitializationTimeoutTimer == null)
            {
                _channelInitializationTimeoutTimer = new Timer { Interval = 10000, AutoReset = false };
                _channelInitializationTimeoutTimer.Elapsed += ChannelInitializationTimeoutTimerOnElapsed;
            }
            _channelInitializationTimeoutTimer.Start();

            // ChannelNum here is the count reported by the device. Disabled channels are skipped,
            // and the order index is mapped to the device channel number by the subclass.
            for (var i = 0; i < ChannelNum; i++)
            {
                if (!ChannelIsEnabled(i)) continue;
                var channel = Factory.CreateChannel(this, GetChannelNumberBySuccessionOrder(i), Guid.Empty, StreamTypes.MainStream);
                // The collection is changed on the UI thread, but Init runs at once on the calling
                // thread, possibly before the channel appears in the collection.
                DispatcherHelper.CheckBeginInvokeOnUI(() => _channels.Add(channel));
                channel.Init();
            }

            // Queued after the channel adds, so ChannelNum is overwritten with the number of
            // enabled channels actually added, the timeout timer is stopped, then success is
            // reported.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                ChannelNum = (byte)_channels.Count;
                _channelInitializationTimeoutTimer.Stop();
                OnInitializationCompleted(new InitializationCompletedEventArgs(true));
            });
        }

        protected virtual bool ChannelIsEnabled(int channelNum)
        {
            return true;
        }

        protected virtual int GetChannelNumberBySuccessionOrder(int orderNum)
        {
            return orderNum;
        }

        private void ChannelInitializationTimeoutTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // Reports success only if every expected channel was added within the 10000 ms window.
            OnInitializationCompleted(new InitializationCompletedEventArgs(ChannelNum == Channels.Count()));
        }

        public abstract List<string> GetChannelNames();

        private byte _alarmInPortNum;
        private byte _alarmOutPortNum;
        private byte _channelNum;
        private byte[] _serial;
        private string _message;
      [NonSerialized]
      private Thread _channelUpdateThread;
        public void StartUpdateChannelNames()
        {
            // Names are read on a separate thread named after the IP. If GetChannelNames throws,
            // each channel gets a default name numbered from 0. A returned list must hold at least
            // one name per channel, since ElementAt is indexed by position.
            _channelUpdateThread = new Thread(() =>
            {
                List<string> names;
                try
                {
                    names = GetChannelNames();
                }
                catch
                {
                    names = null;
                }
                // Recounts from the collection so the loop matches the channels actually present.
                ChannelNum = (byte)Channels.Count();
                for (int i = 0; i < ChannelNum; i++)
                {
                    var channel = Channels.ElementAt(i) as Channel;
                    if (channel != null)
                        channel.InitializeChannelNameFromDevice(names != null ? names.ElementAt(i) : (string.Format("Канал {0}", i)));
                }
                OnChannelNamesUpdated();
            })
            { Name = String.Format("device {0} channels update", IP) };
            _channelUpdateThread.Start();
        }

        /// <summary>
        /// This function properly removes device from server, releases all reserved resources 
        /// </summary>
        public void Close()
        {
            // A reconnect pending after a lost link would log the closed device in again.
            _reconnectTimer.Stop();
            Logout();
        }

        #endregion

        #region Authorization

        /// <summary>
        /// Авторизует устройство и создает соответствующий логин в SDK устройства.
        /// </summary>
        /// <returns>Созданный логин от SDK</returns>
        /// <exception cref="LoginException">Произошла ошибка авторизации</exception>
        internal virtual DeviceConnection Login()
        {
            // Synchronous login; the connection is added only after Login returns.
            var connection = Factory.CreateConnection(this);
            connection.Login();
            AddDeviceConnection(connection);
            return connection;
        }

        protected void AddDeviceConnection(DeviceConnection deviceConnection)
        {
            _deviceConnections.Add(deviceConnection);
        }

        /// <summary>
        /// Закрывает соединение с устройством.
        /// </summary>
        public void Logout(bool whetherRemoveConnections = false)
        {
            var removeConnections = whetherRemoveConnections;
            // чтобы не было конфликтов при выполнении Login\Logout в разных потоках
            lock (_deviceInitializationLockObject)
            {
                // Works on a copy so the list can be cleared while iterating.
                var connections = DeviceConnections.ToList();
                // Frame reading on active streams is aborted only while the device is Connected.
                if (Status == DeviceStatuses.Connected)
                    foreach (var channel in Channels)
                        foreach (var stream in channel.Streams.OfType<Stream>().Where(stream=>stream.Status== StreamStatuses.Active))
                            stream.AbortGettingFrameData();
                foreach (var deviceConnection in connections)
                {
                    deviceConnection.StopReconnectAttempts();
                    // A connection still connecting forces the list to be cleared even when
                    // removal was not requested. Only connected, online connections are logged out
                    // through the SDK. Every connection is unsubscribed from status changes and
                    // retries no failed login.
                    if (deviceConnection.Status == DeviceStatuses.Connecting)
                        removeConnections = true;
                    else if (deviceConnection.Status == DeviceStatuses.Connected && deviceConnection.IsOnline)
                    {
                        deviceConnection.Logout();
                        // Reserve and test connections are not subscribed, so each one logged out
                        // drives the device status here, and the last one leaves it Disconnected.
                        ConnectionOnPropertyChanged(deviceConnection, new PropertyChangedEventArgs("Status"));
                    }
                    deviceConnection.PropertyChanged -= ConnectionOnPropertyChanged;
                }
                if (removeConnections) _deviceConnections.Clear();
                // Reset so the next login attaches handlers again in StartLogin and runs full
                // initialization.
                _isDeviceInitialized = false;
            }
        }
        #endregion

        public override string ToString()
        {
            return string.Format("{0}:{1}", IP, Port);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1023:IndexersShouldNotBeMultidimensional")]
        private long _id;
        private DateTime? _additionDate;
        private DateTime? _removalDate;
        private string _ip;
        private int _port;
        private string _userName;
        private string _password;
        private string _name;
        [NonSerialized]
        private Timer _reconnectTimer;
        private bool _isDisconnected;

        public long Id
        {
            get { return _id; }
            internal set { _id = value; }
        }

        public Guid DeviceGuid
        {
            get { return _guid; }
        }

        public DateTime? AdditionDate
        {
            get { return _additionDate; }
            internal set { _additionDate = value; }
        }

        public DateTime? RemovalDate
        {
            get { return _removalDate; }
            internal set { _removalDate = value; }
        }

        public string DeviceId
        {
            get { return IP; }
        }

        [field: NonSerialized]
        public event EventHandler Disconnect;

        protected virtual void OnDisconnect()
        {
            var handler = Disconnect;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        [field: NonSerialized]
        public event EventHandler Reconnect;

        protected virtual void OnReconnect()
        {
            var handler = Reconnect;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        [field: NonSerialized]
        public event EventHandler VideoStreamLost;

        /// <summary>
        /// The stream, not the device, is passed as sender.
        /// </summary>
        protected internal virtual void OnVideoStreamLost(IStream sender)
        {
            var handler = VideoStreamLost;
            if (handler != null)
                handler(sender, EventArgs.Empty);
        }

        [field: NonSerialized]
        public event EventHandler VideoStreamRecovery;

        /// <summary>
        /// The stream, not the device, is passed as sender.
        /// </summary>
        protected internal virtual void OnVideoStreamRecovery(IStream sender)
        {
            var handler = VideoStreamRecovery;
            if (handler != null) handler(sender, EventArgs.Empty);
        }

        [field: NonSerialized]
        public event EventHandler<DeviceStatusChangedEventArgs> DeviceStatusChanged;

        protected virtual void OnDeviceStatusChanged(DeviceStatusChangedEventArgs deviceStatusChangedEventArgs)
        {
            var handler = DeviceStatusChanged;
            if (handler != null) handler(this, deviceStatusChangedEventArgs);
        }

        public string Message
        {
            get { return _message; }
            protected set
            {
                _message = value;
                DispatcherHelper.CheckBeginInvokeOnUI(() => OnPropertyChanged("Message"));
            }
        }
        #region [INotifyPropertyChanged implementation]

        /// <summary>
        /// This event fires when value of any object member has changed.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies subscribers that data model has been changed.
        /// </summary>
        /// <param name="propertyName">Name of changed data member.</param>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region Autoreconnect on connection lost

        protected bool IsDisconnected
        {
            get { return _isDisconnected; }
            set
            {
                _isDisconnected = value;
            }
        }
        #endregion

    }
}
