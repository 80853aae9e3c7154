/*
 * Adapts one found-record entry (NetDvrFindDataV30) to INetRecordFileInfo: its start and stop time
 * fields become DateTime values, the file size is passed through, and the numeric file type
 * becomes a RecordEventType. The struct is stored once in the constructor, and every property
 * reads from it.
 */
using System;
using API;
using SdkWrapper.Hik;

namespace Entities.DeviceOriented.Dahua
{
    public class HikNetRecordFileInfo : INetRecordFileInfo
    {
        public HikNetRecordFileInfo(NetDvrFindDataV30 netDvrFindDataV30)
        {
            _netDvrFindDataV30 = netDvrFindDataV30;
        }

        /// <summary>
        /// Each field is cast to int and passed to DateTime. An out-of-range field, such as a month
        /// of 0, throws ArgumentOutOfRangeException when this property is read.
        /// </summary>
        public DateTime StartTime =>
            new DateTime(
                (int)_netDvrFindDataV30.struStartTime.dwYear,
                (int)_netDvrFindDataV30.struStartTime.dwMonth,
                (int)_netDvrFindDataV30.struStartTime.dwDay,
                (int)_netDvrFindDataV30.struStartTime.dwHour,
                (int)_netDvrFindDataV30.struStartTime.dwMinute,
                (int)_netDvrFindDataV30.struStartTime.dwSecond);

        public DateTime EndTime =>
           new DateTime(
                (int)_netDvrFindDataV30.struStopTime.dwYear,
                (int)_netDvrFindDataV30.struStopTime.dwMonth,
                (int)_netDvrFindDataV30.struStopTime.dwDay,
                (int)_netDvrFindDataV30.struStopTime.dwHour,
                (int)_netDvrFindDataV30.struStopTime.dwMinute,
                (int)_netDvrFindDataV30.struStopTime.dwSecond);

        public uint Size => _netDvrFindDataV30.dwFileSize;

        public string Description { get; private set; }

        public RecordEventType RecordEventType
        {
            get
            {
                // File types 0 and 6 both map to Timer, 1 maps to Alarm and 2 to Manual; any other
                // value is Unknown.
                switch ((int)_netDvrFindDataV30.byFileType)
                {
                    case 0:
                    case 6:
                        return RecordEventType.Timer;
                    case 1:
                        return RecordEventType.Alarm;
                    case 2:
                        return RecordEventType.Manual;
                    default:
                        return RecordEventType.Unknown;
                }
            }
        }
        public NetDvrFindDataV30 Struct => _netDvrFindDataV30;
        readonly NetDvrFindDataV30 _netDvrFindDataV30;
    }
}
