/*
 * A channel of a Hik device. It answers record queries through the SDK file search API and reports
 * fixed PTZ speed, preset and tour ranges. Naming, watermark ability and coordinate conversion
 * throw NotSupportedException. The two record searches follow the same pattern: build a time
 * window, open a search on the login of the device's first connection, step through results until
 * the SDK stops returning Next, and always close the search handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SdkWrapper.Hik;


namespace Entities.DeviceOriented.HikVision
{
    public sealed class HikChannel : Channel
    {
        public HikChannel(Device device, int channelNumber, Guid guid, string nameStoredInDatabase,
            StreamTypes recStreamTypes)
            : base(device, channelNumber, guid, nameStoredInDatabase, recStreamTypes)
        {
        }

        /// <summary>
        /// Getting or setting the name through the SDK is not supported for this vendor.
        /// </summary>
        protected override string GetName()
        {
           throw new NotSupportedException();
        }

        protected override void SetName(string newName)
        {
            throw new NotSupportedException();
        }

        protected override SdkImplementor Imp
        {
            get { return HikSdkImplementor.Instance; }
        }

        /// <summary>
        /// Plain auto-properties: the values are only stored on this object and are not sent to the
        /// device.
        /// </summary>
        public override bool WatermarkEnabled
        {
            get; set;
        }

        public override string WatermarkText
        {
            get; set;
        }

        public override bool WatermarkAbility
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The quick month query is reported as unsupported, so callers should use
        /// SlowMonthQueryCheckRecords. The quick query always returns an empty list.
        /// </summary>
        public override bool IsQuickMonthQueryCheckRecordsSupported
        {
            get
            {
                return false;
            }
        }

        public override IEnumerable<byte> QuickMonthQueryCheckRecords(DateTime dateTime)
        {
            return new List<byte>();
        }

        /// <summary>
        /// Returns true if the search finds at least one file for the channel between 00:00:00 and
        /// 23:59:59 on the given day.
        /// </summary>
        public override bool QueryCheckRecords(DateTime dateTime)
        {
            var fileCond = new NetDvrFileCond
            {
                lChannel = ChannelNumber,
                dwFileType = 0xff,
                dwIsLocked = 0xff,
                struStartTime = new NetDvrTime
                {
                    dwYear = (uint) dateTime.Year,
                    dwMonth = (uint) dateTime.Month,
                    dwDay = (uint) dateTime.Day,
                    dwHour = 0,
                    dwMinute = 0,
                    dwSecond = 0
                },
                struStopTime = new NetDvrTime
                {
                    dwYear = (uint) dateTime.Year,
                    dwMonth = (uint) dateTime.Month,
                    dwDay = (uint) dateTime.Day,
                    dwHour = 23,
                    dwMinute = 59,
                    dwSecond = 59
                }
            };
            // The search always uses the login id of the first entry in DeviceConnections, cast to
            // HikDeviceConnection.
            var searchNum = HikClient.FindFile_V30(
                ((HikDeviceConnection) CoupledDevice.DeviceConnections.First()).LoginId,
                fileCond);

            try
            {
                NetDvrFindDataV30 findData = new NetDvrFindDataV30();
                FindNextFileResult result;
                do
                {
                    result = HikClient.FindNextFile_V30(searchNum, ref findData);
                } while (result == FindNextFileResult.Next); // Пропуск файлов без записей 
                // Any result other than Found, after the Next results are skipped, gives false.
                if (result == FindNextFileResult.Found)
                {
                    return true;
                }
            }
            finally
            {
                // The search handle is closed whether the loop returns true, returns false or
                // throws.
                HikClient.FindClose_V30(searchNum);
            }
            return false;
        }

        /// <summary>
        /// Returns the distinct days of the month on which a recorded file starts or stops. The
        /// window runs from day 1 at 00:00:00 to the month's last day at 23:59:59. For February in
        /// a leap year, DaysInMonth gives 29.
        /// </summary>
        public override IEnumerable<byte> SlowMonthQueryCheckRecords(DateTime dateTime)
        {
            var days = new List<byte>();
            var fileCond = new NetDvrFileCond
            {
                lChannel = ChannelNumber,
                dwFileType = 0xff,
                dwIsLocked = 0xff,
                struStartTime = new NetDvrTime
                {
                    dwYear = (uint) dateTime.Year,
                    dwMonth = (uint) dateTime.Month,
                    dwDay = 1,
                    dwHour = 0,
                    dwMinute = 0,
                    dwSecond = 0
                },
                struStopTime = new NetDvrTime
                {
                    dwYear = (uint) dateTime.Year,
                    dwMonth = (uint) dateTime.Month,
                    dwDay = (uint) DateTime.DaysInMonth(dateTime.Year, dateTime.Month),
                    dwHour = 23,
                    dwMinute = 59,
                    dwSecond = 59
                }
            };
            try
            {
                var searchNum = HikClient.FindFile_V30(
                    ((HikDeviceConnection) CoupledDevice.DeviceConnections.First()).LoginId,
                    fileCond);

                try
                {
                    bool cont = true;
                    // Each pass takes one found file. The loop ends at the first result that is
                    // neither Next nor Found.
                    while (cont)
                    {
                        NetDvrFindDataV30 findData = new NetDvrFindDataV30();
                        FindNextFileResult result;
                        do
                        {
                            result = HikClient.FindNextFile_V30(searchNum, ref findData);
                        } while (result == FindNextFileResult.Next);
                        // Пропуск файлов без записей

                        if (result != FindNextFileResult.Found)
                        {
                            cont = false;
                            continue;
                        }

                        // Entries with a zero year carry no usable time and add no day.
                        if (findData.struStartTime.dwYear == 0 ||
                            findData.struStopTime.dwYear == 0)
                            continue;
                        byte startDay = (byte) findData.struStartTime.dwDay;
                        byte stopDay = (byte) findData.struStopTime.dwDay;

                        // A day is added only if it falls in the queried year and month. For
                        // example, a file that starts on the last day and stops in the next month
                        // adds only its start day.
                        if (findData.struStartTime.dwYear == dateTime.Year &&
                            findData.struStartTime.dwMonth == dateTime.Month &&
                            days.Contains(startDay) == false)
                        {
                            days.Add(startDay);
                        }
                        if (findData.struStopTime.dwYear == dateTime.Year &&
                            findData.struStopTime.dwMonth == dateTime.Month &&
                            days.Contains(stopDay) == false)
                        {
                            days.Add(stopDay);
                        }
                    }
                }
                finally
                {
                    HikClient.FindClose_V30(searchNum);
                }
            }
            catch
            {
            }
            // Because the catch is empty, a failed search returns whatever days were gathered
            // before the failure, which may be none.
            return days;
        }

        protected override void GetSdkCoordinates(int leftFrameBorderX, int rightFrameBorederX, int topFrameBorderY,
            int bottomFrameBorderY, int wpfPointX1, int wpfPointY1, int wpfPointX2, int wpfPointY2, out int xCenter,
            out int yCenter, out int zoom)
        {
            throw new NotSupportedException();
        }

        public override bool PtzEnabled
        {
            get { return true; }
        }

        public override byte MinPtzSpeed
        {
            get { return 1; }
        }

        public override byte MaxPtzSpeed
        {
            // The PTZ speed range is 1 to 7, presets run from 1 to 255, and tours run from 1 to
            // 32.
            get { return 7; }
        }

        public override int MinPesetIndex
        {
            get { return 1; }
        }

        public override int MaxPresetIndex
        {
            get { return 255; }
        }

        public override int MinTourIndex
        {
            get { return 1; }
        }

        public override int MaxTourIndex
        {
            get { return 32; }
        }
    }
}
