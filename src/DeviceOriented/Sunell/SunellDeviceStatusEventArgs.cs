/*
 * Immutable notice carrying a device's IP address, port and online flag; SunellDevice compares the
 * IP and port with its own and acts only when IsOnline is false.
 */
using System;

namespace Entities.DeviceOriented.Sunell
{
    internal class SunellDeviceStatusEventArgs : EventArgs
    {
        private readonly string _ipAddress;
        private readonly ushort _port;
        private readonly bool _isOnline;

        public SunellDeviceStatusEventArgs(string ipAddress, ushort port, bool isOnline)
        {
            _ipAddress = ipAddress;
            _port = port;
            _isOnline = isOnline;
        }

        public string IpAddress
        {
            get { return _ipAddress; }
        }

        public ushort Port
        {
            get { return _port; }
        }

        public bool IsOnline
        {
            get { return _isOnline; }
        }
    }
}
