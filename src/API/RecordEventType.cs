namespace API
{
    /// <summary>
    /// Причина формирования записи на устройстве
    /// </summary>
    public enum RecordEventType
    {
        Unknown,
        Record,
        Timer,
        Manual,
        Alarm,
        Sensor
    }
}
