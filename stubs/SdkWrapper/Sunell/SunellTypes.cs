// Stand-in for the Sunell part of the wrapper assembly SdkWrapper: the structures, enums and
// callback types that the Sunell SDK's calls (SunellClient) exchange.
namespace SdkWrapper.Sunell
{
    using System;
    using System.Runtime.InteropServices;

    public enum IpProtoVersions
    {
        IpProtoIp4 = 0
    }

    /// <summary>Which devices the searcher reports.</summary>
    public enum DeviceFilter : byte
    {
        DeviceIpNC = 1
    }

    public enum SunellStreamFormat
    {
        SsfRtp = 0
    }

    public enum SunellEncoderType
    {
        SdkEncoderTypeMpeg4 = 1,
        SdkEncoderTypeMjpg = 2,
        SdkEncoderTypeH264 = 3,
        SdkEncoderTypeH264HW = 4,
        SdkEncoderTypeH264AT = 5
    }

    public enum SunellAlarmMajorType
    {
        SdkIntelligentAnalysisAlarm = 1
    }

    public enum SunellSecurityAlarmMinorType
    {
        MOTION_DETEC_ALARM_START = 1,
        ALARM_IN_START = 2
    }

    /// <summary>Whether an alarm begins or ends.</summary>
    public enum AlarmFlagStatus
    {
        SdkAlarmStopped = 0,
        SdkAlarmStarted = 1
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct InetAddr
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string hostIP;
        public ushort port;
        public IpProtoVersions ipProtoVer;
    }

    /// <summary>A device and the account with which the alarm center logs in to it.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DeviceInfoEx
    {
        public InetAddr InetAddr;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string userId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string password;
    }

    /// <summary>An online-state notice of the online service.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DeviceStateInfo
    {
        public InetAddr stInetAddr;
        public byte btOnlineState;
    }

    /// <summary>A device announced to the online service.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DeviceBaseInfo
    {
        public InetAddr stInetAddr;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szDeviceId;
    }

    /// <summary>A device answering the searcher.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct NetVideoDeviceInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string LocalIp;
        public ushort ControlPort;
        public int DeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string DeviceId;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct AlarmInfoExV2
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string deviceIp;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string deviceID;
        public int alarmMajorType;
        public int alarmMinorType;
        public int alarmFlag;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string sourceId;
    }

    /// <summary>The device's system information.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DeviceSummaryParam
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szDeviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szProductModel;
        public int nDeviceType;
        public int nCameraNum;
        public int nAlarmInNum;
        public int nAlarmOutNum;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct HostNetworkParam
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szIpAddress;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szGateway;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DevicePortParam
    {
        public int nHttpPort;
        public int nControlPort;
    }

    /// <summary>One audio-video stream of the camera.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct AvStreamParam
    {
        public int nStreamId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szStreamName;
        public SunellEncoderType nVideoEncoderType;
        public int nVideoWidth;
        public int nVideoHeight;
        public int nFrameRate;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AllAvStreamParam
    {
        public const int MaxStreams = 4;

        public int StreamNum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxStreams)]
        public AvStreamParam[] AvStreamParams;
    }

    /// <summary>One frame handed to the audio-video data callback.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AvFrameData
    {
        public IntPtr Data;
        public int DataLength;
    }

    public delegate int FDeviceInfoCallBack(int cmsHandle, ref DeviceBaseInfo deviceBaseInfo, IntPtr dwUser);

    public delegate int FDeviceStateCallBack(int cmsHandle, ref DeviceStateInfo deviceStateInfo, IntPtr dwUser);

    public delegate int FAlarmCallback(int cmsHandle, ref AlarmInfoExV2 alarmInfoExV2, IntPtr dwUser);

    public delegate int FSearchDevices(int cmsHandle, NetVideoDeviceInfo netVideoDeviceInfo, IntPtr dwUser);

    public delegate int FAvData(int nHandle, ref AvFrameData avFrameData, IntPtr userData);
}
