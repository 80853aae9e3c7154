/*
 * Event data carrying one DeviceSearchInfo, which is set once in the constructor and exposed
 * read-only.
 */
using System;

namespace Entities.DeviceOriented
{
    public sealed class SearchDevicesEventArgs : EventArgs
    {
        private readonly DeviceSearchInfo _deviceSearchInfo;

        public SearchDevicesEventArgs(DeviceSearchInfo deviceSearchInfo)
        {
            _deviceSearchInfo = deviceSearchInfo;
        }

        public DeviceSearchInfo DeviceSearchInfo { get { return _deviceSearchInfo; } }
    }
}
