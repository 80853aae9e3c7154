/*
 * Sunell device that loads its attributes from two SDK queries in GetDeviceSettings. A summary
 * supplies port counts, channel count, device type, model and serial; the AV stream parameters
 * supply the channel name and the set of extra streams. It watches the SDK-wide DeviceStatusUpdate
 * event only while Connected. On an offline notice for its own IP and port, it marks itself
 * NotAvailable and starts reconnect attempts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Entities.DeviceOriented.Sunell
{
    /// <summary>
    /// Устройство производителя Sunell
    /// </summary>
    [Serializable]
    public sealed class SunellDevice : Device
    {
        /// <summary>
        /// Summary from the last GetDeviceSettings call; GetModelName reads szProductModel from it,
        /// so the struct holds default values until settings have been loaded.
        /// </summary>
        private SdkWrapper.Sunell.DeviceSummaryParam _deviceSummaryParam;
        private DeviceTypes _deviceType;
        private SdkWrapper.Sunell.AllAvStreamParam _allAvStreamParam;
        private StreamTypes _extraStreamNum;

        public SunellDevice(string ipAddress, int port, string userName, string password, Guid guid)
            : base(ipAddress, port, userName, password, guid)
        {
        }

        /// <summary>
        /// The SDK's shared status notices are listened to only while the device is Connected, the
        /// one status they act on, so they do not keep a device that is closed or was never
        /// connected.
        /// </summary>
        protected override void OnDeviceStatusChanged(DeviceStatusChangedEventArgs deviceStatusChangedEventArgs)
        {
            ((SunellSdkImplementor)Imp).DeviceStatusUpdate -= OnDeviceStatusUpdate;
            // The removal just above runs on every status change, and removing a handler that is
            // not attached does nothing, so a repeated Connected status still leaves a single
            // subscription.
            if (deviceStatusChangedEventArgs.DeviceStatus == DeviceStatuses.Connected)
                ((SunellSdkImplementor)Imp).DeviceStatusUpdate += OnDeviceStatusUpdate;
            base.OnDeviceStatusChanged(deviceStatusChangedEventArgs);
        }

        /// <summary>
        /// All Sunell devices share this event, so only notices for this IP and port count. While
        /// IsDisconnected stays set, further offline notices do nothing. Status is set before
        /// OnDisconnect runs, so its handlers already see NotAvailable.
        /// </summary>
        private void OnDeviceStatusUpdate(object sender, SunellDeviceStatusEventArgs sunellDeviceStatusEventArgs)
        {
            if (sunellDeviceStatusEventArgs.IpAddress == IP && sunellDeviceStatusEventArgs.Port == Port)
            {
                if (!sunellDeviceStatusEventArgs.IsOnline && Status == DeviceStatuses.Connected && !IsDisconnected)
                {
                    Status = DeviceStatuses.NotAvailable;

                    IsDisconnected = true;
                    OnDisconnect();
                    StartReconnectAttempts();
                }
            }
        }

        protected override SdkImplementor Imp
        {
            get { return SunellSdkImplementor.Instance; }
        }

        public override API.Vendor Vendor
        {
            get { return API.Vendor.Sunell; }
        }

        public override VendorFactory Factory
        {
            get { return SunellFactory.Instance; }
        }

        public override StreamTypes ExtraStreamNum
        {
            get { return _extraStreamNum; }
        }

        public override DeviceTypes DeviceType
        {
            get { return _deviceType; }
        }

        public override bool PtzEnabled
        {
            get { return false; }
        }

        protected override string GetModelName()
        {
            return _deviceSummaryParam.szProductModel;
        }
        
        protected override bool IsAutorizationError(int error)
        {
            return error == -507 ||
                   error == -508;
        }

        protected override bool IsDeviceAccountLockedError(int error)
        {
            return error == -515;
        }

        protected override void FillDeviceAttributesFromConnectionStructures(DeviceConnection deviceConnection)
        {
        }

        /// <summary>
        /// Возвращает список имен каналов. Поскольку у устройств этого производителя только один канал,
        /// возвращаемое значение представляет собой список, содержащий одну строку
        /// </summary>
        /// <returns>Список имен каналов</returns>
        public override List<string> GetChannelNames()
        {
            try
            {
                // Only the first AV stream's name is used. If the parameters hold no streams, the
                // index throws and the catch returns one empty string, so the list always has one
                // entry.
                return new List<string> { _allAvStreamParam.AvStreamParams[0].szStreamName };
            }
            catch
            {
                return new List<string> { string.Empty };
            }
        }

        /// <summary>
        /// Both SDK queries go through the first online connection, and First throws
        /// InvalidOperationException if none is online.
        /// </summary>
        protected override void GetDeviceSettings()
        {
            _deviceSummaryParam = ((SunellSdkImplementor)Imp).GetDeviceSettings(DeviceConnections.First(connection => connection.IsOnline));
            AlarmInPortNum = (byte)_deviceSummaryParam.nAlarmInNum;
            AlarmOutPortNum = (byte)_deviceSummaryParam.nAlarmOutNum;
            ChannelNum = (byte)_deviceSummaryParam.nCameraNum;
            switch ((int)_deviceSummaryParam.nDeviceType)
            {
                case 2:
                    _deviceType = DeviceTypes.Dvr;
                    break;
                case 3:
                    _deviceType = DeviceTypes.Dvs;
                    break;
                case 5:
                    _deviceType = DeviceTypes.Nvr;
                    break;
                default:
                    _deviceType = DeviceTypes.Ipc;
                    break;
            }
            // The serial is stored as bytes; SunellAlarmService turns it back into a string to
            // match alarm callbacks against deviceID.
            Serial = Imp.StringToBytes(_deviceSummaryParam.szDeviceId);
            _allAvStreamParam = ((SunellSdkImplementor)Imp).GetAllAvStreamParam(DeviceConnections.First(connection => connection.IsOnline));
            if (_allAvStreamParam.StreamNum > 2)
                _allAvStreamParam.StreamNum = 2; // временное решение проблемы с возвращаемыми на DS-5216-HD некорректными данными

            // Sets one flag bit per stream: with StreamNum 2 the loop ORs 1 and 2, giving
            // (StreamTypes)3, and the cap above keeps it to at most two bits.
            for (var i = 0; i < _allAvStreamParam.StreamNum; i++)
                _extraStreamNum |= (StreamTypes)(1 << i);
        }
    }
}
