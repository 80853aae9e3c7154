/*
 * Root of the library's exceptions: a plain Exception with message, inner and serialization
 * constructors, so one catch clause covers every type derived from it.
 */
using System;
using System.Runtime.Serialization;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Base of the library's own exceptions.
    /// </summary>
    [Serializable]
    public class EntitiesException : Exception
    {
        public EntitiesException(string message)
            : base(message)
        {
        }

        public EntitiesException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected EntitiesException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
