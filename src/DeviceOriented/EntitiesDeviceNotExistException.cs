/*
 * Serializable exception for a device that cannot be found at a given address and port, passing a
 * fixed message with both values to EntitiesDeviceException.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Entities.DeviceOriented
{

    [Serializable]
    public class EntitiesDeviceNotExistException : EntitiesDeviceException
    {
        private const string ExceptionTextMessage = "Устройство не найдено";

        public EntitiesDeviceNotExistException(string address, int portNumber) 
            : base(ExceptionTextMessage, address, portNumber) { }

        public EntitiesDeviceNotExistException(Exception inner, string address, int portNumber)
            : base(ExceptionTextMessage, inner, address, portNumber) { }

        #region Protected members

        /// <summary>
        /// The serialization formatter calls this to rebuild the exception, and it forwards info
        /// and context unchanged to the base type.
        /// </summary>
        [SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        protected EntitiesDeviceNotExistException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }

        #endregion

    }

}
