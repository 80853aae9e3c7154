namespace Entities.DeviceOriented
{
    /// <summary>
    /// Типы тревог канала
    /// </summary>
    public enum ChannelAlarmTypes
    {
        /// <summary>
        /// Обнаружение движения
        /// </summary>
        MotionDetect = 0
    }
}
