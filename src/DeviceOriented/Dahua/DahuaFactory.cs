namespace Entities.DeviceOriented.Dahua
{
    using System;
    using SdkWrapper;
    using SdkWrapper.Dahua;

    /// <summary>
    /// Фабрика вендор-специфичных объектов для Далюа.
    /// </summary>
    internal sealed class DahuaFactory : VendorFactory
    {
        private DahuaFactory()
        {
        }

        /// <summary>
        /// One shared factory per process.
        /// </summary>
        public static DahuaFactory Instance
        {
            get { return Singleton<DahuaFactory>.Instance; }
        }

        /// <summary>
        /// Возвращает объект, через который осуществляется непосредственное взаимодействие с SDK вендора.
        /// </summary>
        internal override SdkImplementor Imp
        {
            get { return DahuaSdkImplementor.Instance; }
        }

        /// <summary>
        /// Создает и возвращает экземпляр типа DahuaDevice.
        /// </summary>
        /// <param name="ipAddress">Адрес устройства.</param>
        /// <param name="port">Порт устройства.</param>
        /// <param name="userName">Имя аккаунта устройства.</param>
        /// <param name="password">Пароль аккаунта устройства.</param>
        /// <param name="guid">Глобальный идентификатор устройства.</param>
        /// <returns>Новый созданный объект типа DahuaDevice.</returns>
        internal override Device CreateDevice(string ipAddress, int port, string userName, string password, Guid guid)
        {
            return new DahuaDevice(ipAddress, port, userName, password, guid);
        }

        /// <summary>
        /// Создает и возвращает экземпляр типа DahuaConnection.
        /// </summary>
        /// <param name="device">Устройство, с которым будет связано создаваемое соединение.</param>
        /// <returns>Новый созданный объект типа DahuaConnection.</returns>
        internal override DeviceConnection CreateConnection(Device device)
        {
            return new DahuaDeviceConnection(device);
        }

        /// <summary>
        /// Создает и возвращает экземпляр типа DahuaStream.
        /// </summary>
        /// <param name="channel">Устройство, с которым будет связан создаваемый поток.</param>
        /// <param name="streamType">Тип создаваемого потока.</param>
        /// <returns>Новый созданный объект типа DahuaStream.</returns>
        internal override Stream CreateStream(Channel channel, StreamTypes streamType)
        {
            return new DahuaStream(channel, streamType);
        }

        /// <summary>
        /// Создает и возвращает экземпляр типа DahuaChannel.
        /// </summary>
        /// <param name="device">Устройство, с которым будет связан создаваемый канал.</param>
        /// <param name="channelNumber">Номер создаваемого канала.</param>
        /// <param name="guid">Глобальный идентификатор нового потока.</param>
        /// <param name="recordStreamType">Тип потока для записи.</param>
        /// <param name="nameStoredInDatabase">Имя канала.
        /// <example>"Cam08", если видеокамера одна на канале 023, или "023-1", если на канале их несколько.</example>
        /// <para>Если null, имя будет сгенерировано по формату "Камера 08".</para>
        /// </param>
        /// <returns>Новый созданный объект типа DahuaChannel.</returns>
        internal override Channel CreateChannel(Device device, int channelNumber, Guid guid, StreamTypes recordStreamType, string nameStoredInDatabase = null)
        {
            return new DahuaChannel(device, channelNumber, guid, nameStoredInDatabase, recordStreamType);
        }

        internal override INetRecordFileInfo CreateNetRecordFileInfo(object netRecordFileInfoObject)
        {
            // An object of another type yields null instead of an exception; a null argument also
            // fails the unboxing cast and is not caught as InvalidCastException.
            try
            {
                var netRecordFileInfo = (DhNetRecordFileInfo)netRecordFileInfoObject;
                return new DahuaNetRecordFileInfo(netRecordFileInfo);
            }
            catch (InvalidCastException)
            {
                return null;
            }
        }

        internal override PlayBackDeviceRecord CreatePlayBackDeviceRecord(INetRecordFileInfo netRecordFileInfo, Channel coupledChannel)
        {
            return new DahuaPlayBackDeviceRecord(netRecordFileInfo, coupledChannel);
        }
    }
}
