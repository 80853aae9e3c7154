using System;
using System.Collections.Generic;
using System.Linq;
using Entities.DeviceOriented.Dahua;
using Entities.DeviceOriented.HikVision;
using Entities.DeviceOriented.Sunell;
using SdkWrapper;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Управление устройствами
    /// </summary>
    public sealed class DeviceManager : Singleton<DeviceManager>, IDeviceSearch
    {
        internal const int DahuaDefaultPort = 37777;
        internal const int HikDefaultPort = 8000;
        internal const int SunellDefaultPort = 30001;
        private const string DefaultUserName = "admin";
        private const string DefaultPassword = "admin";
        /// <summary>
        /// Order matters: it is the fallback order in SearchDevice and the order in which searches
        /// start and stop.
        /// </summary>
        private readonly IEnumerable<VendorFactory> _vendorFactories = new List<VendorFactory>
            {
                DahuaFactory.Instance,
                HikFactory.Instance,
                SunellFactory.Instance
            };


        private DeviceManager() { }

        #region NewDevice event

        /// <summary>
        /// Событие обнаружения нового устройства при поиске
        /// <remarks>Всегда последний в цепочке обработчиков</remarks>
        /// </summary>
        public event EventHandler<SearchDevicesEventArgs> NewDevice;

        #endregion

        public IDevice GetDevice(DeviceSearchInfo deviceSearchInfo)
        {
            Device device;
            // A known factory skips both probing and TestConnection. Without one, every vendor may
            // be tried.
            if (deviceSearchInfo.Factory == null)
            {
                // Если производитель не указан, то перебираем всех
                device = SearchDevice(deviceSearchInfo);
            }
            else
            {
                // Иначе создаем устройсвто из нужной фабрики
                device = CreateDevice(deviceSearchInfo.Factory, deviceSearchInfo);
            }
            return device;
        }

        private Device SearchDevice(DeviceSearchInfo deviceSearchInfo)
        {
            // По исследованиям производится создание устройств в следующей последовательности.
            // 1) Проверка а вендора, исходя из порта, и попытка создания устройства.
            // 2) Если не получается, то проверка вендоров в следующей последовательности: Dahua > HikVision > Sunell.
            // 3) Если первая попытка не получилась, то после неудачи логинимся по унифицированному логину и паролю на всех вендоров
            // 4) После всех неудач - ошибка.
            // Для устройств, добавляемых вручную - срабатывает только пункт 2

            VendorFactory portVendorFactory = null;
            // Any other port leaves no preferred vendor, and all three are tried in list order.
            switch (deviceSearchInfo.Port)
            {
                // ReSharper disable once LocalizableElement
                case HikDefaultPort:
                    portVendorFactory = HikFactory.Instance;
                    break;
                case SunellDefaultPort:
                    portVendorFactory = SunellFactory.Instance;
                    break;
                case DahuaDefaultPort:
                    portVendorFactory = DahuaFactory.Instance;
                    break;
            }
            if (portVendorFactory != null)
            {
                // An authentication failure ends the whole search at once. Any other wrapper error
                // falls through to the loop, and exceptions outside the wrapper hierarchy
                // propagate unchanged.
                try
                {
                    // Первая попытка
                    return TestManualDevice(portVendorFactory, deviceSearchInfo);
                }
                catch (GarvolixVssSdkWrapperAuthenticationException ex)
                {
                    // Если уже получили ошибку авторизации - вызываем ошибку и выходим из цикла
                    throw new EntitiesDeviceAuthenticationException(ex.Message, ex, deviceSearchInfo.IpAddress, deviceSearchInfo.Port);
                }
                catch (GarvolixVssSdkWrapperException)
                {
                    // Иначе пробуем дальше
                }
            }
            // Except drops the port-based vendor so it is not tried twice. When none was chosen,
            // the list holds only null and nothing is removed. Example: port 8000 tries HikVision
            // first, then Dahua, then Sunell.
            foreach (VendorFactory vendorFactory in _vendorFactories.Except(new List<VendorFactory>{portVendorFactory}))
            {
                // Network and other wrapper errors move on to the next vendor. Authentication
                // errors stop the loop.
                try
                {
                    // В переборе создаем устройство из разных фабрик
                    return TestManualDevice(vendorFactory, deviceSearchInfo);
                }
                catch (GarvolixVssSdkWrapperAuthenticationException ex)
                {
                    // Если уже получили ошибку авторизации - вызываем ошибку и выходим из цикла
                    throw new EntitiesDeviceAuthenticationException(ex.Message, ex, deviceSearchInfo.IpAddress, deviceSearchInfo.Port);
                }
                catch (GarvolixVssSdkWrapperNetworkException)
                {
                }
                catch (GarvolixVssSdkWrapperException)
                {
                }
            }
            // Reached only when every vendor failed with a non-authentication wrapper error.
            throw new EntitiesDeviceNotExistException(deviceSearchInfo.IpAddress, deviceSearchInfo.Port);
        }

        /// <summary>
        /// The device is not connection-tested here, so a wrong address or credentials surface only
        /// when the caller uses it.
        /// </summary>
        private static Device CreateDevice(VendorFactory factory, DeviceSearchInfo deviceSearchInfo)
        {
            return factory.CreateDevice(deviceSearchInfo.IpAddress, deviceSearchInfo.Port, deviceSearchInfo.UserName ?? DefaultUserName, deviceSearchInfo.Password ?? DefaultPassword, Guid.Empty);
        }

        // ReSharper disable once RedundantAssignment
        private static Device TestManualDevice(VendorFactory factory, DeviceSearchInfo deviceSearchInfo)
        {
            // Null credentials fall back to admin/admin. An empty string is passed through as is.
            Device device = factory.CreateDevice(deviceSearchInfo.IpAddress, deviceSearchInfo.Port, deviceSearchInfo.UserName ?? DefaultUserName, deviceSearchInfo.Password ?? DefaultPassword, Guid.Empty);
            device.TestConnection();
            return device;
        }

        public void StartSearchDevices()
        {
            // All vendors report into the same OnNewDevice, so NewDevice receives devices from
            // every vendor.
            foreach (VendorFactory vendorFactory in _vendorFactories)
            {
                vendorFactory.Imp.StartSearchDevices(OnNewDevice);
            }
        }

        public void StopSearchDevices()
        {
            foreach (VendorFactory vendorFactory in _vendorFactories)
            {
                vendorFactory.Imp.StopSearchDevices();
            }
        }

        private void OnNewDevice(SearchDevicesEventArgs e)
        {
            // The local copy means an unsubscribe between the check and the call cannot lead to a
            // call on null.
            EventHandler<SearchDevicesEventArgs> handler = NewDevice;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
