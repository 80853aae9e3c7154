namespace Entities.DeviceOriented
{
    /// <summary>
    /// Статусы канала
    /// </summary>
    public enum ChannelStatuses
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
        /// Ошибка (отказ)
        /// </summary>
        Fault = 2,

        /// <summary>
        /// Попытка получить видео
        /// </summary>
        AttemptingToGetVideo = 3,

        /// <summary>
        /// Удален
        /// </summary>
        Removed = 4
    }
}
