/*
 * Event data that reports whether an initialization finished successfully, fixed when the event is
 * created.
 */
using System;

namespace Entities.DeviceOriented
{
    public class InitializationCompletedEventArgs : EventArgs
    {
        private readonly bool _isSuccessfull;
        public InitializationCompletedEventArgs(bool isSuccessfull)
        {
            _isSuccessfull = isSuccessfull;
        }
        public bool IsSuccessfull
        {
            get { return _isSuccessfull; }
        }
    }
}
