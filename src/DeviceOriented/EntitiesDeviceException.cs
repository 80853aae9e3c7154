/*
 * Exception for device errors that remembers the device address and port and appends them to the
 * message. It carries both values through binary serialization.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Exception thrown when the device returns an error code.
    /// </summary>
    [Serializable]
    public class EntitiesDeviceException : EntitiesException
    {
        /// <summary>
        /// Keys under which the two fields are stored in SerializationInfo. The deserializing
        /// constructor must read the same names that GetObjectData writes.
        /// </summary>
        private const string AddressVariableName = "_address";
        private const string PortNumberVariableName = "_portNumber";
        private readonly string _address;
        private readonly int _portNumber;

        public EntitiesDeviceException(string message, string address, int portNumber)
            : base(message)
        {
            _address = address;
            _portNumber = portNumber;
        }

        public EntitiesDeviceException(string message, Exception inner, string address, int portNumber)
            : base(message, inner)
        {
            _address = address;
            _portNumber = portNumber;
        }

        /// <summary>
        /// Restores the address and port after the base has restored the message and inner
        /// exception. A missing key makes the read throw.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        protected EntitiesDeviceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _address = info.GetString(AddressVariableName);
            _portNumber = info.GetInt32(PortNumberVariableName);
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue(AddressVariableName, _address);
            info.AddValue(PortNumberVariableName, _portNumber);
            // The base call is still needed so that the message and inner exception are stored
            // along with the two added fields.
            base.GetObjectData(info, context);
        }

        public string Address
        {
            get { return _address; }
        }

        public int PortNumber
        {
            get { return _portNumber; }
        }

        /// <summary>
        /// Example: a base message of "Login failed" with address "host" and port 8000 gives "Login
        /// failed (host:8000)".
        /// </summary>
        public override string Message
        {
            get { return String.Format("{0} ({1}:{2})", base.Message, Address, PortNumber); }
        }
    }
}
