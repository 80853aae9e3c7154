namespace Entities.DeviceOriented
{
    /// <summary>
    /// Виды тревог
    /// </summary>
    public enum AlarmEventType
    {
        /// <summary>
        /// Тревога датчика срабатывания
        /// </summary>
        AlarmInput = 0x00,

        /// <summary>
        /// Тревога обнаружения движения
        /// </summary>
        MotionDetection = 0x01,

        /// <summary>
        /// Тревога видеопотерь
        /// </summary>
        ExternalClient = 0x02
    }
}
