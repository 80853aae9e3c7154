/*
 * Represents one camera or recorder reached through the vendor SDK. The constructor subscribes to
 * the shared SDK implementor's disconnect event. A disconnect that matches this device marks it
 * unavailable and starts reconnect attempts. Login creates a connection through the factory,
 * copies the port counts, channel count, serial and device type from the returned info, then
 * registers the connection. GetDeviceSettings loads the system config and production definition
 * from the first online connection, and DeviceType, ExtraStreamNum, GetModelName and PtzEnabled
 * read those cached values.
 */
namespace Entities.DeviceOriented.Dahua
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using API;
    using SdkWrapper;
    using SdkWrapper.Dahua;

    /// <summary>
    /// Класс устройства Далюа.
    /// </summary>
    [Serializable]
    public sealed class DahuaDevice : Device
    {
        /// <summary>
        /// Excluded from serialization, so after deserialization it holds its default value until
        /// GetDeviceSettings fills it again.
        /// </summary>
        [NonSerialized]
        private DhdevSystemAttrCfg _systemAttrCfg;

        /// <summary>
        /// Cached device type. Login and FillDeviceAttributesFromConnectionStructures set it when
        /// the dvrType text parses as a NetDeviceType; otherwise DeviceType takes it from
        /// SystemAttrCfg on first read.
        /// </summary>
        private NetDeviceType? _netDeviceType;

        /// <summary>
        /// Null means the capability has not been queried yet; once set, it is never refreshed for
        /// this object.
        /// </summary>
        private bool? _isJsonParamatersConfigurationEnabled = null;

        /// <summary>
        /// Stays null until a production definition query succeeds, and PtzEnabled treats null as
        /// no PTZ.
        /// </summary>
        private DhProductionDefinition _dhProductionDefinition;

        public DahuaDevice(string ipAddress, int port, string userName, string password, Guid guid)
            : base(ipAddress, port, userName, password, guid)
        {
            // Imp returns the shared SDK implementor singleton, so every device subscribes to the
            // same event and receives every disconnect; the handler filters by address and port.
            var dahuaSdkImplementor = (DahuaSdkImplementor)Imp;
            dahuaSdkImplementor.DeviceDisconnect += OnDeviceDisconnect;
        }

        private void OnDeviceDisconnect(object sender, DahuaDisconnectEventArgs dahuaDisconnectEventArgs)
        {
            // Ip is compared as text, so it must match the IP string exactly. The IsDisconnected
            // check makes a repeated event for the same endpoint do nothing while the flag stays
            // true.
            if (dahuaDisconnectEventArgs.Ip.ToString() == IP &&
                dahuaDisconnectEventArgs.Port == Port &&
                !IsDisconnected)
            {
                Status = DeviceStatuses.NotAvailable;

                // The flag is set before OnDisconnect and StartReconnectAttempts run, so an event
                // raised during those calls fails the guard above.
                IsDisconnected = true;
                OnDisconnect();

                StartReconnectAttempts();
            }
        }

        protected override SdkImplementor Imp
        {
            get { return DahuaSdkImplementor.Instance; }
        }

        public override Vendor Vendor
        {
            get { return Vendor.Dahua; }
        }

        public override VendorFactory Factory
        {
            get { return DahuaFactory.Instance; }
        }

        public override StreamTypes ExtraStreamNum
        {
            // Casts the stream capability field of the cached config straight to StreamTypes, so
            // the value is meaningful only after GetDeviceSettings.
            get { return (StreamTypes)_systemAttrCfg.DspEncodeCap.StreamCap; }
        }

        internal DhdevSystemAttrCfg SystemAttrCfg
        {
            get { return _systemAttrCfg; }
        }

        public bool IsJsonParamatersConfigurationEnabled
        {
            get
            {
                if (_isJsonParamatersConfigurationEnabled.HasValue)
                {
                    return _isJsonParamatersConfigurationEnabled.Value;
                }

                var dahuaSdkImplementor = (DahuaSdkImplementor)Imp;

                // Takes the first registered connection, whether or not it is online.
                var connection = DeviceConnections.FirstOrDefault();
                DhDevEnableInfo dahuaDevAbility = dahuaSdkImplementor.GetDeviceCapacities(connection);

                // Only the flag at index 30 is read. A value of exactly 1 means enabled, any other
                // value means disabled, and the result is cached.
                _isJsonParamatersConfigurationEnabled = dahuaDevAbility.IsFuncEnabled[30] == 1;

                return _isJsonParamatersConfigurationEnabled.Value;
            }
        }

        /// <summary>
        /// Возвращает тип устройства.
        /// </summary>
        public override DeviceTypes DeviceType
        {
            get
            {
                // SystemAttrCfg is consulted only when no type was captured at login; after that
                // the cached value is used even if settings are reloaded.
                if (_netDeviceType == null)
                {
                    _netDeviceType = SystemAttrCfg.netDeviceType;
                }

                // Several SDK types collapse onto one category, e.g. NET_PCNVR_SERIAL maps to Ipc
                // and NET_DVR_MPEG4_16 maps to Dvr. NET_EVS and any unlisted value, including a
                // null cache, give Other.
                switch (_netDeviceType)
                {
                    case NetDeviceType.NET_PCNVD_SERIAL:
                    case NetDeviceType.NET_PCNVR_SERIAL:
                        return DeviceTypes.Ipc;
                    case NetDeviceType.NET_PC_NVR:
                        return DeviceTypes.PcNvr;
                    case NetDeviceType.NET_DVR_H:
                        return DeviceTypes.HDvr;
                    case NetDeviceType.NET_NVD_SERIAL:
                        return DeviceTypes.Nvd;
                    case NetDeviceType.NET_NVR:
                        return DeviceTypes.Nvr;
                    case NetDeviceType.NET_SVR:
                    case NetDeviceType.NET_SVR_BS:
                        return DeviceTypes.Svr;
                    case NetDeviceType.NET_NVS_B:
                    case NetDeviceType.NET_NVS_C:
                    case NetDeviceType.NET_NVS_S:
                    case NetDeviceType.NET_NVS_E:
                    case NetDeviceType.NET_NVS_B_S:
                        return DeviceTypes.Nvs;
                    case NetDeviceType.NET_DVR:
                    case NetDeviceType.NET_DVR_MOBILE:
                    case NetDeviceType.NET_DVR_DVSATA:
                    case NetDeviceType.NET_DVR_N:
                    case NetDeviceType.NET_DVR_LOCALE:
                    case NetDeviceType.NET_DVR_MPEG1_2:
                    case NetDeviceType.NET_DVR_MPEG1_8:
                    case NetDeviceType.NET_DVR_MPEG4_8:
                    case NetDeviceType.NET_DVR_MPEG4_8_NEW:
                    case NetDeviceType.NET_DVR_MPEG4_16:
                    case NetDeviceType.NET_DVR_MPEG4_SX2:
                    case NetDeviceType.NET_DVR_MEPG4_ST2:
                    case NetDeviceType.NET_DVR_MEPG4_SH2:
                    case NetDeviceType.NET_DVR_MEPG4_GB2:
                    case NetDeviceType.NET_DVR_MPEG4_NVSII:
                    case NetDeviceType.NET_DVR_STD_NEW:
                    case NetDeviceType.NET_DVR_DDNS:
                    case NetDeviceType.NET_DVR_DDNS_NEW:
                    case NetDeviceType.NET_NB_SERIAL:
                    case NetDeviceType.NET_LN_SERIAL:
                    case NetDeviceType.NET_BAV_SERIAL:
                    case NetDeviceType.NET_SDIP_SERIAL:
                    case NetDeviceType.NET_WEB_CONTROL:
                        return DeviceTypes.Dvr;
                    case NetDeviceType.NET_EVS:
                    default:
                        return DeviceTypes.Other;
                }
            }
        }

        public override bool PtzEnabled
        {
            get { return _dhProductionDefinition != null && _dhProductionDefinition.bPtz == 1; }
        }

        protected override string GetModelName()
        {
            return Imp.BytesToString(_systemAttrCfg.DevModelType);
        }

        public override List<string> GetChannelNames()
        {
            // First throws InvalidOperationException when no registered connection is online.
            return Imp.GetChannelNames(DeviceConnections.First(connection => connection.IsOnline), ChannelNum);
        }

        /// <summary>
        /// Берет устройству настройки, полученные последний раз с соединения.
        /// </summary>
        protected override void GetDeviceSettings()
        {
            var dahuaConnection = DeviceConnections.First(connection => connection.IsOnline);

            // Assigned before the production query, so a failing query still leaves the system
            // settings freshly loaded.
            _systemAttrCfg = ((DahuaSdkImplementor)Imp).GetDeviceSettings(dahuaConnection);

            try
            {
                _dhProductionDefinition = ((DahuaSdkImplementor)Imp).QueryProductionDefinition(dahuaConnection);
            }
            catch (GarvolixVssSdkWrapperException)
            {
                // The failure is logged and swallowed, and _dhProductionDefinition keeps its
                // previous value.
                Logger.Error("Возникла ошибка при вызове QueryProductionDefinition() для {0} {1}", DeviceType, IP);
            }
        }

        internal override DeviceConnection Login()
        {
            var connection = Factory.CreateConnection(this);

            // The connection's Login returns its info as object; the cast relies on this vendor's
            // connection returning NetDeviceInfo.
            var info = (NetDeviceInfo)connection.Login();

            AlarmInPortNum = info.alarmInPortNum;
            AlarmOutPortNum = info.alarmOutPortNum;
            ChannelNum = info.channelNum;
            NetDeviceType netDeviceType;
            if (Enum.TryParse(info.dvrType.ToString(), out netDeviceType))
            {
                _netDeviceType = netDeviceType;
            }

            Serial = info.serial;

            // The connection is registered whatever the login outcome; its IsOnline tells whether
            // the login id was positive.
            AddDeviceConnection(connection);

            return connection;
        }

        protected override bool IsAutorizationError(int error)
        {
            return error == 1 || error == 2 || error == 6;
        }

        protected override bool IsDeviceAccountLockedError(int error)
        {
            return error == 5;
        }

        protected override void FillDeviceAttributesFromConnectionStructures(DeviceConnection deviceConnection)
        {
            // Connections of other types are ignored and leave all attributes unchanged.
            var dahuaDeviceConnection = deviceConnection as DahuaDeviceConnection;
            if (dahuaDeviceConnection == null)
            {
                return;
            }

            // The byte casts keep only the low 8 bits in the default unchecked context, so a count
            // of 300 would become 44.
            AlarmInPortNum = (byte)dahuaDeviceConnection.NetDeviceInfoEx.alarmInPortNum;
            AlarmOutPortNum = (byte)dahuaDeviceConnection.NetDeviceInfoEx.alarmOutPortNum;
            ChannelNum = (byte)dahuaDeviceConnection.NetDeviceInfoEx.channelNum;
            NetDeviceType netDeviceType;
            if (Enum.TryParse(dahuaDeviceConnection.NetDeviceInfoEx.dvrType.ToString(), out netDeviceType))
            {
                _netDeviceType = netDeviceType;
            }
            Serial = dahuaDeviceConnection.NetDeviceInfoEx.serial;
        }
    }
}
