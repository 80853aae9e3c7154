namespace Entities.DeviceOriented
{
    /// <summary>
    /// Кодеки аудиопотока
    /// </summary>
    public enum AudioEncodeModes
    {
        /// <summary>
        /// G711Alaw
        /// </summary>
        G711A = 0,

        /// <summary>
        /// Raw audio
        /// </summary>
        Pcm = 1,

        /// <summary>
        /// G711Ulaw
        /// </summary>
        G711U = 2,

        /// <summary>
        /// Adaptive Multi-Rate
        /// </summary>
        Amr = 3,

        /// <summary>
        /// Advanced Audio Coding
        /// </summary>
        Aac = 4
    }
}
