namespace Entities.DeviceOriented {
  /// <summary>
  /// Типы тревог устройства
  /// </summary>
  public enum DeviceAlarmTypes {
    /// <summary>
    /// Тревога устройства
    /// </summary>
    Alarm = 0,
  }
}
