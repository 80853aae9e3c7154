using System;
using System.Threading;

namespace Entities.DeviceOriented.Sunell
{
    /// <summary>
    /// Соединение с устройством производителя Sunell
    /// </summary>
    internal sealed class SunellDeviceConnection : DeviceConnection
    {
        /// <summary>
        /// Handle returned by login. It is 0 when no login has succeeded or after a failed logout.
        /// </summary>
        private int _nHandle;
        private bool _isOnline;
        private string _errorMessage;
        private int _error;
        private Thread _loginAttemptThread;

        /// <summary>
        /// Конструктор соединения
        /// </summary>
        /// <param name="device">Устройство, к которому можно подключиться с помощью этого соединения</param>
        internal SunellDeviceConnection(Device device)
            : base(device)
        {
            // The connection status follows the device's disconnect and reconnect events.
            device.Disconnect += DeviceOnDisconnect;
            device.Reconnect += DeviceOnReconnect;
        }

        private void DeviceOnReconnect(object sender, EventArgs eventArgs)
        {
            Status = DeviceStatuses.Connected;
        }

        private void DeviceOnDisconnect(object sender, EventArgs eventArgs)
        {
            Status = DeviceStatuses.NotAvailable;
        }

        protected override SdkImplementor Imp
        {
            get { return SunellSdkImplementor.Instance; }
        }

        /// <summary>
        /// Возвращает дескриптор соединения, который используется внутренними функциями для различения соединений с устройствами
        /// </summary>
        internal int NHandle
        {
            get { return _nHandle; }
        }

        /// <summary>
        /// Возвращает, находится ли устройство в оперативном состоянии (онлайн), т. е. доступно ли в данный момент для получения от него данных
        /// </summary>
        public override bool IsOnline
        {
            get { return _isOnline; }
        }

        /// <summary>
        /// Возвращает код ошибки последней попытки соединения
        /// </summary>
        public override int Error
        {
            get { return _error; }
        }

        /// <summary>
        /// Функция устанавливает соединение с устройством по переданным ранее параметрам, определяющим проверяемый адрес
        /// </summary>
        /// <returns>Всегда null</returns>
        internal override object Login()
        {
            _nHandle = ((SunellSdkImplementor) Imp).Login(CoupledDevice.IP, (ushort)CoupledDevice.Port, CoupledDevice.UserName, CoupledDevice.Password);
            _isOnline = true;
            return null;
        }

        protected override void LogoutAttempt()
        {
            _isOnline = false;
            try
            {
                Imp.Logout(NHandle);
            }
            catch (Exception)
            {
                // On a failed logout the handle is cleared before rethrowing, so the stale handle
                // is never reused.
                _nHandle = 0;
                throw;
            }
        }

        /// <summary>
        /// Logs in on a background thread. OnConnectionEstablished fires on that thread after both
        /// success and an SDK error. Check IsOnline and Error to tell them apart. Exceptions of
        /// other types escape the thread and skip the notification.
        /// </summary>
        protected override void StartLoginAttempt()
        {
            _loginAttemptThread = new Thread(() =>
                                                 {
                                                     try
                                                     {
                                                         _nHandle = ((SunellSdkImplementor) Imp).Login(CoupledDevice.IP, (ushort) CoupledDevice.Port, CoupledDevice.UserName, CoupledDevice.Password);
                                                         _isOnline = true;
                                                     }
                                                     catch (SdkWrapper.GarvolixVssSdkWrapperException ex)
                                                     {
                                                         _errorMessage = ex.Message;
                                                         _error = ex.ErrorNumber;
                                                         _isOnline = false;
                                                     }
                                                     OnConnectionEstablished();
                                                 })
                                             {
                                                 Name =
                                                     string.Format("StartLoginAttempt to {0}:{1}", CoupledDevice.IP, CoupledDevice.Port)
                                             };
            _loginAttemptThread.Start();
        }

        protected override string GetLoginErrorMessage()
        {
            return _errorMessage;
        }

        /// <summary>
        /// Aborts a login that is still running, so OnConnectionEstablished may never fire for it.
        /// </summary>
        internal override void StopLogin()
        {
            if((_loginAttemptThread!=null) && (_loginAttemptThread.IsAlive))
                _loginAttemptThread.Abort();
        }

        /// <summary>
        /// Формирует подписку на тревожные события, генерируемые данным устройством
        /// </summary>
        protected override void SubscribeToAlarmAttempt()
        {
            ((SunellSdkImplementor)Imp).SubscribeToAlarm(CoupledDevice);
        }

        /// <summary>
        /// Снимает подписку на тревожные события, генерируемые данным устройством
        /// </summary>
        protected override void UnSubscribeFromAlarmAttempt()
        {
            ((SunellSdkImplementor)Imp).UnSubscribeFromAlarm(CoupledDevice);
        }

        public override string ToString()
        {
            return string.Format("_nHandle={0}", NHandle);
        }
    }
}
