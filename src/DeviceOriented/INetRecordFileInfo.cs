using System;
using API;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Информация о записи видеоисториии
    /// </summary>
    public interface INetRecordFileInfo
    {
        /// <summary>
        /// Время записи - начало
        /// </summary>
        DateTime StartTime { get; }

        /// <summary>
        /// Время записи - конец
        /// </summary>
        DateTime EndTime { get; }

        /// <summary>
        /// Размер записи (байт)
        /// </summary>
        uint Size { get; }

        /// <summary>
        /// Дополнительное описание
        /// </summary>
        string Description { get; }

        /// <summary>
        /// Причина формирования записи
        /// </summary>
        RecordEventType RecordEventType { get; }
    }
}
