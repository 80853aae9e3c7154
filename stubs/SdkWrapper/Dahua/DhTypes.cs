// Stand-in for the Dahua part of the wrapper assembly SdkWrapper: the callbacks, enums and
// structures of the Dahua network client SDK, in the shapes the Entities code uses them.
namespace SdkWrapper.Dahua
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    public delegate void FDisConnect(int loginId, StringBuilder ip, int port, IntPtr dwUser);

    public delegate bool FMessCallBack(DahuaAlarmTypes alarmType, int loginId, IntPtr buf, uint bufLen, string dvrIp, int dvrPort, uint dwUser);

    public delegate void FSearchDevices(DeviceNetInfoEx deviceNetInfoEx, IntPtr dwUser);

    public delegate void FHaveLogin(int loginId, StringBuilder ip, int port, int bOnline, NetDeviceInfoEx netDeviceInfoEx, int error, IntPtr dwUser, IntPtr reserved);

    public delegate void FRealDataCallBack(int playId, uint dataType, IntPtr buffer, uint bufferSize, IntPtr dwUser);

    public delegate void FDownloadPosCallBack(int playHandle, uint totalSize, uint downloadedSize, IntPtr userData);

    public delegate void FTimeDownloadPosCallBack(int playHandle, uint totalSize, uint downloadedSize, int index, NetRecordFileInfo netRecordFileInfo, IntPtr userData);

    public delegate void FFileEndCallback(int nPort, IntPtr dwUser);

    public enum DahuaAlarmTypes
    {
        Alarm = 1,
        MotionDetect = 2
    }

    public enum SystemAbilityTypes
    {
        DevAll = 1,
        DevDevKeyFlag = 2
    }

    public enum DevConfigCommand
    {
        DevDevcieSetting = 1,
        DevMachineCfg,
        DevNetCfg,
        DevChannelCfg,
        DevDnsCfg,
        DevRtspPort,
        DevDownloadStrategy,
        DevWatermarkCfg
    }

    /// <summary>Kinds of device; the numbers are the stand-in's own.</summary>
    public enum NetDeviceType : byte
    {
        NET_PCNVD_SERIAL = 1,
        NET_PCNVR_SERIAL,
        NET_PC_NVR,
        NET_DVR_H,
        NET_NVD_SERIAL,
        NET_NVR,
        NET_SVR,
        NET_SVR_BS,
        NET_NVS_B,
        NET_NVS_C,
        NET_NVS_S,
        NET_NVS_E,
        NET_NVS_B_S,
        NET_DVR,
        NET_DVR_MOBILE,
        NET_DVR_DVSATA,
        NET_DVR_N,
        NET_DVR_LOCALE,
        NET_DVR_MPEG1_2,
        NET_DVR_MPEG1_8,
        NET_DVR_MPEG4_8,
        NET_DVR_MPEG4_8_NEW,
        NET_DVR_MPEG4_16,
        NET_DVR_MPEG4_SX2,
        NET_DVR_MEPG4_ST2,
        NET_DVR_MEPG4_SH2,
        NET_DVR_MEPG4_GB2,
        NET_DVR_MPEG4_NVSII,
        NET_DVR_STD_NEW,
        NET_DVR_DDNS,
        NET_DVR_DDNS_NEW,
        NET_NB_SERIAL,
        NET_LN_SERIAL,
        NET_BAV_SERIAL,
        NET_SDIP_SERIAL,
        NET_WEB_CONTROL,
        NET_EVS
    }

    public enum RealplayTypes
    {
        MainStream = 0,
        ExtraStream1 = 1,
        ExtraStream2 = 2,
        ExtraStream3 = 3
    }

    public enum StreamOpenModes
    {
        Stream = 1
    }

    public enum RecordFileTypes
    {
        All = 0
    }

    public enum DhPtzCommands
    {
        Up = 0,
        Down,
        Left,
        Right,
        ZoomAdd,
        ZoomDec,
        PointMove,
        LeftUp,
        RightUp,
        LeftDown,
        RightDown,
        ApertureIncrease,
        ApertureReduce,
        FarOff,
        Near,
        MoveAbsolutely,
        IdMotion,
        SectorScan,
        FunctionsStopMotion
    }

    /// <summary>Bit i is set when EncodeModes value i is supported.</summary>
    [Flags]
    public enum SupportedEncodeModes : uint
    {
        Mjpg = 1 << 5,
        H264 = 1 << 7
    }

    /// <summary>Bit i is set when picture size id i is supported.</summary>
    [Flags]
    public enum SupportedImageSizes : uint
    {
        D1 = 1u << 0x00,
        Cif = 1u << 0x03,
        Qcif = 1u << 0x04,
        Hd720 = 1u << 0x11,
        Hd1080 = 1u << 0x12
    }

    public enum GetMediaFrameResult
    {
        Null = 0,
        Frame = 1
    }

    public enum MediaType
    {
        Video = 1
    }

    public enum FrameSubType
    {
        VIDEO_I_FRAME = 0,
        VIDEO_P_FRAME = 1,
        VIDEO_B_FRAME = 2,
        VIDEO_S_FRAME = 3,
        VIDEO_JPEG_FRAME = 8
    }

    /// <summary>A moment as the device sends it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NetTime
    {
        public uint dwYear;
        public uint dwMonth;
        public uint dwDay;
        public uint dwHour;
        public uint dwMinute;
        public uint dwSecond;

        public static explicit operator NetTime(DateTime time)
        {
            return new NetTime
            {
                dwYear = (uint)time.Year,
                dwMonth = (uint)time.Month,
                dwDay = (uint)time.Day,
                dwHour = (uint)time.Hour,
                dwMinute = (uint)time.Minute,
                dwSecond = (uint)time.Second
            };
        }

        public static explicit operator DateTime(NetTime time)
        {
            return new DateTime((int)time.dwYear, (int)time.dwMonth, (int)time.dwDay, (int)time.dwHour, (int)time.dwMinute, (int)time.dwSecond);
        }
    }

    /// <summary>Answer of a synchronous login.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NetDeviceInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
        public byte[] serial;
        public byte alarmInPortNum;
        public byte alarmOutPortNum;
        public byte dvrType;
        public byte channelNum;
    }

    /// <summary>Answer of an asynchronous login.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NetDeviceInfoEx
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
        public byte[] serial;
        public int alarmInPortNum;
        public int alarmOutPortNum;
        public int dvrType;
        public int channelNum;
    }

    /// <summary>One device answering a search.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DeviceNetInfoEx
    {
        public int ipVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ipAddress;
        public int port;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string deviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 48)]
        public string serialNo;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
        public string mac;
        public ushort videoInputCh;
        public ushort remoteVideoInputCh;
        public ushort videoOutputCh;
        public ushort alarmInputCh;
        public ushort alarmOutputCh;
    }

    /// <summary>One recording kept by the device.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DhNetRecordFileInfo
    {
        public uint ch;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string filename;
        public uint size;
        public NetTime startTime;
        public NetTime endTime;
        public byte recordFileType;
    }

    /// <summary>The recording a download by time is reading.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NetRecordFileInfo
    {
        public uint ch;
        public uint size;
        public NetTime startTime;
        public NetTime endTime;
    }

    /// <summary>Days of a month that have recordings: slot 0 is day 1.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NetRecordStatus
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] days;
    }

    /// <summary>Encoding options of one stream.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DhVideoencOpt
    {
        public byte BitRateControl;
        public byte FramesPerSec;
        public byte EncodeMode;
        public byte ImageSize;
        public ushort LimitStream;
        public byte IframeInterval;
        public byte AudioEnable;
        public byte FormatTag;
    }

    /// <summary>Settings of one channel: its name and the encoding of each stream.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DhdevChannelCfg
    {
        /// <summary>
        /// The Dahua SDK's channel block has more entries per stream array and goes on with colour,
        /// cover and overlay settings. This structure is smaller than the SDK's, so its layout
        /// cannot take the SDK's real data.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] ChName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public DhVideoencOpt[] MainVideoEncOpt;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public DhVideoencOpt[] AssiVideoEncOpt;
    }

    /// <summary>What the device's encoders can do.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DhDspEncodecap
    {
        public SupportedEncodeModes EncodeModeMask;
        public SupportedImageSizes ImageSizeMask;
        public ushort StreamCap;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public SupportedImageSizes[] ImageSizeMaskAssi;
    }

    /// <summary>The device's system attributes.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DhdevSystemAttrCfg
    {
        /// <summary>
        /// The Dahua SDK's system attribute block holds many more fields than these three. Like the
        /// other structures here, its size and layout differ from the SDK's.
        /// </summary>
        public DhDspEncodecap DspEncodeCap;
        public NetDeviceType netDeviceType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] DevModelType;
    }

    /// <summary>The device's function list: slot i is 1 when function i is there.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DhDevEnableInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public uint[] IsFuncEnabled;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DhWatermarkCap
    {
        public int isSupportWM;
    }

    /// <summary>Watermark of one channel.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DhdevWatermarkCfg
    {
        public int Enable;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] LetterData;
    }

    /// <summary>Machine block: the device's name.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DhdevMachineCfg
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] MachineName;
    }

    /// <summary>Network block: the ports of the device.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DhdevNetCfg
    {
        public ushort TcpPort;
        public ushort HttpPort;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DhdevDnsCfg
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] PrimaryDns;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DhdevRtspCfg
    {
        public ushort Port;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DhdevDownloadStrategy
    {
        public int Enable;
    }

    /// <summary>The JSON "Network" settings, parsed into a structure.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct CfgNetworkInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string HostName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
        public string IpAddress;
        public int Mtu;
    }

    /// <summary>What the product is: here only whether it drives a PTZ head.</summary>
    public class DhProductionDefinition
    {
        public int bPtz;
    }
}

namespace SdkWrapper.Dahua.StreamAnalyzer
{
    using System.Runtime.InteropServices;

    /// <summary>One frame found by the stream analyzer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FrameInfo
    {
        public MediaType nType;
        public FrameSubType nSubType;
        public uint nYear;
        public uint nMonth;
        public uint nDay;
        public uint nHour;
        public uint nMinute;
        public uint nSecond;
        public uint nMSecond;
    }
}
