using System;
using System.Collections.Generic;
using API;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// DTO потока
    /// </summary>
    public interface IStream
    {
        /// <summary>
        /// Получение видеопотока
        /// </summary>
        event EventHandler<FrameDataEventArgs> NewFrameData;

        /// <summary>
        /// Включен ли звук
        /// </summary>
        bool AudioIsEnabled { get; set; }

        /// <summary>
        /// Разрешение
        /// </summary>
        ImageSize ImageSize { get; set; }

        /// <summary>
        /// Поддерживаемые разрешения
        /// </summary>
        IEnumerable<ImageSize> SupportedImageSizes { get; }

        /// <summary>
        /// Стандарт кодирования
        /// </summary>
        EncodeModes EncodeMode { get; set; }

        /// <summary>
        /// Кодек аудиопотока
        /// </summary>
        AudioEncodeModes AudioEncodeMode { get; set; }

        /// <summary>
        /// Поддерживаемый стандарт кодирования
        /// </summary>
        IEnumerable<EncodeModes> SupportedEncodeModes { get; }

        /// <summary>
        /// Битрейт (КБит/сек)
        /// </summary>
        int BitRate { get; set; }

        /// <summary>
        /// Частота кадров
        /// </summary>
        byte FrameRate { get; set; }

        /// <summary>
        /// Ключевой кадр
        /// </summary>
        byte KeyFrameInterval { get; set; }

        /// <summary>
        /// Тип битрейта
        /// </summary>
        BitRateTypes BitRateType { get; set; }

        /// <summary>
        /// Стандарт потока
        /// </summary>
        StreamTypes StreamType { get; }

        /// <summary>
        /// Статус
        /// </summary>
        StreamStatuses Status { get; }

        /// <summary>
        /// Родительский канал для видеопотока
        /// </summary>
        Channel CoupledChannel { get; }

        /// <summary>
        /// Нестандартный тип устройства (для режима нового SDK1.0)
        /// </summary>
        int DeviceVendorType { get; }

        /// <summary>
        /// Добавить окно вывода
        /// </summary>
        [Obsolete("В связи с отказом от воспроизведения по хэндлу, т.к. в WPF это сильно ограничивает функционал")]
        void AddPlayHandle(IntPtr hWnd);

        /// <summary>
        /// Удалить окно вывода
        /// </summary>
        [Obsolete("В связи с отказом от воспроизведения по хэндлу, т.к. в WPF это сильно ограничивает функционал")]
        void RemovePlayHandle(IntPtr hWnd);

        /// <summary>
        /// Пауза для просмотра
        /// </summary>
        /// <param name="pause">true - пауза</param>
        [Obsolete("Данный метод может только \"заморозить\" текущую картинку, но при повторном вызове ничего не происходит")]
        void RealPlayPause(bool pause);

        /// <summary>
        /// Формирование записи
        /// </summary>
        void StartRecord();

        /// <summary>
        /// Остановка формирования записи
        /// </summary>
        void StopRecord();

        /// <summary>
        /// Запрос перечня записей за интересующий временной период
        /// </summary>
        /// <param name="timeStart">Время начала интересующего промежутка</param>
        /// <param name="timeEnd">Время окончания интересующего промежутка</param>
        /// <returns>Перечень записей видеоархива</returns>
        List<FilePlayer> QueryRecordFiles(DateTime timeStart, DateTime timeEnd);

        /// <summary>
        /// Raised when Status changes to one of the StreamStatuses values.
        /// </summary>
        event EventHandler<StreamStatusChangedEventArgs> StreamStatusChanged;

        /// <summary>
        /// Stops frame delivery through NewFrameData; RestartGettingFrameData is the matching call
        /// to resume it.
        /// </summary>
        void AbortGettingFrameData();

        /// <summary>
        /// Resumes frame delivery after AbortGettingFrameData or after a stream fault.
        /// </summary>
        void RestartGettingFrameData();
    }
}
