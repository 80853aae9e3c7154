// Stand-in for the Sunell part of the wrapper assembly SdkWrapper: SunellClient, the calls of
// the Sunell SDK (CMS handle, login, settings, live stream, online service, alarm center,
// device searcher).
namespace SdkWrapper.Sunell
{
    using System;

    public static class SunellClient
    {
        public static int CmsInit() { throw new NotImplementedException(); }

        public static void CmsUnInit(int cmsHandle) { throw new NotImplementedException(); }

        public static int RemoteNvdInit(string ip, ushort port, string userName, string password) { throw new NotImplementedException(); }

        public static void RemoteSystemOpen(int nHandle) { throw new NotImplementedException(); }

        public static void RemoteSystemClose(int nHandle) { throw new NotImplementedException(); }

        public static void RemoteNvdUnInit(int nHandle) { throw new NotImplementedException(); }

        public static void GetSystemInfo(int nHandle, InetAddr inetAddr, ref DeviceSummaryParam deviceSummaryParam) { throw new NotImplementedException(); }

        public static void GetHostNetwork(int nHandle, ref HostNetworkParam hostNetworkParam) { throw new NotImplementedException(); }

        public static void SetHostNetwork(int nHandle, HostNetworkParam hostNetworkParam) { throw new NotImplementedException(); }

        public static void GetDevicePort(int nHandle, ref DevicePortParam devicePortParam) { throw new NotImplementedException(); }

        public static void SetDevicePort(int nHandle, DevicePortParam devicePortParam) { throw new NotImplementedException(); }

        public static void GetGetAllAvStreamParam(int nHandle, ref AllAvStreamParam allAvStreamParam) { throw new NotImplementedException(); }

        public static void RemoteCamera3SetStreamFormat(int nHandle, SunellStreamFormat streamFormat) { throw new NotImplementedException(); }

        public static void RemoteCamera3SetDefaultStreamId(int nHandle, uint streamId) { throw new NotImplementedException(); }

        public static void RemoteCamera3Open(int nHandle, int mode) { throw new NotImplementedException(); }

        public static void RemoteCamera3StartAudio(int nHandle) { throw new NotImplementedException(); }

        public static void RemoteCamera3StopAudio(int nHandle) { throw new NotImplementedException(); }

        public static void RemoteCamera3SetAvDateCallback(int nHandle, FAvData callback) { throw new NotImplementedException(); }

        public static void RemoteCamera3Close(int nHandle) { throw new NotImplementedException(); }

        public static void DeviceOnlineServiceSetDeviceInfoCallback(int cmsHandle, FDeviceInfoCallBack callback) { throw new NotImplementedException(); }

        public static void DeviceOnlineServiceSetDeviceStateCallback(int cmsHandle, FDeviceStateCallBack callback) { throw new NotImplementedException(); }

        public static void DeviceOnlineServiceSetBroadcastListenAddr(int cmsHandle, string listenAddr) { throw new NotImplementedException(); }

        public static void DeviceOnlineServiceStart(int cmsHandle) { throw new NotImplementedException(); }

        public static void DeviceOnlineServiceStop(int cmsHandle) { throw new NotImplementedException(); }

        public static void AlarmCenter2_setAlarmCallbackExV2(int cmsHandle, FAlarmCallback callback) { throw new NotImplementedException(); }

        public static void AlarmCenter2Open(int cmsHandle) { throw new NotImplementedException(); }

        public static void AlarmCenter2AddDeviceInfo(int cmsHandle, DeviceInfoEx deviceInfoEx) { throw new NotImplementedException(); }

        public static void AlarmCenter2RemoveAll(int cmsHandle) { throw new NotImplementedException(); }

        public static void AlarmCenter2Close(int cmsHandle) { throw new NotImplementedException(); }

        public static void DeviceSearcherSetDeviceFilterFlag(int cmsHandle, byte filter) { throw new NotImplementedException(); }

        public static void DeviceSearcherSetListenAddr(int cmsHandle, string listenAddr) { throw new NotImplementedException(); }

        public static void DeviceSearcherSetDeviceInfoCallback(int cmsHandle, IntPtr callback) { throw new NotImplementedException(); }

        public static void DeviceSearcherStart(int cmsHandle) { throw new NotImplementedException(); }

        public static void DeviceSearcherStop(int cmsHandle) { throw new NotImplementedException(); }
    }
}
