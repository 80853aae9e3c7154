/*
 * Sunell channel whose name is taken from the owning device's channel names. Its record queries
 * report that nothing is found, and all PTZ bounds are fixed at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Entities.DeviceOriented.Sunell
{
    /// <summary>
    /// Канал устройства производителя Sunell
    /// </summary>
    public sealed class SunellChannel : Channel
    {
        /// <summary>
        /// Конструктор канала
        /// </summary>
        /// <param name="device">Устройство, к которому принадлежит канал</param>
        /// <param name="channelNumber">Номер канала</param>
        /// <param name="guid">Свойство Guid, соответствующее каналу в БД</param>
        /// <param name="nameStoredInDatabase">Имя канала. Если не указывается, берется из БД по идентификатору канала</param>
        /// <param name="recStreamTypes">Тип потока, используемого для записи в компьютерный мультиплексор</param>
        public SunellChannel(Device device, int channelNumber, Guid guid, string nameStoredInDatabase, StreamTypes recStreamTypes)
            : base(device, channelNumber, guid, nameStoredInDatabase, recStreamTypes)
        {
        }

        /// <summary>
        /// Takes the first name from CoupledDevice.GetChannelNames. SunellDevice always returns a
        /// one-item list there, using an empty string when its stream parameters could not be read,
        /// so First does not throw for that device.
        /// </summary>
        protected override string GetName()
        {
            return CoupledDevice.GetChannelNames().First();
        }

        protected override void SetName(string newName)
        {
            throw new NotImplementedException();
        }

        protected override SdkImplementor Imp
        {
            get { return SunellSdkImplementor.Instance; }
        }

        /// <summary>
        /// Both watermark values are plain auto-properties: setting them changes only this object
        /// and sends nothing to the device.
        /// </summary>
        public override bool WatermarkEnabled { get; set; }
        public override string WatermarkText { get; set; }

        public override bool WatermarkAbility
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// The quick month query is reported as unsupported. The record queries below return an
        /// empty list or false for any date without contacting the device.
        /// </summary>
        public override bool IsQuickMonthQueryCheckRecordsSupported
        {
            get { return false; }
        }

        public override IEnumerable<byte> QuickMonthQueryCheckRecords(DateTime dateTime)
        {
            return new List<byte>();
        }

        public override bool QueryCheckRecords(DateTime dateTime)
        {
            return false;
        }

        public override IEnumerable<byte> SlowMonthQueryCheckRecords(DateTime dateTime)
        {
            return new List<byte>();
        }

        protected override void GetSdkCoordinates(int leftFrameBorderX, int rightFrameBorederX, int topFrameBorderY, int bottomFrameBorderY, int wpfPointX1, int wpfPointY1, int wpfPointX2, int wpfPointY2,
            out int xCenter, out int yCenter, out int zoom)
        {
            throw new NotImplementedException();
        }

        #region Управление PTZ (поворотное устройство)

        /// <summary>
        /// PTZ is disabled, and every speed, preset and tour bound below is 0, so both ends of each
        /// range are 0.
        /// </summary>
        public override bool PtzEnabled
        {
            get { return false; }
        }

        public override byte MinPtzSpeed
        {
            get { return 0; }
        }

        public override byte MaxPtzSpeed
        {
            get { return 0; }
        }

        public override int MinPesetIndex
        {
            get { return 0; }
        }

        public override int MaxPresetIndex
        {
            get { return 0; }
        }

        public override int MinTourIndex
        {
            get { return 0; }
        }

        public override int MaxTourIndex
        {
            get { return 0; }
        }

        #endregion
    }
}
