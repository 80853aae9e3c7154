/*
 * Event data that carries a pointer to a frame buffer, that buffer's size and a numeric data type
 * code, all set once at construction and exposed read-only.
 */
using System;

namespace Entities.DeviceOriented
{
    public sealed class FrameDataEventArgs : EventArgs
    {
        private readonly IntPtr _buffer;
        private readonly uint _bufferSize;
        private readonly uint _dataType;

        /// <summary>
        /// DataType is 0 when the caller omits it; only the pointer is stored, so the buffer memory
        /// is neither copied nor freed here.
        /// </summary>
        public FrameDataEventArgs(IntPtr buffer, uint bufferSize, uint dataType = 0)
        {
            _buffer = buffer;
            _bufferSize = bufferSize;
            _dataType = dataType;
        }

        public IntPtr Buffer
        {
            get { return _buffer; }
        }

        public uint BufferSize
        {
            get { return _bufferSize; }
        }

        public uint DataType
        {
            get { return _dataType; }
        }
    }
}
