using System;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Класс, передающий аргументы для события завершения авторизации
    /// </summary>
    public class AuthorizationCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="device">Устройство</param>
        /// <param name="isOnline">Статус</param>
        /// <param name="errorCode">Код ошибки</param>
        /// <param name="message">Сообщение об ошибке</param>
        /// <param name="incorrectLoginPassword">Неверный пароль</param>
        /// <param name="deviceAccountLocked">Устройство(учетная запись) заблокировано</param>
        public AuthorizationCompletedEventArgs(IDevice device, bool isOnline, int errorCode = 0, string message = null, bool incorrectLoginPassword = false, bool deviceAccountLocked = false)
        {
            // Only device and isOnline are required; the defaults describe a connection with no
            // error, no message, no bad credentials and no lockout.
            _device = device;
            _isOnline = isOnline;
            _errorCode = errorCode;
            _message = message;
            _incorrectLoginPassword = incorrectLoginPassword;
            _deviceAccountLocked = deviceAccountLocked;
        }

        /// <summary>
        /// Флаг, показывающий, смогло ли устройство подключиться online или нет
        /// </summary>
        private readonly bool _isOnline;

        /// <summary>
        /// Код ошибки
        /// </summary>
        private readonly int _errorCode;

        /// <summary>
        /// Сообщение об ошибке
        /// </summary>
        private readonly string _message;

        /// <summary>
        /// Неверный логин/пароль
        /// </summary>
        private readonly bool _incorrectLoginPassword;

        /// <summary>
        /// учетная запись заблокирована
        /// </summary>
        private readonly bool _deviceAccountLocked;

        /// <summary>
        /// Флаг, показывающий, смогло ли устройство подключиться online или нет
        /// </summary>
        public bool IsOnline
        {
            // True means the device came online, and then the error fields keep their defaults
            // unless the caller set them.
            get { return _isOnline; }
        }

        /// <summary>
        /// Код ошибки
        /// </summary>
        public int ErrorCode
        {
            // Zero is the default when no error code was passed.
            get { return _errorCode; }
        }

        /// <summary>
        /// Сообщение об ошибке
        /// </summary>
        public string Message
        {
            get { return _message; }
        }

        /// <summary>
        /// Неверный пароль или имя
        /// </summary>
        public bool IncorrectLoginPassword
        {
            // Lets a caller tell a bad login or password apart from other failures without parsing
            // ErrorCode.
            get { return _incorrectLoginPassword; }
        }

        /// <summary>
        /// Подключаемое устройство
        /// </summary>
        public IDevice Device
        {
            get { return _device; }
        }

        /// <summary>
        /// учетная запись заблокирована
        /// </summary>
        public bool DeviceAccountLocked
        {
            // Set separately from IncorrectLoginPassword, so both can be read on their own.
            get { return _deviceAccountLocked; }
        }

        /// <summary>
        /// устройство
        /// </summary>
        private readonly IDevice _device;
    }
}
