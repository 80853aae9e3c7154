namespace Entities.DeviceOriented.HikVision
{
    using System;
    using System.Threading;
    using SdkWrapper;
    using SdkWrapper.Hik;

    /// <summary>
    ///     Class representing communication with Hikvision device.
    /// </summary>
    internal sealed class HikDeviceConnection : DeviceConnection
    {
        /// <summary>
        ///     Represents not defined login id (user).
        /// </summary>
        private const int InvalidLoginId = -1;

        /// <summary>
        /// Handle returned by the SDK alarm channel setup for this login; reset to 0 after the
        /// channel is closed.
        /// </summary>
        private int _alarmHandle;

        /// <summary>
        ///     Holds information on device.
        /// </summary>
        private DeviceInfoV30 _deviceInfo;

        /// <summary>
        ///     Holds error message in case of Login() error.
        /// </summary>
        private string _errorMessage;

        /// <summary>
        ///     Represents login Id for connection with device.
        /// </summary>
        private int _loginId = InvalidLoginId;

        /// <summary>
        ///     Creates instance of <see cref="HikDeviceConnection" />
        /// </summary>
        /// <param name="device"> Setting for device </param>
        internal HikDeviceConnection(Device device)
            : base(device)
        {
            // The connection follows the device's Disconnect and Reconnect events, so Status can
            // change without any login or logout call here.
            device.Disconnect += DeviceOnDisconnect;
            device.Reconnect += DeviceOnReconnect;
        }

        #region Events processing

        /// <summary>
        /// Reconnect only sets the status; the login id and alarm handle stay as they were.
        /// </summary>
        private void DeviceOnReconnect(object sender, EventArgs eventArgs)
        {
            Status = DeviceStatuses.Connected;
        }

        /// <summary>
        /// Disconnect only marks the device unavailable; no logout is made and the login id is
        /// kept.
        /// </summary>
        private void DeviceOnDisconnect(object sender, EventArgs eventArgs)
        {
            Status = DeviceStatuses.NotAvailable;
        }

        #endregion

        #region Properties of connection

        /// <summary>
        ///     Gets login Id (user).
        /// </summary>
        internal int LoginId
        {
            get { return _loginId; }
        }

        /// <summary>
        /// Is 0 until SubscribeToAlarmAttempt runs and again after UnSubscribeFromAlarmAttempt.
        /// </summary>
        public int AlarmHandle
        {
            get { return _alarmHandle; }
        }

        #endregion

        /// <summary>
        ///     Safe access to device implementation. Used to solve SW and HW compatibility problems.
        /// </summary>
        protected override SdkImplementor Imp
        {
            get { return HikSdkImplementor.Instance; }
        }

        /// <summary>
        /// True after a successful login (synchronous or background), false after a
        /// GarvolixVssSdkWrapperException in the background login, and after a logout.
        /// </summary>
        public override bool IsOnline
        {
            get { return _isOnline; }
        }

        /// <summary>
        /// SDK error number from the last failed background login; a later successful login leaves
        /// it unchanged.
        /// </summary>
        public override int Error
        {
            get { return _error; }
        }

        private int _error;
        private bool _isOnline;

        /// <summary>
        ///     Gets device info (model of device, etc.).
        /// </summary>
        internal DeviceInfoV30 DeviceInfo
        {
            get { return _deviceInfo; }
        }

        /// <summary>
        ///     Attempt to login to device.
        /// </summary>
        /// <returns> Device info </returns>
        /// <exception cref="GarvolixVssSdkWrapperException" />
        internal override dynamic Login()
        {
            DeviceInfoV30 deviceInfo;
            // Blocking login on the calling thread. Like StartLoginAttempt, a successful login keeps
            // the device info and marks the connection online.
            _loginId = ((HikSdkImplementor)Imp).Login(CoupledDevice.IP, (ushort)CoupledDevice.Port,
                CoupledDevice.UserName, CoupledDevice.Password, out deviceInfo);
            _deviceInfo = deviceInfo;
            _isOnline = true;
            return deviceInfo;
        }

        /// <summary>
        ///     Disconnects from device.
        /// </summary>
        protected override void LogoutAttempt()
        {
            // The login id is dropped whether the logout succeeds or throws, so it is never used
            // again, nor matched to the SDK's messages for a later login.
            _isOnline = false;
            try
            {
                ((HikSdkImplementor)Imp).Logout(LoginId);
            }
            finally
            {
                _loginId = InvalidLoginId;
            }
        }

        // This thing here because SDK does not seem to be able to make non-blocking access.
        private Thread _loginAttemptThread;

        /// <summary>
        ///     Attempt to login to dome camera in non-blocking way.
        /// </summary>
        protected override void StartLoginAttempt()
        {
            // The login runs on its own thread, so a slow or unreachable device blocks only this
            // thread and not the caller.
            _loginAttemptThread = new Thread(() =>
            {
                try
                {
                    DeviceInfoV30 deviceInfo;
                    // The fields below are written from this worker thread and read from other
                    // threads without locking.
                    _loginId = ((HikSdkImplementor)Imp)
                        .Login(CoupledDevice.IP, (ushort)CoupledDevice.Port, CoupledDevice.UserName,
                            CoupledDevice.Password, out deviceInfo);
                    _deviceInfo = deviceInfo;
                    _isOnline = true;
                }
                catch (GarvolixVssSdkWrapperException exception)
                {
                    _errorMessage = exception.Message;
                    _error = exception.ErrorNumber;
                    _isOnline = false;
                }
                // Raised after both success and failure; handlers need IsOnline and Error to tell
                // which one happened.
                OnConnectionEstablished();
            })
            {
                // The device address in the thread name makes each login thread identifiable while
                // debugging.
                Name = string.Format("StartLoginAttempt to {0}:{1}", CoupledDevice.IP, CoupledDevice.Port)
            };
            _loginAttemptThread.Start();
        }

        /// <summary>
        ///     Gets error messages that was occured during connection attempt.
        /// </summary>
        /// <returns> Error message </returns>
        protected override string GetLoginErrorMessage()
        {
            return _errorMessage;
        }

        /// <summary>
        /// Aborts only a login thread that is still running; a finished or never-started attempt is
        /// left alone.
        /// </summary>
        internal override void StopLogin()
        {
            if (_loginAttemptThread != null && _loginAttemptThread.IsAlive)
            {
                _loginAttemptThread.Abort();
            }
        }

        /// <summary>
        ///     Subscribes to alarms from device.
        /// </summary>
        protected override void SubscribeToAlarmAttempt()
        {
            // Uses the current login id, so alarms must be subscribed only after a successful
            // login.
            _alarmHandle = HikClient.SetupAlarmChan_V30(LoginId);
        }

        /// <summary>
        ///     UnSubscribes from alarms from device.
        /// </summary>
        protected override void UnSubscribeFromAlarmAttempt()
        {
            // Clearing the handle afterwards keeps AlarmHandle from reporting a channel that is
            // already closed.
            HikClient.CloseAlarmChan_V30(_alarmHandle);
            _alarmHandle = 0;
        }

        #region Overrides of Object

        public override string ToString()
        {
            return string.Format("_loginId={0}", LoginId);
        }

        #endregion
    }
}
