namespace Entities.DeviceOriented.Dahua {
  /// <summary>
  /// Имена методов повторяют PtzTourAction - для упрощения использования в коде
  /// 
  /// Dahua имеет свой перечень номеров команд
  /// </summary>
  internal enum DahuaPtzTourAction
  {
    /// <summary>
    /// Запустить тур
    /// </summary>
    Start = 0x4C,

    /// <summary>
    /// Остановить тур
    /// </summary>
    Stop = 0x60,

    /// <summary>
    /// Начать автосканирование
    /// </summary>
    Auto = 0x63
  }
}
