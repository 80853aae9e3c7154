/*
 * Contract for device discovery: start or stop a search, get NewDevice events, and build an
 * IDevice from search info.
 */
namespace Entities.DeviceOriented {
  public interface IDeviceSearch {
    void StartSearchDevices();
    void StopSearchDevices();
    event System.EventHandler<SearchDevicesEventArgs> NewDevice;
    IDevice GetDevice(DeviceSearchInfo deviceSearchInfo);
  }
}
