using System;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Типы потоков
    /// </summary>
    [Flags]
    public enum StreamTypes : uint
    {
        /// <summary>
        /// Основной
        /// </summary>
        MainStream = 0x01,

        /// <summary>
        /// Первый дополнительный
        /// </summary>
        ExtraStream1 = 0x02,

        /// <summary>
        /// Второй дополнительный
        /// </summary>
        ExtraStream2 = 0x04,

        /// <summary>
        /// Третий дополнительный
        /// </summary>
        ExtraStream3 = 0x08,

        /// <summary>
        /// Снимок
        /// </summary>
        JpgSnapshot = 0x10
    }
}
