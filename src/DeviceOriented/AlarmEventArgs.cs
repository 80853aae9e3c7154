using System;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Описывает произошедшее тревожное событие с Видеорегистратором
    /// </summary>
    public abstract class AlarmEventArgs : EventArgs
    {
        private readonly bool _isAutoStop;
        private readonly bool _isActive;
        private readonly DateTime _dateTime;
        
        /// <summary>
        /// Источник события. Для видеотриггера - номер канала, для событий о потере видеосигнала - "-1в, для иных - информация о расположении входа.
        /// При наступлении события "нет жесткого диска" - то строка TFS
        /// </summary>
        public abstract string Source { get; }

        /// <summary>
        /// Тип тревожного события
        /// </summary>
        public abstract AlarmEventType AlarmEventType { get; }

        /// <summary>
        /// A default event is not auto-stopped.
        /// </summary>
        protected AlarmEventArgs(bool isActive, DateTime? dateTime = null) : this(false, isActive, dateTime)
        {
        }

        protected AlarmEventArgs(bool isAutoStop, bool isActive, DateTime? dateTime = null)
        {
            _isAutoStop = isAutoStop;
            _isActive = isActive;
            // With no time given, the local time of creation is used.
            _dateTime = dateTime ?? DateTime.Now;
        }

        /// <summary>
        /// Событие активное
        /// </summary>
        public bool IsActive
        {
            get { return _isActive; }
        }

        /// <summary>
        /// Автоматическое завершение (как например в завершении события "нет жесткого диска"). Всегда inActive
        /// </summary>
        public bool IsAutoStop
        {
            get { return _isAutoStop; }
        }

        /// <summary>
        /// Время происхождения события
        /// </summary>
        public DateTime DateTime
        {
            get { return _dateTime; }
        }

        /// <summary>
        /// Уникальный ключ события
        /// </summary>
        public Int64 Id { get; set; }
    }
}
