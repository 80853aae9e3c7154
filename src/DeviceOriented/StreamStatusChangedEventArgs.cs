using System;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Аргументы для события, возникающего при изменении статуса видеопотока
    /// </summary>
    public class StreamStatusChangedEventArgs : EventArgs
    {
        private readonly StreamStatuses _streamStatus;
        private readonly StreamStatuses _oldStatus;
        private readonly string _message;

        /// <summary>
        /// message is optional and may be null when the status change has no explanation.
        /// </summary>
        public StreamStatusChangedEventArgs(StreamStatuses streamStatus, StreamStatuses oldStatus, string message = null)
        {
            _streamStatus = streamStatus;
            _oldStatus = oldStatus;
            _message = message;
        }

        /// <summary>
        /// Optional explanation of the change. It can be null.
        /// </summary>
        public string Message
        {
            get { return _message; }
        }

        /// <summary>
        /// Новый статус видеопотока
        /// </summary>
        public StreamStatuses StreamStatus { get { return _streamStatus; } }

        /// <summary>
        /// Предыдущий статус видеопотока
        /// </summary>
        public StreamStatuses OldStatus { get { return _oldStatus; } }
    }
}
