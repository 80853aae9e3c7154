using System;
using System.ComponentModel;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Обеспечивает поддержку сквозного доступа к RTSP поток.
    /// </summary>
    public class Rtsp : IRtsp, INotifyPropertyChanged
    {
        #region Поля класса.

        /// <summary>
        /// Идентификатор в потоке может меняться.
        /// Guid - для обеспечения независимости от передачи через сеть.
        /// </summary>
        private readonly Guid _guid = Guid.NewGuid();

        #endregion

        #region ID in DB.

        /// <summary>
        /// Уникальный идентификатор в Базе данных (БД).
        /// </summary>
        public Int64 Id { get; set; }

        #endregion

        #region GUID

        /// <summary>
        /// Guid = Globally Unique ID, but not in base (in DB).
        /// </summary>
        /// <summary>
        /// Идентификатор для неизменности ссылок на объект между запусками.
        /// </summary>
        public Guid Guid
        {    
            // The value comes from the field initializer and there is no setter. Every new Rtsp
            // object therefore gets a different Guid, even one built again for the same Id.
            get
            {
                return _guid;
            }
        }
        /// <summary>
        /// Stored as given, with no check against any channel.
        /// </summary>
        public Int64 IdChannel { get; set; }

        #endregion
        #region Автоматически реализуемые свойства

        /// <summary>
        /// RTSP ссылка.
        /// </summary>
        public String Link { get; set; }
        public Int32 Number { get; set; }

        #endregion

        #region Уведомление об изменениях полей класса.

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
