namespace Entities.DeviceOriented
{
    /// <summary>
    /// Типы битрейта
    /// </summary>
    public enum BitRateTypes
    {
        /// <summary>
        /// Constant Bitrate
        /// </summary>
        Cbr = 0,

        /// <summary>
        /// Variable Bitrate
        /// </summary>
        Vbr = 1
    }
}
