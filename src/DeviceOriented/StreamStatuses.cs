namespace Entities.DeviceOriented
{
    /// <summary>
    /// Статусы потока
    /// </summary>
    public enum StreamStatuses
    {
        /// <summary>
        /// Не активен
        /// </summary>
        Inactive = 0,

        /// <summary>
        /// Активен
        /// </summary>
        Active = 1,

        /// <summary>
        /// Тайм-аут видеопотока
        /// </summary>
        VideoTimeoutFault = 2,

        /// <summary>
        /// Попытка получить видео
        /// </summary>
        AttemptingToGetVideo = 3,

        /// <summary>
        /// Отключен (подписка была оформлена)
        /// </summary>
        DisconnectedAlreadySubscribed = 4,

        /// <summary>
        /// Отключен (подписки не было)
        /// </summary>
        DisconnectedNonSubscribed = 5
    }
}
