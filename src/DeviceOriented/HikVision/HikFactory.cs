namespace Entities.DeviceOriented.HikVision
{
    using System;
    using SdkWrapper;
    using SdkWrapper.Hik;

    /// <summary>
    ///     Singleton class to create objects related to Hik device.
    /// </summary>
    internal sealed class HikFactory : VendorFactory
    {
        /// <summary>
        /// Private so that the only instance comes from Singleton&lt;HikFactory&gt;.
        /// </summary>
        private HikFactory()
        {
        }

        /// <summary>
        ///     Gets instance of <see cref="HikFactory" />
        /// </summary>
        public static HikFactory Instance
        {
            get { return Singleton<HikFactory>.Instance; }
        }

        /// <summary>
        ///     Gets safe access to device implementation.
        /// </summary>
        internal override SdkImplementor Imp
        {
            // The factory and the connection both use the same HikSdkImplementor singleton, so the
            // SDK is initialized only once.
            get { return HikSdkImplementor.Instance; }
        }

        /// <summary>
        ///     Creates new Hik device.
        /// </summary>
        /// <param name="ipAddress"> IP address </param>
        /// <param name="port"> Port </param>
        /// <param name="userName"> User name </param>
        /// <param name="password"> Password </param>
        /// <param name="guid"> Global identifier </param>
        /// <returns> New object of <see cref="HikDevice" /> — wrap class around Device </returns>
        internal override Device CreateDevice(string ipAddress, int port, string userName, string password, Guid guid)
        {
            // The values are passed through unchanged; this method does not validate them.
            return new HikDevice(ipAddress, port, userName, password, guid);
        }

        /// <summary>
        ///     Creates Hik connection class.
        /// </summary>
        /// <param name="device"> Hik device </param>
        /// <returns> New object of <see cref="HikDeviceConnection" /> — handler of connection with Hik device. </returns>
        internal override DeviceConnection CreateConnection(Device device)
        {
            // Each call builds a new connection, and that connection subscribes to the device's
            // Disconnect and Reconnect events.
            return new HikDeviceConnection(device);
        }

        /// <summary>
        ///     Creates Hik Stream.
        /// </summary>
        /// <param name="channel"> Consumer </param>
        /// <param name="streamType"> Required stream type </param>
        /// <returns> New object of <see cref="HikStream" /> — wrap class around  camera-generated stream. </returns>
        internal override Stream CreateStream(Channel channel, StreamTypes streamType)
        {
            return new HikStream(channel, streamType);
        }

        /// <summary>
        ///     Creates new Hik channel.
        /// </summary>
        /// <param name="device"> Channel </param>
        /// <param name="channelNumber"> Channel number </param>
        /// <param name="guid"> Channel's global identifier </param>
        /// <param name="recordStreamType"> Video stream type settings used to write video to storage </param>
        /// <param name="nameStoredInDatabase"> Channel name </param>
        /// <returns> New object of <see cref="HikChannel" /> — Hik camera's channel. </returns>
        internal override Channel CreateChannel(Device device, int channelNumber, Guid guid,
            StreamTypes recordStreamType, string nameStoredInDatabase = null)
        {
            // The HikChannel constructor takes the name before the stream type, in a different
            // order from this method's parameters.
            return new HikChannel(device, channelNumber, guid, nameStoredInDatabase, recordStreamType);
        }

        /// <summary>
        ///     Creates new Hik <seealso cref="INetRecordFileInfo" />.
        /// </summary>
        /// <param name="netRecordFileInfoObject">
        ///     netRecordFileInfo object from DVR SDK
        /// </param>
        /// <returns> New object of <see cref="DeviceOriented.Dahua.HikNetRecordFileInfo" />. </returns>
        internal override INetRecordFileInfo CreateNetRecordFileInfo(object netRecordFileInfoObject)
        {
            // The argument arrives as object. Anything other than a boxed NetDvrFindDataV30 gives
            // null instead of an exception, so callers must check for null.
            try
            {
                var netRecordFile = (NetDvrFindDataV30)netRecordFileInfoObject;
                return new Dahua.HikNetRecordFileInfo(netRecordFile);
            }
            catch (InvalidCastException)
            {
                return null;
            }
        }

        /// <summary>
        ///     Creates new <see cref="DeviceOriented.Dahua.HikPlayBackDeviceRecord" />.
        /// </summary>
        /// <param name="netRecordFileInfo"> NetRecordFileInfo object from DVR SDK </param>
        /// <returns> New object of <see cref="DeviceOriented.Dahua.HikPlayBackDeviceRecord" />. </returns>
        internal override PlayBackDeviceRecord CreatePlayBackDeviceRecord(INetRecordFileInfo netRecordFileInfo,
            Channel coupledChannel)
        {
            // The Hik record types are declared in the Dahua namespace; here they get the Hik file
            // info and channel unchanged.
            return new Dahua.HikPlayBackDeviceRecord(netRecordFileInfo, coupledChannel);
        }
    }
}
