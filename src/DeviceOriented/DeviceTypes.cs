namespace Entities.DeviceOriented
{
    /// <summary>
    /// Типы устройств
    /// </summary>
    public enum DeviceTypes
    {
        /// <summary>
        /// The values are numbered from 1, not 0, so default(DeviceTypes) is 0 and matches no named
        /// member. Values from Ipc on are hexadecimal codes; they must keep their numbers, since
        /// other code may compare them.
        /// </summary>
        Other = 1,

        /// <summary>
        /// Сетевая видеокамера торговой марки Hikvision (поддерживается).
        /// </summary>
        Ipc = 0x02,

        /// <summary>
        /// Видеорегистратор.
        /// </summary>
        Dvr = 0x03,

        /// <summary>
        /// Сетевой видеорегистратор.
        /// </summary>
        Nvr = 0x04,

        /// <summary>
        /// Сетевая видеостанция хранения.
        /// </summary>
        Nvs = 0x05,

        /// <summary>
        /// Сетевой видеодекодер.
        /// </summary>
        Nvd = 0x06,

        /// <summary>
        /// Сервер хранения.
        /// </summary>
        Svr = 0x07,

        /// <summary>
        /// ПК сетевого видеорегистратора.
        /// </summary>
        PcNvr = 0x08,

        /// <summary>
        /// Гибридный видеорегистратор (поддерживается).
        /// </summary>
        HDvr = 0x09,

        /// <summary>
        /// Цифровая станция видеонаблюдения.
        /// </summary>
        Dvs = 0x0A
    }
}
