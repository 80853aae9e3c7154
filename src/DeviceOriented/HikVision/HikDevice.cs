/*
 * Models a Hik recorder on top of the base Device. It fills channel counts, serial and stream
 * flags from the SDK login reply. It also reports channels as enabled from the IP parameter
 * configuration, or from a plain index range when that configuration is unavailable. It maps
 * ordinal positions to SDK channel numbers, with analog channels first and IP channels after them.
 * Each instance subscribes to the shared SDK exception event and reacts only to events whose user
 * id and alarm handle match one of its own connections, turning them into status changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SdkWrapper.Hik;
using API;

namespace Entities.DeviceOriented.HikVision
{
    /// <summary>
    /// Carries an SDK exception message type together with the user id and handle it refers to, so
    /// devices can filter on them.
    /// </summary>
    internal class HikDeviceExceptionEventArgs : EventArgs
    {
        private readonly HikExceptionMessageTypes _messageType;
        private readonly int _userId;
        private readonly int _handle;

        public HikDeviceExceptionEventArgs(HikExceptionMessageTypes messageType, int handle, int userId)
        {
            _messageType = messageType;
            _handle = handle;
            _userId = userId;
        }

        public HikExceptionMessageTypes MessageType
        {
            get { return _messageType; }
        }

        public int UserId
        {
            get { return _userId; }
        }

        public int Handle
        {
            get { return _handle; }
        }


    }

    [Serializable]
    public sealed class HikDevice : Device
    {
        private byte _netDeviceType;
        private StreamTypes _extraStreamNum;
        private NetDvrIpParaCfgV40? _ipParaCfg;
        private NetDvrDeviceCfgV40 _deviceCfgV40;
        public HikDevice(string ipAddress, int port, string userName, string password, Guid guid)
            : base(ipAddress, port, userName, password, guid)
        {
            // The handler is attached to the shared implementor, so every device receives every
            // exception event. OnDeviceException filters out the ones that belong to other
            // devices.
            HikSdkImplementor.Instance.DeviceException += OnDeviceException;
        }

        private void OnDeviceException(object sender, HikDeviceExceptionEventArgs hikDeviceExceptionEventArgs)
        {
            if (!DeviceConnections.Any(connection =>
                ((HikDeviceConnection) connection).LoginId == hikDeviceExceptionEventArgs.UserId &&
                ((HikDeviceConnection) connection).AlarmHandle == hikDeviceExceptionEventArgs.Handle))
            {
                return;
            }
            //При переподключении потеря сигнала идёт дважды, надо это обработать
            if ((int) hikDeviceExceptionEventArgs.MessageType == 32774) //сигнал потерян
            {
               // IsDisconnected makes the disconnect handling run once: a repeated lost-signal
               // message does not raise OnDisconnect again.
               if (!IsDisconnected)
               {
                Status = DeviceStatuses.NotAvailable;
                IsDisconnected = true;
                OnDisconnect();
               }

            }
            // The restored-signal message only sets Status when it is not already Connected. It
            // does not raise an event.
            if ((int) hikDeviceExceptionEventArgs.MessageType == 32790  &&   //сигнал восстановился
                Status != DeviceStatuses.Connected)
               {
                Status = DeviceStatuses.Connected;

                // Снятие эвента сигнала потери связи с устройством приведет к получению множества
                // связанных с этой потерей клиентом событий, что не всегда нужно
               }
        }

        protected override SdkImplementor Imp
        {
            get { return HikSdkImplementor.Instance; }
        }

        public override Vendor Vendor
        {
            get { return Vendor.HikVision; }
        }

        public override VendorFactory Factory
        {
            get { return HikFactory.Instance; }
        }

        public override StreamTypes ExtraStreamNum
        {
            get { return _extraStreamNum; }
        }

        public override DeviceTypes DeviceType
        {
            get { return DeviceTypes.Dvr;}
        }

        public override bool PtzEnabled
        {
            get { return false; }
        }

        protected override string GetModelName()
        {
            // The model name is decoded from the configuration cached by GetDeviceSettings, so it
            // stays at the struct's default until that method has run.
            return Imp.BytesToString(_deviceCfgV40.byDevTypeName);
        }

        protected override bool IsAutorizationError(int error)
        {
            // SDK error 1 is treated as an authorization error, and errors 46 and 52 as a locked
            // account.
            return error == 1;
        }

        protected override bool IsDeviceAccountLockedError(int error)
        {
            if (error == 46)
                return true;
            return error == 52;
        }

        protected override void FillDeviceAttributesFromConnectionStructures(DeviceConnection deviceConnection)
        {
            var connect = deviceConnection as HikDeviceConnection;
            if (connect == null)
                return;
            AlarmInPortNum = connect.DeviceInfo.AlarmInPortNum;
            AlarmOutPortNum = connect.DeviceInfo.AlarmOutPortNum;
            // Analog and IP channel counts are added and cast to a byte, so a total above 255
            // wraps.
            ChannelNum = (byte) (connect.DeviceInfo.ChanNum + connect.DeviceInfo.IPChanNum);
            _netDeviceType = connect.DeviceInfo.DVRType;
            Serial = connect.DeviceInfo.SerialNumber;
            // MultiStream is shifted left two bits and the two low bits are always set. For
            // example, MultiStream 1 gives 4 | 1 | 2 = 7.
            _extraStreamNum = (StreamTypes) (uint) (connect.DeviceInfo.MultiStream << 2 | 1 | 2);
        }

        /// <summary>
        /// channelNum is a zero-based position. Without an IP configuration, any index from 0 to
        /// ChannelNum - 1 counts as enabled. Otherwise analog channels come first, then digital
        /// ones. For example, with 4 analog channels and 8 digital ones, position 5 checks
        /// IPDevInfo[1].Enable.
        /// </summary>
        protected override bool ChannelIsEnabled(int channelNum)
        {
            var enabled = false;
            if (_ipParaCfg == null)
            {
                return (channelNum >= 0 && channelNum < ChannelNum); 
            }
            if (channelNum < _ipParaCfg.Value.AChanNum)
            {
                if (_ipParaCfg.Value.AnalogChanEnable[channelNum] > 0)
                    enabled = true;
            }
            else if (channelNum - _ipParaCfg.Value.AChanNum < _ipParaCfg.Value.DChanNum && 
                _ipParaCfg.Value.IPDevInfo[channelNum - _ipParaCfg.Value.AChanNum].Enable > 0)
            {
                enabled = true;
            }
            return enabled;
        }

        protected override int GetChannelNumberBySuccessionOrder(int orderNum)
        {
            // With no connection online the channel number is -1, as for a position out of range.
            var conn = (HikDeviceConnection) DeviceConnections.FirstOrDefault(connection => connection.IsOnline);
            if (conn == null)
                return -1;
            var chanNum = conn.DeviceInfo.ChanNum;
            var ipChanNum = conn.DeviceInfo.IPChanNum;
            var startChan = conn.DeviceInfo.StartChan;
            var startDChan = conn.DeviceInfo.StartDChan;
            var resultChanNum = -1;
            // Positions below chanNum are analog and offset from StartChan. The next ipChanNum
            // positions are offset from StartDChan. Beyond that the result stays -1. For example,
            // with chanNum 4, StartChan 1 and StartDChan 33: position 2 gives 3, position 5 gives
            // 34, and position 12 gives -1.
            if (orderNum < chanNum)
            {
                resultChanNum = startChan + orderNum;
            }
            else if (orderNum < chanNum + ipChanNum)
            {
                resultChanNum = startDChan + orderNum - chanNum;
            }
            return resultChanNum;
        }

        /// <summary>
        /// Returns one name per channel, in the order of Channels. Any failure, including having no
        /// online connection, yields an empty string for that channel, so the list length always
        /// matches Channels.
        /// </summary>
        public override List<string> GetChannelNames()
        {
            var childList = new List<string>();
            foreach (var channel in Channels)
            {
                string chanName;
                try
                {
                    var chanPicCfg = HikSdkImplementor.Instance.GetChannelSettings(
                        DeviceConnections.First(connection => connection.IsOnline), channel.ChannelNumber);
                    chanName = Imp.BytesToString(chanPicCfg.sChanName);
                }
                catch (Exception)
                {
                    chanName = string.Empty;
                }
                childList.Add(chanName);
            }
            return childList;
        }

        /// <summary>
        /// A failure reading the device configuration propagates to the caller. A failure reading
        /// channel accessibility is only logged and leaves _ipParaCfg unchanged, so it stays null
        /// if never read and ChannelIsEnabled then uses the index range.
        /// </summary>
        protected override void GetDeviceSettings()
        {
            _deviceCfgV40 =
                HikSdkImplementor.Instance.GetDeviceSettings(
                    DeviceConnections.First(connection => connection.IsOnline));
            try
            {
                _ipParaCfg = HikSdkImplementor.Instance.GetChannelsAccessibility(
                    DeviceConnections.First(connection => connection.IsOnline));
            }
            catch (Exception e)
            {
                Logger.Error("Данное устройство {0} выдало ошибку: {1}",IP,e.Message);
            }
        }

        /// <summary>
        /// Creates and logs in a new connection, copies the counts and serial from its reply, and
        /// registers it. Here ChannelNum takes only the analog count, unlike
        /// FillDeviceAttributesFromConnectionStructures.
        /// </summary>
        internal override DeviceConnection Login()
        {
            var connection = Factory.CreateConnection(this);
            var deviceInfo = (DeviceInfoV30) connection.Login();
            AlarmInPortNum = deviceInfo.AlarmInPortNum;
            AlarmOutPortNum = deviceInfo.AlarmOutPortNum;
            ChannelNum = deviceInfo.ChanNum;
            _netDeviceType = deviceInfo.DVRType;
            Serial = deviceInfo.SerialNumber;
            AddDeviceConnection(connection);
            return connection;
        }
    }
}
