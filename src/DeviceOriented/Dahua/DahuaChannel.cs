using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using SdkWrapper.Dahua;

namespace Entities.DeviceOriented.Dahua
{
    /// <summary>
    /// Класс, представляющий канал устройства
    /// </summary>
    public sealed class DahuaChannel : Channel
    {
        /// <summary>
        /// Кэш способности накладывать водные знаки
        /// </summary>
        private bool? _watermarkAbility;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="device">Устройство</param>
        /// <param name="channelNumber">Номер канала(порядковый номер канала на устройстве)</param>
        /// <param name="guid">GUID</param>
        /// <param name="nameStoredInDatabase">Имя канала, сохраненное в базе данных</param>
        public DahuaChannel(Device device, int channelNumber, Guid guid, string nameStoredInDatabase, StreamTypes recStreamTypes)
            : base(device, channelNumber, guid, nameStoredInDatabase, recStreamTypes)
        {}

        /// <summary>
        /// Возвращает информацию о настройках канала
        /// </summary>
        /// <returns>Структура с информацией о настройках канала</returns>
        internal DhdevChannelCfg GetChannelCfg()
        {
            // All settings calls go through the device's first connection; a device with no
            // connection throws here.
            var dahuaSdkImplementor = ((DahuaSdkImplementor)Imp);
            return dahuaSdkImplementor.GetChannelSettings(CoupledDevice.DeviceConnections.First(), ChannelNumber);
        }

        /// <summary>
        /// Задает настройки канала
        /// </summary>
        /// <param name="channelCfg">Структура с информацией о настройках канала</param>
        internal void SetChannelCfg(DhdevChannelCfg channelCfg)
        {
            var dahuaSdkImplementor = ((DahuaSdkImplementor)Imp);
            dahuaSdkImplementor.SetChannelSettings(CoupledDevice.DeviceConnections.First(), ChannelNumber, channelCfg);
        }

        /// <summary>
        /// Возвращает имя канала
        /// </summary>
        /// <returns>Имя канала</returns>
        protected override string GetName()
        {
            return Imp.BytesToString(GetChannelCfg().ChName);
        }

        /// <summary>
        /// Задает имя канала
        /// </summary>
        /// <param name="newName">Имя канала</param>
        protected override void SetName(string newName)
        {
            var dhdevChannelCfg = GetChannelCfg();
            var chName = dhdevChannelCfg.ChName;
            // The limit is the length of the SDK name buffer, counted in characters of newName and
            // not in encoded bytes.
            int maxlength = chName.Length; //максимальная длина имени
            if (newName.Length <= maxlength)
            {
                Imp.StringToBytes(newName, ref chName);
                dhdevChannelCfg.ChName = chName;
                SetChannelCfg(dhdevChannelCfg);
                // The name is read back from the device after writing, and the call throws if the
                // device did not keep it.
                if (Name != newName)
                {
                    throw new EntitiesDeviceException(string.Format("Не удалось задать параметр {0}",
                        MethodBase.GetCurrentMethod().Name),
                        CoupledDevice.IP, CoupledDevice.Port);
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException("newName", "Длина имени канала не может быть больше " + maxlength + " символов");
            }
        }

        /// <summary>
        /// Получить настройки наложения водяного знака
        /// </summary>
        /// <returns>Структура настроек наложения водяного знака</returns>
        private DhdevWatermarkCfg GetWatermarkSettings()
        {
            var dahuaSdkImplementor = ((DahuaSdkImplementor)Imp);
            return dahuaSdkImplementor.GetWatermarkSettings(CoupledDevice.DeviceConnections.First(), ChannelNumber);
        }

        /// <summary>
        /// Задает настройки наложения водяного знака
        /// </summary>
        /// <param name="watermarkCfg">Структура настроек наложения водяного знака</param>
        private void SetWatermarkSettings(DhdevWatermarkCfg watermarkCfg)
        {
            var dahuaSdkImplementor = ((DahuaSdkImplementor)Imp);
            dahuaSdkImplementor.SetWatermarkSettings(CoupledDevice.DeviceConnections.First(), ChannelNumber, watermarkCfg);
        }

        /// <summary>
        /// Получает SdkImplementor
        /// </summary>
        protected override SdkImplementor Imp
        {
            get
            {
                return (DahuaSdkImplementor.Instance);
            }
        }

        /// <summary>
        /// Флаг, показывающий включен ли водный знак
        /// </summary>
        public override bool WatermarkEnabled
        {
            get
            {
                // A channel without watermark ability always reports false and does not query the
                // settings.
                return WatermarkAbility && (GetWatermarkSettings().Enable != 0);
            }
            set
            {
                //если нет способности - значит и изменить параметры нельзя
                if (!WatermarkAbility) return;
                var dhdevWatermarkCfg = GetWatermarkSettings();
                dhdevWatermarkCfg.Enable = value ? 1 : 0;
                SetWatermarkSettings(dhdevWatermarkCfg);
                // The value is read back after writing, and the setter throws if the device state
                // differs.
                if (WatermarkEnabled != value)
                {
                    throw new EntitiesDeviceException(string.Format("Не удалось задать параметр {0}",
                        MethodBase.GetCurrentMethod().Name),
                        CoupledDevice.IP, CoupledDevice.Port);
                }
            }
        }

        /// <summary>
        /// Текст водного знака
        /// </summary>
        public override string WatermarkText
        {
            get
            {
                //если нет способности
                if (!WatermarkAbility)
                {
                    // Null here means the channel cannot have a watermark, not that the text is
                    // empty.
                    return null;
                }
                return Imp.BytesToString(GetWatermarkSettings().LetterData);
            }
            set
            {
                if (!WatermarkAbility) return;
                var dhdevWatermarkCfg = GetWatermarkSettings();
                Imp.StringToBytes(value, ref dhdevWatermarkCfg.LetterData);
                SetWatermarkSettings(dhdevWatermarkCfg);
                // The text is read back from the device and compared; if the buffer truncates the
                // value, the setter throws.
                if (WatermarkText != value)
                {
                    throw new EntitiesDeviceException(string.Format("Не удалось задать параметр {0}",
                        MethodBase.GetCurrentMethod().Name),
                        CoupledDevice.IP, CoupledDevice.Port);
                }
            }
        }

        /// <summary>
        /// Есть ли способность накладывать водные знаки на канале
        /// </summary>
        public override bool WatermarkAbility
        {
            get
            {
                // The ability is asked of the device only once per channel object, and a later
                // change on the device is not seen.
                if (!_watermarkAbility.HasValue)
                {
                    var dahuaSdkImplementor = ((DahuaSdkImplementor)Imp);
                    //кэшируем 
                    _watermarkAbility = dahuaSdkImplementor.GetWatermarkAbility(CoupledDevice.DeviceConnections.First()).isSupportWM == 1;
                }
                return (_watermarkAbility.Value);
            }
        }

        /// <summary>
        /// Флаг, представлющий, способен ли канал быстро проверить записи текущего месяца
        /// </summary>
        public override bool IsQuickMonthQueryCheckRecordsSupported
        {
            // Months are always checked with the quick query; QueryCheckRecords and the slow query
            // return nothing.
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Проверка сущестования записей на заданную дату на канале не поддерживается, всегда возвращается false
        /// </summary>
        /// <param name="dateTime">Дата</param>
        public override bool QueryCheckRecords(DateTime dateTime)
        {
            return false;
        }

        /// <summary>
        /// Проверяет сущестование записей в устройстве на канале в заданную дату с использованием быстрого алгоритма
        /// </summary>
        /// <param name="dateTime">Дата</param>
        public override IEnumerable<byte> QuickMonthQueryCheckRecords(DateTime dateTime)
        {
            var result = new List<byte>();
            // Any SDK or cast failure is swallowed, so the result is then the days found so far,
            // usually none.
            try
            {
                NetRecordStatus recordStatus;
                DhClient.QueryRecordStatus(((DahuaDeviceConnection)CoupledDevice.DeviceConnections.First()).LoginId,
                    ChannelNumber, RecordFileTypes.All, (NetTime)dateTime, out recordStatus);
                // Slot index runs from 0 to 31 and is reported as day index + 1, so 32 slots are
                // read and slot 0 becomes day 1.
                for (byte day = 0; day <= 31; day++)
                {
                    if (recordStatus.days[day] == 1)
                        result.Add((byte)(day + 1));
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Стандартный алгоритм проверки записей не используется, возвращается пустой список
        /// </summary>
        /// <param name="dateTime">Дата</param>
        public override IEnumerable<byte> SlowMonthQueryCheckRecords(DateTime dateTime)
        {
            return new List<byte>();
        }

        /// <summary>
        /// Метод для преобразования координат выделенной области в координаты для передачи в sdk
        /// </summary>
        /// <param name="leftFrameBorderX">Левая граница кадра (ось X)</param>
        /// <param name="rightFrameBorederX">Правая граница кадра (ось X)</param>
        /// <param name="topFrameBorderY">Верхняя граница кадра (ось Y)</param>
        /// <param name="bottomFrameBorderY">Нижняя граница кадра (ось Y)</param>
        /// <param name="wpfPointX1">Первая точка в WPF координатах (ось X)</param>
        /// <param name="wpfPointY1">Первая точка в  WPF координатах (ось Y)</param>
        /// <param name="wpfPointX2">Вторая точка в WPF координатах (ось X)</param>
        /// <param name="wpfPointY2">Вторая точка в WPF координатах (ось Y)</param>
        /// <param name="xCenter">Преобразованные координаты (ось X)</param>
        /// <param name="yCenter">Преобразованные координаты (ось Y)</param>
        /// <param name="zoom">Величина зума</param>
        protected override void GetSdkCoordinates(int leftFrameBorderX, int rightFrameBorederX, int topFrameBorderY, int bottomFrameBorderY,
            int wpfPointX1, int wpfPointY1, int wpfPointX2, int wpfPointY2, out int xCenter, out int yCenter, out int zoom)
        {
            // Zoom stays 0 for a single click and for a selection with zero width or height.
            zoom = 0;
            if (wpfPointX1 == wpfPointX2 && wpfPointY1 == wpfPointY2)
            {
                xCenter = wpfPointX1;
                yCenter = wpfPointY1;
            }
            else
            {
                //находим середину между точками
                xCenter = (Math.Abs(wpfPointX2 - wpfPointX1)) / 2 + Math.Min(wpfPointX1, wpfPointX2);
                yCenter = (Math.Abs(wpfPointY2 - wpfPointY1)) / 2 + Math.Min(wpfPointY1, wpfPointY2);
                if (wpfPointX1 != wpfPointX2 && wpfPointY1 != wpfPointY2)
                {
                    // Zoom is the frame area divided by the selection area. Example: a 400x300
                    // frame and a 100x100 selection give 120000 / 10000 = 12.
                    zoom = ((rightFrameBorederX - leftFrameBorderX) * (bottomFrameBorderY - topFrameBorderY)) / (Math.Abs(wpfPointY2 - wpfPointY1) * Math.Abs(wpfPointX2 - wpfPointX1));
                }
            }
            // The offset from the frame centre is scaled so that the frame width spans 0x4000.
            // Example: frame 0..400 with x at 300 gives 16384 * 100 / 400 = 4096.
            xCenter = 0x4000 * (xCenter - (rightFrameBorederX + leftFrameBorderX) / 2) / (rightFrameBorederX - leftFrameBorderX);
            yCenter = 0x4000 * (yCenter - (bottomFrameBorderY + topFrameBorderY) / 2) / (bottomFrameBorderY - topFrameBorderY);
        }

        /// <summary>
        /// Флаг, показывающий, поддерживает ли канал управление PTZ находясь в режиме мыши
        /// </summary>
        public override bool PtzMouseControlEnbled
        {
            get 
            {
                return PtzEnabled;
            }
        }

        /// <summary>
        /// Минимальная скорость для PTZ камер
        /// </summary>
        public override byte MinPtzSpeed
        {
            get
            {
                // The speed range 1..8 is fixed for all channels of this device type.
                return 1;
            }
        }

        /// <summary>
        /// Максимальная скорость для PTZ камер
        /// </summary>
        public override byte MaxPtzSpeed
        {
            get
            {
                return 8;
            }
        }

        /// <summary>
        /// Минимальный номер пресета, который можно создать на PTZ камере
        /// </summary>
        public override int MinPesetIndex
        {
            get
            {
                // Presets are 1..80 and tours are 0..7; these are fixed limits that are not read
                // from the device.
                return 1;
            }
        }

        /// <summary>
        /// Максимальный номер пресета, который можно создать на PTZ камере
        /// </summary>
        public override int MaxPresetIndex
        {
            get
            {
                return 80;
            }
        }

        /// <summary>
        /// Минимальный номер тура, который можно создать на PTZ камере
        /// </summary>
        public override int MinTourIndex
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Максимальный номер тура, который можно создать на PTZ камере
        /// </summary>
        public override int MaxTourIndex
        {
            get
            {
                return 7;
            }
        }
    }
}
