/*
 * Holds one SDK session for a device and tracks whether it is online. Login logs in synchronously
 * and keeps the returned login id. StartLoginAttempt begins an asynchronous login whose result
 * arrives in HaveLogin. HaveLogin stores the id, online flag, extended info and error code, then
 * raises OnConnectionEstablished. The login id is then used by logout, alarm listening and
 * ToString.
 */
namespace Entities.DeviceOriented.Dahua
{
    using System;
    using System.Text;
    using SdkWrapper;
    using SdkWrapper.Dahua;

    internal sealed class DahuaDeviceConnection : DeviceConnection
    {
        private int _loginId;

        private NetDeviceInfoEx _netDeviceInfoEx;

        /// <summary>
        /// Held in a field so the delegate passed to the SDK stays reachable as long as this
        /// connection does; it is created once and reused on every attempt.
        /// </summary>
        private FHaveLogin _cbHaveLogin;

        /// <summary>
        /// Идентификатор попытки подключения к устройству.
        /// Он нужен для остановки попытки логина.
        /// </summary>
        private int _startLoginId;

        /// <summary>
        /// Written only by HaveLogin, so a synchronous Login leaves it unchanged.
        /// </summary>
        private int _error;

        private int _bOnline;

        internal DahuaDeviceConnection(Device device)
            : base(device)
        {
        }

        internal int LoginId
        {
            get { return _loginId; }
        }

        protected override SdkImplementor Imp
        {
            get { return DahuaSdkImplementor.Instance; }
        }

        internal NetDeviceInfoEx NetDeviceInfoEx
        {
            get { return _netDeviceInfoEx; }
        }

        public override int Error
        {
            get { return _error; }
        }

        public override bool IsOnline
        {
            get
            {
                // 1 - устройство подключено
                return _bOnline == 1 && Error == 0;
            }
        }

        /// <summary>
        /// Посылает на устройство команду входа с установлением сессии,
        /// а при успешном подключении получает информацию об устройстве. 
        /// </summary>
        internal override object Login()
        {
            NetDeviceInfo netDeviceInfo;

            // The port is narrowed to ushort, so values above 65535 wrap.
            _loginId = ((DahuaSdkImplementor)Imp).Login(CoupledDevice.IP, (ushort)CoupledDevice.Port, CoupledDevice.UserName, CoupledDevice.Password, out netDeviceInfo);

            // Only a positive id counts as success; otherwise _bOnline keeps its previous value.
            if (_loginId > 0)
            {
                _bOnline = 1;
            }

            return netDeviceInfo;
        }

        /// <summary>
        /// Попытка подключиться к устройству завершена (с любой ошибкой)
        /// </summary>
        private void HaveLogin(int loginId, StringBuilder ip, int port, int bOnline, NetDeviceInfoEx netDeviceInfoEx, int error, IntPtr dwUser, IntPtr reserved)
        {
            // All fields are written before OnConnectionEstablished, so handlers read the new
            // state through LoginId, IsOnline and Error.
            _loginId = loginId;

            _bOnline = bOnline;

            _netDeviceInfoEx = netDeviceInfoEx;

            _error = error;

            OnConnectionEstablished();
        }

        /// <summary>
        /// Инициирует попытку Далюа-устройства выйти из сессии.
        /// </summary>
        /// <exception cref="Exception">Неожиданная ошибка при попытке выхода из сессии.</exception>
        protected override void LogoutAttempt()
        {
            // Cleared before the SDK call, so IsOnline reports false even when Logout throws.
            _bOnline = 0;
            try
            {
                Imp.Logout(LoginId);
                _loginId = 0;
            }
            catch (Exception)
            {
                // The handle is cleared when logout throws too, and the exception is rethrown.
                _loginId = 0;
                throw;
            }
        }

        protected override void StartLoginAttempt()
        {
            if (_cbHaveLogin == null)
            {
                _cbHaveLogin = HaveLogin;
            }

            // The returned id is kept so that StopLogin can cancel this attempt.
            _startLoginId = ((DahuaSdkImplementor)Imp).StartLogin(CoupledDevice.IP, (ushort)CoupledDevice.Port, CoupledDevice.UserName, CoupledDevice.Password, _cbHaveLogin);
        }

        protected override string GetLoginErrorMessage()
        {
            return DhClient.GetLoginErrorMessage(Error);
        }

        internal override void StopLogin()
        {
            ((DahuaSdkImplementor)Imp).StopLogin(_startLoginId);
        }

        protected override void SubscribeToAlarmAttempt()
        {
            // Listening uses the current login id, so it needs a completed login.
            DhClient.StartListenEx(LoginId);
        }

        protected override void UnSubscribeFromAlarmAttempt()
        {
            DhClient.StopListen(LoginId);
        }

        public override string ToString()
        {
            return string.Format("{0}={1}", "_loginId", LoginId);
        }
    }
}
