/*
 * Abstract factory that each vendor subclasses to create its device, channel, connection, stream,
 * record-file info and playback record objects, and to expose its SDK implementor. This lets
 * shared code build vendor objects without naming vendor types.
 */
namespace Entities.DeviceOriented
{
    using System;

    /// <summary>
    /// Фабрика вендор-специфичных объектов.
    /// </summary>
    public abstract class VendorFactory
    {
        protected VendorFactory()
        {
        }

        /// <summary>
        /// Возвращает объект, через который осуществляется непосредственное взаимодействие с SDK вендора.
        /// </summary>
        internal abstract SdkImplementor Imp { get; }

        internal abstract Device CreateDevice(string ipAddress, int port, string userName, string password, Guid guid);

        internal abstract Channel CreateChannel(Device device, int channelNumber, Guid guid, StreamTypes recordStreamType, string nameStoredInDatabase = null);

        internal abstract DeviceConnection CreateConnection(Device device);

        internal abstract Stream CreateStream(Channel channel, StreamTypes streamType);

        /// <summary>
        /// Takes the SDK record struct as object; the vendor factory in this code returns null when
        /// it is not the expected struct type.
        /// </summary>
        internal abstract INetRecordFileInfo CreateNetRecordFileInfo(object netRecordFileInfoObject);

        internal abstract PlayBackDeviceRecord CreatePlayBackDeviceRecord(INetRecordFileInfo netRecordFileInfo, Channel coupledChannel);
    }
}
