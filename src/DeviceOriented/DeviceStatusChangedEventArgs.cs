/*
 * Event data for a device status change, carrying the new status and the previous one so handlers
 * can react to specific transitions.
 */
using System;

namespace Entities.DeviceOriented
{
    public class DeviceStatusChangedEventArgs : EventArgs
    {
        private readonly DeviceStatuses _deviceStatus;

        /// <summary>
        /// The new status comes first and the old one second.
        /// </summary>
        public DeviceStatusChangedEventArgs(DeviceStatuses deviceStatus, DeviceStatuses oldStatus)
        {
            _deviceStatus = deviceStatus;
            OldStatus = oldStatus;
        }

        public DeviceStatuses DeviceStatus
        {
            get { return _deviceStatus; }
        }

        public DeviceStatuses OldStatus { get; private set; }
    }
}
