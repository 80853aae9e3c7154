/*
 * Single shared factory that builds the Sunell device, connection, stream and channel types. Each
 * create method returns a new instance and passes its arguments straight to the constructor. Imp
 * ties the factory to the same SunellSdkImplementor singleton that the device, connection and
 * channel use.
 */
using System;

namespace Entities.DeviceOriented.Sunell
{
    /// <summary>
    /// Фабрика для создания экземпляра SunellDevice, SunellStream и др.
    /// </summary>
    internal sealed class SunellFactory : VendorFactory
    {
        private SunellFactory()
        {
        }

        public static SunellFactory Instance
        {
            get { return Singleton<SunellFactory>.Instance; }
        }

        internal override SdkImplementor Imp
        {
            get { return SunellSdkImplementor.Instance; }
        }

        internal override Device CreateDevice(string ipAddress, int port, string userName, string password, Guid guid)
        {
            return new SunellDevice(ipAddress, port, userName, password, guid);
        }

        internal override DeviceConnection CreateConnection(Device device)
        {
            return new SunellDeviceConnection(device);
        }

        internal override Stream CreateStream(Channel channel, StreamTypes streamType)
        {
            return new SunellStream(channel, streamType);
        }

        /// <summary>
        /// The channel constructor takes the name before the record stream type, the reverse of
        /// this method's order, so the two are passed in swapped positions; a null name is passed
        /// on as is.
        /// </summary>
        internal override Channel CreateChannel(Device device, int channelNumber, Guid guid, StreamTypes recordStreamType, string nameStoredInDatabase = null)
        {
            return new SunellChannel(device, channelNumber, guid, nameStoredInDatabase, recordStreamType);
        }

        internal override INetRecordFileInfo CreateNetRecordFileInfo(object netRecordFileInfoObject)
        {
            throw new NotImplementedException();
        }

        internal override PlayBackDeviceRecord CreatePlayBackDeviceRecord(INetRecordFileInfo netRecordFileInfo, Channel coupledChannel)
        {
            throw new NotImplementedException();
        }
    }
}
