using System;
using System.ComponentModel;
using System.Threading;
using Entities.Annotations;
using NLog;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Представление произвольного устройства.
    /// </summary>
    public abstract class DeviceConnection : INotifyPropertyChanged
    {
        private readonly Device _device;

        private System.Threading.Timer _timer;

        private int _isAuthorizationInProgress;
        private DeviceStatuses _status;

        protected abstract SdkImplementor Imp { get; }

        /// <summary>
        /// Показывает, подключено ли устройство. После выполнения
        /// StartLogin может измениться не сразу, а через запуск
        /// потоков исполнения в sdk.
        /// </summary>
        public abstract bool IsOnline { get; }

        /// <summary>
        /// Код ошибки аутентификации и пришедший с sdk.
        /// </summary>
        public abstract int Error { get; }

        internal abstract object Login();
        protected abstract void LogoutAttempt();
        protected abstract void StartLoginAttempt();
        protected abstract String GetLoginErrorMessage();
        internal abstract void StopLogin();
        /// <summary>
        /// Подписаться на прослушку устройством. Как только устройство будет оффлайн,
        /// метод выполнится заново, не зависимо success это или нет, для того, чтобы дождаться
        /// подключения устройства и запустить прослушку на нем.
        /// Этот метод запускает прослушку в случае, если устройство уже онлайн.
        /// </summary>
        protected abstract void SubscribeToAlarmAttempt();
        protected abstract void UnSubscribeFromAlarmAttempt();

        protected DeviceConnection(Device device)
        {
            _device = device;
            // Due time and period of -1 create the timer disarmed. It is armed only after a failed
            // login.
            _timer = new Timer(TimerConnectionCallback, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Устройство, связанное с этим помощником подключения
        /// </summary>
        internal Device CoupledDevice
        {
            get { return _device; }
        }

        /// <summary>
        /// Доступная для слушателей информация о статусе подключения к устройству
        /// </summary>
        public DeviceStatuses Status
        {
            get { return _status; }
            protected set
            {
                // Setting the same value raises no PropertyChanged.
                if (_status == value)
                    return;
                _status = value;
                OnPropertyChanged("Status");
            }
        }
        
        /// <summary>
        /// Сообщение об ошибке.
        /// </summary>
        public string Message
        {
            get { return GetLoginErrorMessage(); }
            protected set
            {
                _message = value;
                OnPropertyChanged("Message");
            }
        }

        private string _message;

        /// <summary>
        /// Возникает при успешном подключении к устройству. Подразумевается что IsOnline = true
        /// </summary>
        internal event EventHandler ConnectionEstablished;

        protected virtual void OnConnectionEstablished()
        {
            // Copying the handler to a local keeps a concurrent unsubscribe from making it null
            // between the check and the call.
            var handler = ConnectionEstablished;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Количество попыток аутентификации.
        /// </summary>
        public int AuthAttempts
        {
            get { return _authAttempts; }
        }
        
        private int _authAttempts;

        private bool _isListenActive;

        private int _performOnlyOneAttempt;
        /// <summary>
        /// Если равно 0 - отключенное устройство будет пытаться подключиться автоматически.
        /// Если не равно 0 - отключенное устройство не будет подключаться автоматически.
        /// Сделано int для явной работы с потоками, поэтому обязательно необходимо работать 
        /// через специальные методы в .net Thread.Volatile* (и библиотеку параллельного
        /// программирования, которые в такой форме присутствуют только с 4.0)
        /// </summary>
        public int PerformOnlyOneAttempt
        {
            get { return _performOnlyOneAttempt; }
            set { _performOnlyOneAttempt = value; }
        }

        /// <summary>
        /// Выйти из смис.
        /// </summary>
        internal void Logout()
        {
            // Alarm listening is stopped before logging out of the device. A login the device
            // has already dropped refuses this too, and the logout still goes on.
            if (_isListenActive)
            {
                try
                {
                    UnSubscribeFromAlarm();
                }
                catch (Exception)
                {
                }
            }

            try
            {
                LogoutAttempt();
                Status = DeviceStatuses.Disconnected;
            }
            catch (Exception)
            {
                // A failed logout reports NotAvailable instead of Disconnected.
                Status = DeviceStatuses.NotAvailable;
            }   
        }

        /// <summary>
        /// Подключение к устройству через Sdk. Если подключение уже выполняется - ничего не делает
        /// </summary>
        internal void StartLogin()
        {
            // The work runs on the thread pool, so the caller returns before the attempt starts.
            ThreadPool.QueueUserWorkItem(state =>
            {
                // Only one login runs at a time. The flag is cleared only when
                // ConnectionEstablished fires, so until then later StartLogin calls return without
                // doing anything.
                if (Interlocked.Exchange(ref _isAuthorizationInProgress, 1) == 1)
                    return;

                // Disarms any pending retry so the timer cannot start a second login during this
                // one.
                _timer.Change(Timeout.Infinite, Timeout.Infinite);

                Status = DeviceStatuses.Connecting;

                // Removing before adding keeps exactly one handler attached. Without it, every
                // retry would add another copy and ConnectionIsEstablished would run once per
                // earlier login.
                ConnectionEstablished -= ConnectionIsEstablished;
                // Подписываемся на callback, и вызываем его, если прошел запрос на подключении к устройству.
                ConnectionEstablished += ConnectionIsEstablished; 
                // Counted before the attempt starts, since its callback can run before the
                // attempt returns and resets the count after a success.
                _authAttempts++;

                StartLoginAttempt();
            });
        }

        private void ConnectionIsEstablished(object sender, EventArgs eventArgs)
        {
            // Cleared first so the next StartLogin, including one started by the timer, is not
            // rejected.
            Interlocked.Exchange(ref _isAuthorizationInProgress, 0);

            if (!IsOnline)
            {
                Status = DeviceStatuses.NotAvailable;

                // A limit of -1 means unlimited retries. Otherwise retries stop once AuthAttempts
                // reaches the limit. A nonzero PerformOnlyOneAttempt suppresses retries entirely.
                if ((CoupledDevice.MaxReconnectionAttempts == -1 || AuthAttempts < CoupledDevice.MaxReconnectionAttempts)
                    && Thread.VolatileRead(ref _performOnlyOneAttempt) == 0)
                {
                    try
                    {
                        // This is a one-shot timer, with the interval given in seconds. For
                        // example, 5 gives a due time of 5000 ms and no period. Each firing calls
                        // StartLogin again.
                        _timer.Change(CoupledDevice.AuthAttemptInternal * 1000, Timeout.Infinite);
                    }
                    catch (ObjectDisposedException)
                    {
                        // If the timer has been disposed, a new disarmed timer is created and then
                        // armed the same way.
                        _timer = new Timer(TimerConnectionCallback, null, Timeout.Infinite, Timeout.Infinite);
                        _timer.Change(CoupledDevice.AuthAttemptInternal * 1000, Timeout.Infinite);
                    }
                }
            }
            else
            {
                // After a success, the one-attempt flag and the counter are reset, so a later
                // disconnection gets the full retry budget again.
                Thread.VolatileWrite(ref _performOnlyOneAttempt, 0);
                _authAttempts = 0;
            
                Status = DeviceStatuses.Connected;
            }
        }

        private void TimerConnectionCallback(object state)
        {
            StartLogin();
        }

        /// <summary>
        /// Disarms a pending retry of a failed login, so a device logged out is not logged in
        /// again by it.
        /// </summary>
        internal void StopReconnectAttempts()
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Прослушка тревоги через песочницу.
        /// </summary>
        internal void SubscribeToAlarm()
        {
            // The AlarmService subscription is registered first and undone if the SDK attempt
            // throws. The exception is not rethrown, and listening is marked active only after
            // the attempt succeeds.
            Imp.AlarmService.SubscribeDeviceConnection(this);
            try
            {
                SubscribeToAlarmAttempt();
                _isListenActive = true;
            }
            catch
            {
                Imp.AlarmService.UnSubscribeDeviceConnection(this);
            }
        }


        protected void UnSubscribeFromAlarm()
        {
            _isListenActive = false;

            Imp.AlarmService.UnSubscribeDeviceConnection(this);
            UnSubscribeFromAlarmAttempt();
         }

        public event PropertyChangedEventHandler PropertyChanged;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null) 
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
