// Stand-in for the HikVision part of the wrapper assembly SdkWrapper: the structures, enums and
// callback delegates that the Hik client passes between the device layer and the simulated device.
// The numbers of the enums are the stand-in's own, but for the two exception messages, which the
// device layer compares with literals.
namespace SdkWrapper.Hik
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>Exception messages of the alarm channel that the exception callback passes on.</summary>
    public enum HikExceptionMessageTypes
    {
        AlarmChannelReconnecting = 32774,
        AlarmChannelReconnected = 32790
    }

    /// <summary>Kinds of message that the message callback passes on.</summary>
    public enum HikAlarmCommands
    {
        CommAlarm = 1
    }

    /// <summary>Kind of alarm a CommAlarm message carries.</summary>
    public enum HikAlarmTypes : uint
    {
        Alarm = 1,
        MotionDetect = 2
    }

    /// <summary>Settings blocks read and written with GetDvrConfig / SetDvrConfig.</summary>
    public enum DvrConfigCommands : uint
    {
        NetDvrGetDeviceCfgV40 = 1,
        NetDvrSetDeviceCfgV40,
        NetDvrGetNetCfgV30,
        NetDvrSetNetCfgV30,
        NetDvrGetPiccfgV30,
        NetDvrGetCompressCfgV30,
        NetDvrGetIpparaCfgV40
    }

    public enum HikPtzCommand : uint
    {
        ZoomTele = 1,
        ZoomWide,
        FocusNear,
        FocusFar,
        IrisOpen,
        IrisClose,
        TiltUp,
        TiltDown,
        PanLeft,
        PanRight,
        UpLeft,
        UpRight,
        DownLeft,
        DownRight,
        PanAuto,
        GotoPreset,
        RunCruise,
        StopCruise
    }

    /// <summary>
    /// Answer of FindNextFile_V30. A file found is one value under both names the callers read
    /// (Success and Found). Next means "still searching, ask again"; the simulated device answers
    /// neither Next nor SuccessWithFilter.
    /// </summary>
    public enum FindNextFileResult
    {
        Success = 1,
        Found = Success,
        Next,
        NoMoreFiles,
        SuccessWithFilter
    }

    public enum RawDataType
    {
        EnumSysHead = 1,
        EnumStreamData = 2
    }

    public enum PlayBackCode
    {
        EnumPbStart = 1,
        EnumPbPause,
        EnumPbRestart,
        EnumPbFast,
        EnumPbSlow,
        EnumPbGetPos
    }

    public delegate void FExceptionCallBack(HikExceptionMessageTypes messageType, int userId, int handle, IntPtr pUser);

    public delegate void FMsgCallBack(HikAlarmCommands command, ref NetDvrAlarmer alarmer, IntPtr alarmInfo, uint bufLen, IntPtr pUser);

    public delegate void FRealDataCallBack(int realHandle, uint dataType, IntPtr buffer, uint bufferSize, IntPtr pUser);

    public delegate void FPlayDataCallBackV40(int playHandle, RawDataType dataType, IntPtr buffer, uint bufferSize, IntPtr pUser);

    /// <summary>What a login tells of the device.</summary>
    public class DeviceInfoV30
    {
        public byte[] SerialNumber { get; set; }

        public byte AlarmInPortNum { get; set; }

        public byte AlarmOutPortNum { get; set; }

        public byte DVRType { get; set; }

        public byte ChanNum { get; set; }

        public byte StartChan { get; set; }

        public byte IPChanNum { get; set; }

        public byte StartDChan { get; set; }

        /// <summary>Bit n set: the device has extra stream n + 2 (the first extra stream is always there).</summary>
        public byte MultiStream { get; set; }
    }

    /// <summary>Login info for StartLogin: the device's address and port and the account.</summary>
    public class UserLoginInfo
    {
        public string DeviceAddress { get; set; }

        public ushort Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NetDvrTime
    {
        public uint dwYear;
        public uint dwMonth;
        public uint dwDay;
        public uint dwHour;
        public uint dwMinute;
        public uint dwSecond;

        public static explicit operator NetDvrTime(DateTime time)
        {
            return new NetDvrTime
            {
                dwYear = (uint)time.Year,
                dwMonth = (uint)time.Month,
                dwDay = (uint)time.Day,
                dwHour = (uint)time.Hour,
                dwMinute = (uint)time.Minute,
                dwSecond = (uint)time.Second
            };
        }

        public static explicit operator DateTime(NetDvrTime time)
        {
            return new DateTime((int)time.dwYear, (int)time.dwMonth, (int)time.dwDay, (int)time.dwHour, (int)time.dwMinute, (int)time.dwSecond);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NetDvrCompressionInfoV30
    {
        public byte byResolution;
        public byte byVideoEncType;
        public uint dwVideoFrameRate;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NetDvrCompressionCfgV30
    {
        public uint dwSize;
        public NetDvrCompressionInfoV30 struNormHighRecordPara;
        public NetDvrCompressionInfoV30 struNetPara;
    }

    /// <summary>
    /// Holds only a few of the fields of the HikVision SDK's NET_DVR_DEVICECFG_V40, so its size and
    /// field offsets differ from that structure, where other fields such as the serial number lie
    /// between dwDVRID and byDevTypeName.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NetDvrDeviceCfgV40
    {
        public uint dwSize;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] sDVRName;

        public uint dwDVRID;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 24)]
        public byte[] byDevTypeName;
    }

    /// <summary>
    /// The SDK's NET_DVR_NETCFG_V30 is far larger and keeps the IPv4 address inside its Ethernet
    /// sub-structure; this stub puts sIpV4 right after dwSize, so the layout does not match.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NetDvrNetCfgV30
    {
        public uint dwSize;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string sIpV4;

        public ushort wHttpPortNo;
    }

    public struct NetDvrRtspCfg
    {
        public uint dwSize;
        public ushort wPort;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NetDvrPiccfgV30
    {
        public uint dwSize;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] sChanName;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NetDvrIpDevInfoV31
    {
        public byte Enable;
    }

    /// <summary>
    /// Keeps only some fields of the SDK's NET_DVR_IPPARACFG_V40, whose order differs: there the
    /// analog channel count comes before the IP channel count, and further fields follow the IP
    /// device array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NetDvrIpParaCfgV40
    {
        public const int MaxAnalogChannels = 32;
        public const int MaxIpChannels = 64;

        public uint dwSize;
        public uint DChanNum;
        public uint AChanNum;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxAnalogChannels)]
        public byte[] AnalogChanEnable;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxIpChannels)]
        public NetDvrIpDevInfoV31[] IPDevInfo;
    }

    public struct NetDvrClientInfo
    {
        public int lChannel;
        public int lLinkMode;
        public IntPtr hPlayWnd;
        public string sMultiCastIP;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NetDvrFileCond
    {
        public int lChannel;
        public uint dwFileType;
        public uint dwIsLocked;
        public NetDvrTime struStartTime;
        public NetDvrTime struStopTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NetDvrFindDataV30
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string sFileName;

        public NetDvrTime struStartTime;
        public NetDvrTime struStopTime;
        public uint dwFileSize;
        public byte byFileType;
    }

    /// <summary>
    /// The SDK's NET_DVR_ALARMER has more fields, such as validity flags before lUserID, so these
    /// offsets differ from it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NetDvrAlarmer
    {
        public int lUserID;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string sDeviceIP;

        public ushort wLinkPort;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NetDvrAlarmInfoV30
    {
        public const int MaxChannels = 64;

        public HikAlarmTypes dwAlarmType;
        public uint dwAlarmInputNumber;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxChannels)]
        public byte[] byChannel;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NetDvrStreamInfo
    {
        public uint dwSize;
        public uint dwChannel;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NetDvrVodPara
    {
        public uint dwSize;
        public NetDvrStreamInfo struIdInfo;
        public NetDvrTime struBeginTime;
        public NetDvrTime struEndTime;
        public IntPtr hWnd;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct NetDvrPlayCond
    {
        public uint channel;
        public NetDvrTime startTime;
        public NetDvrTime stopTime;
        public byte drawFrame;
    }
}
