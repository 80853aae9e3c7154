/*
 * Event data holding a single timestamp, set once in the constructor and read back through
 * DateTime.
 */
using System;

namespace Entities.DeviceOriented
{
    public sealed class FrameInfoEventArgs : EventArgs
    {
        private readonly DateTime _dateTime;

        public FrameInfoEventArgs(DateTime dateTime)
        {
            _dateTime = dateTime;
        }

        public DateTime DateTime { get { return _dateTime; } }
    }
}
