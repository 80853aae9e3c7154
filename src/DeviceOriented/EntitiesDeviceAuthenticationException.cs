/*
 * Exception raised when a device rejects the login account. It adds nothing of its own and passes
 * the message, inner exception, address and port to EntitiesDeviceException.
 */
using System;
using System.Runtime.Serialization;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// The device refused the account.
    /// </summary>
    [Serializable]
    public class EntitiesDeviceAuthenticationException : EntitiesDeviceException
    {
        public EntitiesDeviceAuthenticationException(string message, Exception inner, string address, int portNumber)
            : base(message, inner, address, portNumber)
        {
        }

        /// <summary>
        /// The serialization constructor that a [Serializable] exception needs to be restored.
        /// </summary>
        protected EntitiesDeviceAuthenticationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
