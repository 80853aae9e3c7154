/*
 * Discovers network video devices through the Sunell SDK. The first start creates a CMS handle and
 * registers a native callback that listens on the first local IPv4 address. Every start, including
 * the first, then begins a search on that same handle. Each discovered device's LocalIp is written
 * to the console, and stopping ends the search on the stored handle.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using SdkWrapper.Sunell;

namespace Entities.DeviceOriented.Sunell
{
    public class SunnelDeviceSearcher
    {
        private FSearchDevices _cbSearchDevices;
        private bool _searchListnerIsSet;
        private int _cmsHandle;
        /// <summary>
        /// Holding a GC handle keeps the delegate alive while native code still holds its function
        /// pointer.
        /// </summary>
        private GCHandle _cbSearchDevicesGcHandle;
        private IntPtr _cbSearchDevicesPtr;
        private bool _isCmsHandleSet;
        private int _searchCount;

        /// <summary>
        /// Returns the first IPv4 address the host name resolves to, skipping IPv6 entries, or an
        /// empty string when there is none.
        /// </summary>
        private string GetLocalIpAddress()
        {
            var localIp = "";
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    localIp = ip.ToString();
                    break;
                }
            }
            return localIp;
        }

        public void StartSearchDevices()
        {
            // The handle is created only on the first call, so repeated starts reuse one native
            // session.
            if (!_isCmsHandleSet)
            {
                _cmsHandle = SunellClient.CmsInit();
                _isCmsHandleSet = true;                
            }

            if (!_searchListnerIsSet)
            {
                _searchListnerIsSet = true;
                _cbSearchDevices = SearchDevicesCb;
                SunellClient.DeviceSearcherSetDeviceFilterFlag(_cmsHandle, 0);
                SunellClient.DeviceSearcherSetListenAddr(_cmsHandle, GetLocalIpAddress());
                _cbSearchDevicesGcHandle = GCHandle.Alloc(_cbSearchDevices);
                _cbSearchDevicesPtr = Marshal.GetFunctionPointerForDelegate(_cbSearchDevices);
                SunellClient.DeviceSearcherSetDeviceInfoCallback(_cmsHandle, _cbSearchDevicesPtr);
            }
            // Counts every start, so the log shows #1, #2 and so on across repeated searches.
            Console.WriteLine(@"Before start #{0}", ++_searchCount);
            SunellClient.DeviceSearcherStart(_cmsHandle);
            Console.WriteLine(@"After start");
        }

        /// <summary>
        /// Called from native code for each found device.
        /// </summary>
        private int SearchDevicesCb(int cmsHandle, NetVideoDeviceInfo netVideoDeviceInfo, IntPtr dwUser)
        {
            Console.WriteLine(netVideoDeviceInfo.LocalIp);
            return 0;
        }

        /// <summary>
        /// Stops the search on the handle stored by StartSearchDevices, so a start must come first.
        /// </summary>
        public void StopSearchDevices()
        {
            Console.WriteLine(@"Before stop");
            SunellClient.DeviceSearcherStop(_cmsHandle);
            Console.WriteLine(@"After stop");
        }
    }
}
