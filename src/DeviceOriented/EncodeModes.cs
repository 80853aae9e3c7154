namespace Entities.DeviceOriented
{
    /// <summary>
    /// Стандарты кодирования видеопотока
    /// </summary>
    public enum EncodeModes
    {
        /// <summary>
        /// DIVX MPEG4
        /// </summary>
        DivxMpeg4 = 0x00,

        /// <summary>
        /// MS-MPEG4
        /// </summary>
        MsMpeg4 = 0x01,

        /// <summary>
        /// MPEG2
        /// </summary>
        Mpeg2 = 0x02,

        /// <summary>
        /// MPEG1
        /// </summary>
        Mpeg1 = 0x03,

        /// <summary>
        /// H263
        /// </summary>
        H263 = 0x04,

        /// <summary>
        /// MJPG
        /// </summary>
        Mjpg = 0x05,

        /// <summary>
        /// FCC-MPEG4
        /// </summary>
        FccMpeg4 = 0x06,

        /// <summary>
        /// H264(AVC)
        /// </summary>
        H264 = 0x07
    }
}
