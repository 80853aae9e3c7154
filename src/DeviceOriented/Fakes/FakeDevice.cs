/*
 * FakeDevice stands in for a real device by answering every query with fixed values: a loopback
 * address, port 65535, fixed credentials, a Connected status and three fake channels. Most setters
 * discard what they are given, so reads never change. Only Name and Mac keep assigned values, and
 * Name is the single piece of state held in a backing field. Authorize, TestConnection and Close
 * return at once, so flows that call them complete without any network work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;
using Entities.Annotations;

namespace Entities.DeviceOriented.Fakes
{
    /// <summary>
    /// This object is intended for test needs, only.
    /// </summary>
    public class FakeDevice : IDevice, INotifyPropertyChanged
    {
        /// <summary>
        /// Each instance starts with its own GUID text as its name, so a list of several fakes
        /// shows distinct names until Name is assigned.
        /// </summary>
        private string _name = Guid.NewGuid().ToString();
        #region Implementation of IDevice
        public API.Vendor Vendor { get; private set; }
        /// <summary>
        /// The setter is empty, so assigning IP has no effect and reads keep returning the loopback
        /// address.
        /// </summary>
        public string IP
        {
            get
            {
                return "127.0.0.1";
            }
            set
            {
            }
        }

        public string Mac { get; set; }
        /// <summary>
        /// Port reports the highest 16-bit port number, and writes are ignored.
        /// </summary>
        public int Port
        {
            get
            {
                return 65535;
            }
            set
            {
            }
        }
        public string UserName
        {
            get
            {
                return "Admin";
            }
            set
            {
            }
        }
        public string Password
        {
            get
            {
                return "fake_password";
            }
            set
            {
            }
        }
        public string DeviceId
        {
            get
            {
                return "eeffeeff00aa";
            }
        }
        /// <summary>
        /// Status always reads Connected, and the private setter discards its value.
        /// </summary>
        public DeviceStatuses Status
        {
            get
            {
                return DeviceStatuses.Connected;
            }
            private set
            {
            }
        }

        /// <summary>
        /// Authorize does nothing and never throws, so callers treat the fake as authorized at
        /// once.
        /// </summary>
        public void Authorize()
        {
        }
        public void TestConnection()
        {
        }

        /// <summary>
        /// Each read builds a new collection of new FakeChannel objects. Changes made to channels
        /// from one read, such as renaming, are not seen on the next read, and reference checks
        /// between reads fail.
        /// </summary>
        public IEnumerable<IChannel> Channels
        {
            get
            {
                return 
                    new ObservableCollection<IChannel>
                    {
                        new FakeChannel {Name = "Ch #1"},  
                        new FakeChannel {Name = "Ch #2"}, 
                        new FakeChannel {Name = "Ch #3"}
                    };
            }
        }

        public void Close()
        {
        }

        #region IDevice members
        #region Implementation of IDevice
        public void StartAuthorize(bool performOnlyOneAttempt)
        {
            throw new NotImplementedException();
        }

        public event EventHandler<AuthorizationCompletedEventArgs> AuthorizationCompleted;

        public event EventHandler<InitializationCompletedEventArgs> InitializationCompleted;

        public void Logout(bool whetherRemoveConnections)
        {
            throw new NotImplementedException();
        }

        public void StartUpdateChannelNames()
        {
            throw new NotImplementedException();
        }

        public event EventHandler ChannelNamesUpdated;

        public event EventHandler<DeviceStatusChangedEventArgs> DeviceStatusChanged;
        #endregion
        #endregion

        #region Public properties.
            // Device type from the device's perspective.
            public DeviceTypes DeviceType { get { return DeviceTypes.Other; } }
            /// <summary>
            /// Both alarm port counts are zero, so loops over alarm inputs or outputs run no
            /// iterations.
            /// </summary>
            public byte AlarmInPortNum { get { return 0; } }
            public byte AlarmOutPortNum { get { return 0; } }
            public byte ChannelNum { get { return 1; } }
            /// <summary>
            /// A new array is built on every read, so a caller may change the returned bytes
            /// without affecting later reads.
            /// </summary>
            public byte[] Serial { get { return new byte[] {49, 49, 49, 49, 49, 49, 49, 49, 49, 49}; } }
            // Device Name. User defined.
            public string Name
            {
                get { return _name; }
                // The value is stored without raising PropertyChanged, so bound views are not told
                // about the change.
                set
                {
                      _name = value;
                }
            }
            public string ModelName { get { return ""; } }
            public bool PtzEnabled { get; private set; }
        #endregion

        #region The rest.

        /// <summary>
        /// These private setters are never called here, so the values stay at their defaults:
        /// Guid.Empty, null, false and 0.
        /// </summary>
        public Guid DeviceGuid { get; private set; }
        public string Message { get; private set; }
        public bool HasLocalRecords { get; private set; }
        public long Id { get; private set; }

        #endregion
        #endregion

        #region Implementation of IDevice
        /// <summary>
        /// This is an explicit interface member, reachable only through an IDevice reference, and
        /// it returns a new empty list on each read.
        /// </summary>
        IEnumerable<DeviceConnection> IDevice.DeviceConnections { get { return new List<DeviceConnection>();} }

        #endregion
        #region Implementation of IDevice
        /// <summary>
        /// Factory, AdditionDate and RemovalDate are never assigned, so they stay null.
        /// </summary>
        public VendorFactory Factory { get; private set; }
        public StreamTypes ExtraStreamNum { get; private set; }
        public DateTime? AdditionDate { get; private set; }
        public DateTime? RemovalDate { get; private set; }
        #region Implementation of IDevice
        public DeviceConnection StartLogin(bool performOnlyOneAttempt = false)
        {
            throw new NotImplementedException();
        }

        public List<string> GetChannelNames()
        {
            throw new NotImplementedException();
        }

        public void StartReconnect()
        {
            throw new NotImplementedException();
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local before the null check means a subscriber that leaves
            // between the check and the call cannot cause a null invocation.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event EventHandler Disconnect;

        public event EventHandler Reconnect;

        public event EventHandler VideoStreamLost;

        public event EventHandler VideoStreamRecovery;

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
        #endregion
    }
}
