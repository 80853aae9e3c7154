/*
 * Adapts the SDK record-file struct to INetRecordFileInfo. It converts the start and end times,
 * passes the size through and maps the numeric file type to a RecordEventType.
 */
namespace Entities.DeviceOriented.Dahua
{
    using System;
    using API;
    using SdkWrapper.Dahua;

    /// <summary>
    /// Записи файла регистратора Далюа.
    /// </summary>
    public class DahuaNetRecordFileInfo : INetRecordFileInfo
    {
        private readonly DhNetRecordFileInfo _dhNetRecordFileInfo;

        public DahuaNetRecordFileInfo(DhNetRecordFileInfo dhNetRecordFileInfo)
        {
            _dhNetRecordFileInfo = dhNetRecordFileInfo;
        }

        public DateTime StartTime
        {
            // Relies on an explicit conversion from the struct's time field to DateTime.
            get { return (DateTime)_dhNetRecordFileInfo.startTime; }
        }

        public DateTime EndTime
        {
            get { return (DateTime)_dhNetRecordFileInfo.endTime; }
        }

        public uint Size
        {
            get { return _dhNetRecordFileInfo.size; }
        }

        public string Description
        {
            // Formats both times with the current culture, joined by " - ".
            get { return string.Format("{0} - {1}", StartTime, EndTime); }
        }

        public RecordEventType RecordEventType
        {
            get
            {
                // Only 0, 1 and 2 are known: 1 gives Alarm, while 3 or any other value gives
                // Unknown.
                switch (_dhNetRecordFileInfo.recordFileType)
                {
                    case 0:
                        return RecordEventType.Record;
                    case 1:
                        return RecordEventType.Alarm;
                    case 2:
                        return RecordEventType.Sensor;
                    default:
                        return RecordEventType.Unknown;
                }
            }
        }

        public DhNetRecordFileInfo Struct
        {
            // Returns the wrapped value unchanged.
            get { return _dhNetRecordFileInfo; }
        }
    }
}
