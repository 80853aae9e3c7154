using System;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Класс расширений для StreamTypes
    /// </summary>
    public static class StreamTypesExtensions
    {
        /// <summary>
        /// Возвращает строку для заголовка потока устройства
        /// </summary>
        /// <param name="enumValue">Значение, для которого требуется получить строку</param>
        /// <returns>Строку для заголовка потока устройства</returns>
        public static string GetTitleString(this StreamTypes enumValue)
        {
            switch (enumValue)
            {
                case StreamTypes.MainStream:
                    return Resources.MainStreamTitle;
                case StreamTypes.ExtraStream1:
                    return Resources.ExtraStream1Title;
                case StreamTypes.ExtraStream2:
                    return Resources.ExtraStream2Title;
                case StreamTypes.ExtraStream3:
                    return Resources.ExtraStream3Title;
                case StreamTypes.JpgSnapshot:
                    return Resources.JpgSnapshotTitle;
            }

            return enumValue.ToString();
        }

        /// <summary>
        /// Возвращает короткую строку для заголовка потока устройства
        /// </summary>
        /// <param name="enumValue">Значение, для которого требуется получить строку</param>
        /// <returns>Короткую строку для заголовка потока устройства</returns>
        public static string GetShortTitleString(this StreamTypes enumValue)
        {
            switch (enumValue)
            {
                case StreamTypes.MainStream:
                    return Resources.MainStreamShortTitle;
                case StreamTypes.ExtraStream1:
                    return Resources.ExtraStream1ShortTitle;
                case StreamTypes.ExtraStream2:
                    return Resources.ExtraStream2ShortTitle;
                case StreamTypes.ExtraStream3:
                    return Resources.ExtraStream3ShortTitle;
                case StreamTypes.JpgSnapshot:
                    return Resources.JpgSnapshotShortTitle;
            }

            return enumValue.ToString();
        }

        /// <summary>
        /// Возвращает целочисленный код потока, используемый в БД
        /// </summary>
        /// <param name="enumValue">Значение, для которого требуется получить код</param>
        /// <returns>Код потока, используемый в БД</returns>
        public static long GetDbId(this StreamTypes enumValue)
        {
            switch (enumValue)
            {
                case StreamTypes.MainStream:
                    return 0;
                case StreamTypes.ExtraStream1:
                    return 1;
                case StreamTypes.ExtraStream2:
                    return 2;
                case StreamTypes.ExtraStream3:
                    return 3;
                case StreamTypes.JpgSnapshot:
                    return 4;
            }

            throw new ArgumentOutOfRangeException("enumValue");
        }

        /// <summary>
        /// Возвращает тип потока по целочисленному коду из базы данных
        /// </summary>
        /// <param name="id">Целочисленный код из БД</param>
        /// <returns>Тип потока</returns>
        public static StreamTypes GetStreamTypesFromDbId(long id)
        {
            if (id == 0)
                return StreamTypes.MainStream;
            if (id == 1)
                return StreamTypes.ExtraStream1;
            if (id == 2)
                return StreamTypes.ExtraStream2;
            if (id == 3)
                return StreamTypes.ExtraStream3;
            if (id == 4)
                return StreamTypes.JpgSnapshot;

            throw new ArgumentOutOfRangeException("id");
        }
    }
}
