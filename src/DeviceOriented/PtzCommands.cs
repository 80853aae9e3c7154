namespace Entities.DeviceOriented {
  /// <summary>
  /// Для команды NET_DVR_PTZControlWithSpeed_Other - управление ПТЗ
  /// </summary>
  public enum PtzDirectionCommand
  {
    /// <summary>
    /// The movement codes 0x00 to 0x03 are separate from the block at 0x20 to 0x2A. They are sent
    /// to the device as they are, so none of these numbers may be changed.
    /// </summary>
    Up = 0x00, // Поворот относительно горизонтали вверх.
    Down = 0x01, // Поворот относительно горизонтали вниз.
    Left = 0x02, // Поворот влево.
    Right = 0x03, // Поворот вправо.
    /// <summary>
    /// The diagonal moves start at 0x20, leaving a gap after Right = 0x03.
    /// </summary>
    LeftUp = 0x20, // Диагональный поворот влево вверх.
    RightUp = 0x21, // Диагональный поворот вправо вверх.
    LeftDown = 0x22, // Диагональный поворот влево вниз.
    RightDown = 0x23, // Диагональный поворот вправо вниз.
    ZoomInc = 0x24, // Зум (увеличение).
    ZoomDec = 0x25, // Зум (отдаление).
    AppertureInc = 0x26, // Увеличение диафрагмы, то есть приближение.
    AppertureDec = 0x27, // Уменьшение диафрагмы, то есть отдаление.
    FocusInc = 0x28, // Увеличение фокуса.
    FocusDec = 0x29, // Уменьшение Фокуса.

    /// <summary>
    /// FastGoTo goes with PtzFastGoTo on IChannel, which takes frame borders and pointer
    /// coordinates instead of a direction.
    /// </summary>
    FastGoTo = 0x2A // Операция управления ПТЗ - перход к координате видимого изображения
  }

  /// <summary>
  /// Команда тура
  /// </summary>
  public enum PtzTourAction
  {
    /// <summary>
    /// Запустить тур
    /// </summary>
    Start = 0,

    /// <summary>
    /// Остановить тур
    /// </summary>
    Stop = 1,

    /// <summary>
    /// Начать автосканирование
    /// </summary>
    Auto = 2
  }
}
