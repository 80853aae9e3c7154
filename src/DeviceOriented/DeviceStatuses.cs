namespace Entities.DeviceOriented
{
    /// <summary>
    /// Статусы устройства
    /// </summary>
    public enum DeviceStatuses
    {
        /// <summary>
        /// Нет соединения
        /// </summary>
        Disconnected = 0,

        /// <summary>
        /// Соединение
        /// </summary>
        Connecting,

        /// <summary>
        /// Есть соединение
        /// </summary>
        Connected,

        /// <summary>
        /// Не доступен (не авторизация, не верные данные и т.д.)
        /// </summary>
        NotAvailable,

        /// <summary>
        /// Удален
        /// </summary>
        IsRemoved
    }
}
