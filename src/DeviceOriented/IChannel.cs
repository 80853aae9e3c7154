using System;
using System.Collections.Generic;
using System.ComponentModel;
using API;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// DTO канала
    /// </summary>
    public interface IChannel : INotifyPropertyChanged
    {
        /// <summary>
        /// A Guid that identifies the channel, kept apart from the numeric Id and the
        /// ChannelNumber.
        /// </summary>
        Guid ChannelGuid { get; }

        /// <summary>
        /// Номер
        /// </summary>
        int ChannelNumber { get; }

        /// <summary>
        /// Название
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Потоки
        /// </summary>
        IEnumerable<IStream> Streams { get; }

        /// <summary>
        /// Включено ли текстовое наложение
        /// </summary>
        bool WatermarkEnabled { get; set; }

        /// <summary>
        /// Текстовое наложение
        /// </summary>
        string WatermarkText { get; set; }

        /// <summary>
        /// Доступно ли текстовое наложение
        /// </summary>
        bool WatermarkAbility { get; }

        /// <summary>
        /// Сообщение трейссы и т.д.
        /// </summary>
        string Message { get; }

        /// <summary>
        /// Инициализирован ли канал
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// Статус
        /// </summary>
        ChannelStatuses Status { get; }

        /// <summary>
        /// К какому сопряжено устройство
        /// </summary>
        IDevice CoupledDevice { get; }

        /// <summary>
        /// На изменение статуса
        /// </summary>
        event EventHandler<ChannelStatusChangedEventArgs> ChannelStatusChanged;

        /// <summary>
        /// На инициализацию канала
        /// </summary>
        event EventHandler OnChannelInitialized;

        /// <summary>
        /// ID
        /// </summary>
        long Id { get; }

        /// <summary>
        /// Запрос перечня записей видеоархива за интересующий временной период
        /// </summary>
        /// <param name="timeStart">Время начала интересующего промежутка</param>
        /// <param name="timeEnd">Время окончания интересующего промежутка</param>
        /// <returns>Перечень записей видеоархива</returns>
        List<PlayBackDeviceRecord> QueryRecordFiles(DateTime timeStart, DateTime timeEnd);

        /// <summary>
        /// Refreshes Name; it takes no arguments and returns nothing, so the new name shows only
        /// through the property.
        /// </summary>
        void UpdateName();

        /// <summary>
        /// Доступно ли управление ПТЗ камерой
        /// </summary>
        bool PtzEnabled { get; }

        /// <summary>
        /// Скорость 
        /// (от <see cref="MinPtzSpeed"/> - низшая или до <see cref="MaxPtzSpeed"/> - высшая)
        /// </summary>
        /// <exception cref="SdkWrapperException"></exception>
        byte PtzSpeed { get; set; }

        /// <summary>
        /// Доступны ли операции ПТЗ по перемещению (стрелками) камеры
        /// 
        /// По иерархии объекта <see cref="IDevice"/> определяется наличие функции управления ПТЗ камерой,
        /// которая доступна у видеокамер (IPC), цифровых станций видеонаблюдения (DVS), сетевых видеодекодеров(NVD)
        /// </summary>
        bool PtzMouseControlEnbled { get; }

        /// <summary>
        /// Lower bound of PtzSpeed; values set on PtzSpeed are meant to lie between this and
        /// MaxPtzSpeed.
        /// </summary>
        byte MinPtzSpeed { get; }

        /// <summary>
        /// Upper bound of PtzSpeed; both bounds are bytes, so the range can never exceed 0 to 255.
        /// </summary>
        byte MaxPtzSpeed { get; }

        /// <summary>
        /// Минимальный номер PTZ предустановки
        /// </summary>
        int MinPesetIndex { get; }

        /// <summary>
        /// Максимальный номер PTZ предустановки
        /// </summary>
        int MaxPresetIndex { get; }

        /// <summary>
        /// Минимальный номер PTZ маршрута
        /// </summary>
        int MinTourIndex { get; }

        /// <summary>
        /// Максимальный номер PTZ маршрута
        /// </summary>
        int MaxTourIndex { get; }

        /// <summary>
        /// Для стрелочного управления ПТЗ: начало
        /// Для перемещения камеры: перемещение начать
        /// </summary>
        /// <param name="ptzDirectionCommand">Команда перемещения</param>
        /// <exception cref="SdkWrapperException"></exception>
        void PtzMoveOperationStart(PtzDirectionCommand ptzDirectionCommand);

        /// <summary>
        /// Для стрелочного управления ПТЗ: окончание
        /// Для перемещения камеры: перемещение остановить
        /// </summary>
        /// <param name="ptzDirectionCommand">Направление</param>
        /// <exception cref="SdkWrapperException"></exception>
        void PtzMoveOperationStop(PtzDirectionCommand ptzDirectionCommand);

        /// <summary>
        /// Операция управления ПТЗ - перход к координате видимого изображения
        /// </summary>
        /// <param name="leftFrameBorderX">Координата окна изображения на левой границе</param>
        /// <param name="rightFrameBorderX">Координата окна изображения на правой границе</param>
        /// <param name="topFrameBorderY">Координата окна изображения на верхней границе</param>
        /// <param name="bottomFrameBorderY">Координата окна изображения на нижней границе</param>
        /// <param name="wpfPointX1">Координата точки, на которую нажал или отпустил оператор кнопку мыши</param>
        /// <param name="wpfPointY1">Координата точки, на которую нажал или отпустил оператор кнопку мыши</param>
        /// <param name="wpfPointX2">Координата точки, на которую нажал или отпустил оператор кнопку мыши</param>
        /// <param name="wpfPointY2">Координата точки, на которую нажал или отпустил оператор кнопку мыши</param>
        void PtzFastGoTo(int leftFrameBorderX, int rightFrameBorderX, int topFrameBorderY, int bottomFrameBorderY, int wpfPointX1, int wpfPointY1, int wpfPointX2, int wpfPointY2);

        /// <summary>
        /// Управление ПТЗ - перейти к предустановке
        /// </summary>
        /// <param name="presetNumber">Номер предустановки</param>
        void PtzGoToPreset(int presetNumber);

        /// <summary>
        /// Запустить маршрут
        /// </summary>
        /// <param name="tourNumber">Маршрут</param>
        void PtzStartTour(int tourNumber);

        /// <summary>
        /// Остановить маршрут
        /// </summary>
        void PtzStopTour();

        /// <summary>
        /// Запустить сканиование (авторежим)
        /// </summary>
        void PtzStartLineScan();

        /// <summary>
        /// Остановить сканирование (авторежим)
        /// </summary>
        void PtzStopLineScan();

        /// <summary>
        /// RTSP
        /// </summary>
        List<Rtsp> Rtsps { get; set; }

        /// <summary>
        /// Можно ли для данной видеокамеры проверить месячный журнал записей устройства
        /// </summary>
        bool IsQuickMonthQueryCheckRecordsSupported { get; }

        /// <summary>
        /// Номер видеопотока, который будет использован для опроса записей видеоисториии с видеоустройства.
        /// На основе canBeUsedForRecording.
        /// </summary>
        StreamTypes RecordStreamType { get; set; }

        /// <summary>
        /// Видеопоток для проверки архива
        /// На основе RecordStreamType.
        /// </summary>
        IStream RecordedStream { get; }
        
        /// <summary>
        /// Быстрый опрос дневного журнала записей видеоисториии для составления списка проверки месячного журнала.
        /// </summary>
        /// <param name="dateTime">Проверяемый месяц</param>
        IEnumerable<byte> QuickMonthQueryCheckRecords(DateTime dateTime);

        /// <summary>
        /// Checks for recordings on the given date and returns only true or false, not the records
        /// themselves.
        /// </summary>
        bool QueryCheckRecords(DateTime dateTime);

        /// <summary>
        /// The slow counterpart of QuickMonthQueryCheckRecords; it takes the same month argument
        /// and also returns a sequence of bytes.
        /// </summary>
        IEnumerable<byte> SlowMonthQueryCheckRecords(DateTime dateTime);
    }
}
