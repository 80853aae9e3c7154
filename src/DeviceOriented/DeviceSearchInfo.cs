/*
 * Holds the connection and discovery details of one device and never changes after construction.
 * The public constructor takes only an address, a port and credentials, with both credentials
 * defaulting to "admin". The internal constructor fills the discovery fields: the vendor factory,
 * device type, serial number, channel counts and MAC address. Each constructor leaves the other's
 * fields at null or zero, so code reading a field must allow for whichever constructor was used.
 */
namespace Entities.DeviceOriented
{
    /// <summary>
    /// Stores basic connection info about a device.
    /// </summary>
    public class DeviceSearchInfo
    {
        private readonly VendorFactory _factory;
        private readonly string _ipAddress;
        private readonly int _port;
        private readonly string _deviceType;
        private readonly string _serialNo;
        private readonly ushort _videoInputCh;
        private readonly ushort _remoteVideoInputCh;
        private readonly ushort _videoOutputCh;
        private readonly ushort _alarmInputCh;
        private readonly ushort _alarmOutputCh;
        private readonly string _macAddress;
        private readonly string _userName;
        private readonly string _password;

        /// <summary>
        /// Public constructor containing the minimum required arguments to receive a connection.
        /// </summary>
        public DeviceSearchInfo(string ipAddress, int port, string userName = "admin", string password = "admin")
        {
            _ipAddress = ipAddress;
            _port = port;
            _userName = userName;
            _password = password;
        }

        /// <summary>
        /// Takes the factory that found the device together with its reported details, but no
        /// credentials, so UserName and Password are null.
        /// </summary>
        internal DeviceSearchInfo(VendorFactory factory, string ipAddress, int port, string deviceType, string serialNo, ushort videoInputCh, ushort remoteVideoInputCh, ushort videoOutputCh, ushort alarmInputCh, ushort alarmOutputCh, string macAddress)
        {
            _factory = factory;
            _ipAddress = ipAddress;
            _port = port;
            _deviceType = deviceType;
            _serialNo = serialNo;
            _videoInputCh = videoInputCh;
            _remoteVideoInputCh = remoteVideoInputCh;
            _videoOutputCh = videoOutputCh;
            _alarmInputCh = alarmInputCh;
            _alarmOutputCh = alarmOutputCh;
            _macAddress = macAddress;
        }

        public string IpAddress
        {
            get { return _ipAddress; }
        }

        public int Port
        {
            get { return _port; }
        }

        public string DeviceType
        {
            get { return _deviceType; }
        }

        public string SerialNo
        {
            get { return _serialNo; }
        }

        public ushort VideoInputCh
        {
            get { return _videoInputCh; }
        }

        public ushort RemoteVideoInputCh
        {
            get { return _remoteVideoInputCh; }
        }

        public ushort VideoOutputCh
        {
            get { return _videoOutputCh; }
        }

        public ushort AlarmInputCh
        {
            get { return _alarmInputCh; }
        }

        public ushort AlarmOutputCh
        {
            get { return _alarmOutputCh; }
        }

        internal VendorFactory Factory
        {
            get { return _factory; }
        }

		public string UserName
		{
			get { return _userName; }
		}

        /// <summary>
        /// Internal, unlike the public UserName, so code outside the assembly cannot read the
        /// password.
        /// </summary>
        internal string Password
        {
            get { return _password; }
        }
        public string MacAddress
        {
            get { return _macAddress; }
        }
    }
}
