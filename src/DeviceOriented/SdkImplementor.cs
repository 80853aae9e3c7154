using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Абстрактный класс реализации соединения взаимодействия с устройством
    /// </summary>
    public abstract class SdkImplementor
    {
        /// <summary>
        /// Скорость по умолчанию для линейного сканирования PTZ
        /// </summary>
        public const uint DefaultSpeedForPtzPerformLineScan = 4;

        /// <summary>
        /// Each vendor implementation supplies its own factory and alarm service.
        /// </summary>
        internal abstract VendorFactory Factory { get; }

        internal abstract AlarmService AlarmService { get; }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private static readonly Encoding _currentEncoding = Encoding.GetEncoding("windows-1251");

        /// <summary>
        /// Очищает в памяти указанное количество байт, начиная с указанного ссылкой места
        /// </summary>
        /// <param name="dest">Указатель на блок данных для очистки</param>
        /// <param name="size">Размер очищаемых данных</param>
        [DllImport("Kernel32.dll", EntryPoint = "RtlZeroMemory")]
        public static extern void ZeroMemory(IntPtr dest, int size);

        /// <summary>
        /// SendARP resolves an IPv4 address to a hardware address through an ARP request.
        /// </summary>
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        private static extern int SendARP(int destIp, int srcIp, byte[] macAddr, ref uint physicalAddrLen);

        /// <summary>
        /// Запускает поиск оборудования
        /// </summary>
        /// <param name="onNewDevice">Обработчик новых событий поиска устройств</param>
        public abstract void StartSearchDevices(Action<SearchDevicesEventArgs> onNewDevice);

        /// <summary>
        /// Останавливает поиск оборудования
        /// </summary>
        public abstract void StopSearchDevices();

        /// <summary>
        /// Возвращает информаицю о перечне каналов устройства по каналу соединения с устройством и количество каналов
        /// </summary>
        /// <param name="deviceConnection">Канал соединения с устройством</param>
        /// <param name="channelCount">Количество каналов</param>
        public abstract List<string> GetChannelNames(DeviceConnection deviceConnection, int channelCount);

        /// <summary>
        /// Производит выход из видеорегистратора по идентификатору входа
        /// </summary>
        /// <param name="loginId">Идентификатор входа</param>
        public abstract void Logout(int loginId);

        /// <summary>
        /// Начинает вещание для идентификатора входа, идентификатора канала и типа потока
        /// </summary>
        /// <param name="deviceConnection">Канал соединения с устройством</param>
        /// <param name="channelNum">Номер канала</param>
        /// <param name="streamType">Тип потока</param>
        /// <returns>Идентификатор порта вещания</returns>
        public abstract int RealPlayStart(DeviceConnection deviceConnection, int channelNum, StreamTypes streamType);

        /// <summary>
        /// Осуществляет паузу вещания
        /// </summary>
        /// <param name="nPort">Порт вещания</param>
        /// <param name="pause">Является ли вещание паузой</param>
        public abstract void RealPlayPause(int nPort, bool pause);

        /// <summary>
        /// Привязывает вещание к индентификатору окна
        /// </summary>
        /// <param name="hWnd">Дескриптор окна</param>
        /// <returns>Идентификатор порта вещания</returns>
        public abstract int BindHwndToPort(IntPtr hWnd);

        public abstract void UnbindHwndFromPort(int nPort);

        /// <summary>
        /// Остонавливает вещане
        /// </summary>
        /// <param name="playId">Идентификатор вещания</param>
        public abstract void RealPlayStop(int playId);

        /// <summary>
        /// Запускает запись
        /// </summary>
        /// <param name="playId">Идентификатор вещания</param>
        /// <param name="fileName">Имя файла</param>
        public abstract void StartRecord(int playId, string fileName);

        /// <summary>
        /// Останавливает запись
        /// </summary>
        /// <param name="playId">Идентификатор вещания</param>
        public abstract void StopRecord(int playId);

        /// <summary>
        /// Получает незанятый идентификатор порта вещания
        /// </summary>
        /// <returns>Идентификатор порта вещания</returns>
        public abstract int GetFreePort();

        /// <summary>
        /// Освобождает идентификатор по индентификатору порта
        /// </summary>
        /// <param name="nPort">Идентификатор порта вещания</param>
        public abstract void ReleasePort(int nPort);

        /// <summary>
        /// Вводит данные
        /// </summary>
        /// <param name="nPort">Порт вещания</param>
        /// <param name="buffer">Указатель на данные</param>
        /// <param name="nSize">Размер данных</param>
        public abstract void InputData(int nPort, IntPtr buffer, uint nSize);

        /// <summary>
        /// Устанавливает обратный вызов для идентификатора вещания и функции обратного вызова
        /// </summary>
        /// <param name="playId">Идентификатор вещания</param>
        /// <param name="cbRealDataCallBack">Функция обратного вызова</param>
        public abstract void SetRealDataCallBack(int playId, Delegate cbRealDataCallBack);

        /// <summary>
        /// Получает событие конца файла для порта вещания и функции обратного вызова
        /// </summary>
        /// <param name="nPort">Порт вещания</param>
        /// <param name="cbFileEnd">Функция обратного вызова</param>
        public abstract void SetFileEndCallBack(int nPort, Delegate cbFileEnd);

        /// <summary>
        /// Открывает файл для порта вещания и имени файла
        /// </summary>
        /// <param name="nPort">Порт вещания</param>
        /// <param name="fileName">Имя файла</param>
        public abstract void OpenFile(int nPort, string fileName);

        /// <summary>
        /// Закрывает файл для указанного порта вещания
        /// </summary>
        /// <param name="nPort">Порт вещания</param>
        public abstract void CloseFile(int nPort);

        /// <summary>
        /// Запрашивает информацию о файле записи видеокамеры, привязанной к устройству
        /// </summary>
        /// <param name="deviceConnection">Канал соединения с устройством</param>
        /// <param name="channelId">Идентификатор канала</param>
        /// <param name="timeStart">Начало записи</param>
        /// <param name="timeEnd">Конец записи</param>
        /// <returns>Информация о файле записи видеокамеры</returns>
        public abstract List<INetRecordFileInfo> QueryRecordFiles(DeviceConnection deviceConnection, int channelId, DateTime timeStart, DateTime timeEnd);

        /// <summary>
        /// Воспроизведение по файлу записи
        /// </summary>
        /// <param name="deviceConnection">Канал соединения с устройством</param>
        /// <param name="netRecordFileInfo">Информация о файле записи</param>
        /// <param name="hWnd">Дескриптор окна</param>
        /// <param name="cbDownloadPosCallBack">Функция обратного вызова для записи</param>
        /// <param name="cbRealDataCallBack">Функция обратного вызова для видеопотока</param>
        /// <returns>Идентификатор воспроизведения</returns>
        public abstract int PlaybackByRecordFile(DeviceConnection deviceConnection, INetRecordFileInfo netRecordFileInfo,
            IntPtr hWnd, Delegate cbDownloadPosCallBack, Delegate cbRealDataCallBack);

        /// <summary>
        /// Остнавливает воспроизведение по идентификатору воспроизведения
        /// </summary>
        /// <param name="playbackId">Идентификатор воспроизведения</param>
        public abstract void StopPlayBack(int playbackId);

        /// <summary>
        /// Устанавливает смещение времени для идентификатора воспроизведения
        /// </summary>
        /// <param name="playbackId">Идентификатор воспроизведения</param>
        /// <param name="offsetTime">Смещение времени</param>
        /// <param name="offsetByte">Смещение байт</param>
        public abstract void SeekPlayBack(int playbackId, uint offsetTime, uint offsetByte);

        /// <summary>
        /// Управление обратным воспроизведением
        /// </summary>
        /// <param name="playbackId">Идентификатор воспроизведения</param>
        /// <param name="backwardPlayDirection">Бит воспроизведения в обратном порядке</param>
        public abstract void PlayBackControlDirection(int playbackId, bool backwardPlayDirection);

        /// <summary>
        /// Приостановка воспроизведения
        /// </summary>
        /// <param name="playbackId">Идентификатор воспроизведения</param>
        /// <param name="pausePlayback">Останавливает воспроизведение</param>
        public abstract void PausePlayBack(int playbackId, bool pausePlayback);

        /// <summary>
        /// Быстрое воспроизведение
        /// </summary>
        /// <param name="playbackId">Идентификатор воспроизведения</param>
        /// <returns>Успешность выполнения операции</returns>
        public abstract bool FastPlayBack(int playbackId);

        /// <summary>
        /// Медленное воспроизведение
        /// </summary>
        /// <param name="playbackId">Идентификатор воспроизведения</param>
        /// <returns>Успешность выполнения операции</returns>
        public abstract bool SlowPlayBack(int playbackId);

        /// <summary>
        /// Обычный ход воспроизведения
        /// </summary>
        /// <param name="playbackId">Идентификатор воспроизведения</param>
        public abstract void NormalPlayBack(int playbackId);

        /// <summary>
        /// Управление покадровым воспроизведением вперед или остановка покадрового воспроизведения
        /// </summary>
        /// <param name="playbackId">Идентификатор воспроизведения</param>
        /// <param name="stop">Остановить покадровое воспроизведение</param>
        public abstract void StepPlayBack(int playbackId, bool stop);

        /// <summary>
        /// Получения файла по времени.
        /// </summary>
        /// <param name="deviceConnection">Канал соединения с устройством</param>
        /// <param name="channelId">Идентификатор канала</param>
        /// <param name="timeStart">Начало записи</param>
        /// <param name="timeEnd">Конец записи</param>
        /// <param name="fileNameToSave">Имя файла для сохранения</param>
        /// <param name="cbDownloadPosCallBack">Функция обратного вызова для хода загрузки</param>
        /// <returns>Идентификатор загрузки</returns>
        public abstract int DownloadByTime(DeviceConnection deviceConnection, int channelId, DateTime timeStart, DateTime timeEnd, string fileNameToSave, Delegate cbDownloadPosCallBack);

        /// <summary>
        /// Воспроизведение по времени
        /// </summary>
        /// <param name="deviceConnection">Канал соединения с устройством</param>
        /// <param name="channelId">Идентификатора канала</param>
        /// <param name="timeStart">Время начала</param>
        /// <param name="timeEnd">Время конца</param>
        /// <param name="hWnd">Дескриптор окна</param>
        /// <param name="cbDownloadPosCallBack">Функция обратного вызова для позиции воспроизведения</param>
        /// <param name="cbRealDataCallBack">Функция обратного вызова для видеопотока</param>
        /// <returns>Идентификатор воспроизведения</returns>
        public abstract int PlayBackByTimeEx(DeviceConnection deviceConnection,
            int channelId, DateTime timeStart, DateTime timeEnd, IntPtr hWnd, Delegate cbDownloadPosCallBack,
            Delegate cbRealDataCallBack);

        /// <summary>
        /// Перемешение PTZ (Pan- Tilt - Zoom)
        /// </summary>
        /// <param name="deviceConnection">Канал соединения с устройством</param>
        /// <param name="channelId">Идентификатор канала</param>
        /// <param name="ptzDirectionCommand">Команда направления Pan-Tilt-Zoom (PTZ)</param>
        /// <param name="ptzSpeed">Скорость Pan-Tilt-Zoom (PTZ)</param>
        /// <param name="performStop">Выполнить останов</param>
        public abstract void PtzMove(DeviceConnection deviceConnection, int channelId,
            PtzDirectionCommand ptzDirectionCommand, byte ptzSpeed, bool performStop);

        /// <summary>
        /// Перемещает PTZ (Pan- Tilt - Zoom) на указанную дельту x, y,  Zoom
        /// </summary>
        /// <param name="deviceConnection">Канал соединения с устройством</param>
        /// <param name="channelId">Идентификатор канала</param>
        /// <param name="shiftX">Координата x</param>
        /// <param name="shiftY">Координата y</param>
        /// <param name="shiftZoom">Zoom</param>
        public abstract void PtzFastGoTo(DeviceConnection deviceConnection, int channelId, int shiftX, int shiftY,
            int shiftZoom);

        /// <summary>
        /// Переход к предустановке PTZ (Pan- Tilt - Zoom) с указанным номером
        /// </summary>
        /// <param name="deviceConnection">Канал соединения с устройством</param>
        /// <param name="channelId">Идентификатор канала</param>
        /// <param name="presetNumber">Номер предустановки</param>
        public abstract void PtzGoToPreset(DeviceConnection deviceConnection, int channelId, int presetNumber);

        /// <summary>
        /// Выполнение тура PTZ (Pan- Tilt - Zoom) с указанным номером
        /// </summary>
        /// <param name="deviceConnection">Канал соединения с устройством</param>
        /// <param name="channelId">Идентификатор канала</param>
        /// <param name="tourNumber">Номер тура</param>
        /// <param name="ptzTourAction">Действие PTZ тура.</param>
        public abstract void PtzPerformTour(DeviceConnection deviceConnection, int channelId,
            int tourNumber, PtzTourAction ptzTourAction);

        /// <summary>
        /// Выполнение с указанным значением линейного сканирования PTZ (Pan- Tilt - Zoom) для соединения с устройством
        /// </summary>
        /// <param name="deviceConnection">Канал соединения с устройством</param>
        /// <param name="channelId">Идентификатор канала</param>
        /// <param name="performStop">Выполнение останова</param>
        /// <param name="speed">Скорость Pan- Tilt - Zoom</param>
        public abstract void PtzPerformLineScan(DeviceConnection deviceConnection, int channelId, bool performStop,
            uint speed =
                DefaultSpeedForPtzPerformLineScan);

        /// <summary>
        /// Текущая кодировка
        /// </summary>
        internal virtual Encoding CurrentEncoding
        {
            // Derived classes may override this to use a device-specific encoding. By default it
            // is windows-1251.
            get
            {
                return _currentEncoding;
            }
        }

        /// <summary>
        /// Байты в строку
        /// </summary>
        /// <param name="bytes">Байты</param>
        /// <returns>Строка</returns>
        public string BytesToString(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }
            // Embedded and trailing NUL characters from fixed-size device buffers are removed
            // everywhere in the string, not just at the end. A null input gives null.
            return CurrentEncoding.GetString(bytes).Replace("\0", "");
        }

        /// <summary>
        /// По умолчанию используется кодировка «windows-1251» для преобразования байт в строку
        /// </summary>
        /// <param name="bytes">Байты</param>
        /// <returns>Строка</returns>
        public static string DefaultBytesToString(byte[] bytes)
        {
            if (bytes == null)
            {
                return null;
            }
            // Always uses windows-1251, regardless of any CurrentEncoding override in a derived
            // class.
            return _currentEncoding.GetString(bytes).Replace("\0", "");
        }

        /// <summary>
        /// Строку в байты
        /// </summary>
        /// <param name="str">Строка</param>
        /// <returns>Байты</returns>
        internal byte[] StringToBytes(string str)
        {
            // A null string makes GetBytes throw.
            return CurrentEncoding.GetBytes(str);
        }

        /// <summary>
        /// Строку в байты с указанием байт
        /// </summary>
        /// <param name="str">Строка</param>
        /// <param name="bytes">Байты</param>
        internal void StringToBytes(string str, ref byte[] bytes)
        {
            // The target is cleared first so that bytes from an earlier, longer value do not
            // remain after the new text. The array must be large enough for the encoded string, or
            // GetBytes throws. Nothing reserves room for a terminating zero.
            Array.Clear(bytes, 0, bytes.Length);
            CurrentEncoding.GetBytes(str, 0, str.Length, bytes, 0);
        }

        /// <summary>
        /// Возвращает mac-адрес по ip-адресу
        /// </summary>
        /// <param name="ipAddress">IP-адрес</param>
        /// <returns>Mac-адрес</returns>
        public static string GetMac(string ipAddress)
        {
            // IPAddress.Parse throws FormatException for text that is not an address, and that
            // exception reaches the caller.
            IPAddress address = IPAddress.Parse(ipAddress);
            var macAddr = new byte[6];
            uint macAddrLen = (uint)macAddr.Length;
            // SendARP takes the IPv4 address as an int built from the address bytes in network
            // order. Only IPv4 fits, because an IPv6 address yields 16 bytes and only the first 4
            // are read. A zero source address lets the system choose the interface.
            int reply = SendARP(BitConverter.ToInt32(address.GetAddressBytes(), 0), 0, macAddr, ref macAddrLen);

            // Any non-zero result from SendARP, such as an unreachable host, yields an empty
            // string rather than an exception.
            if (reply != 0)
            {
                return string.Empty;
            }

            // The returned length, not the buffer size, decides how many octets are formatted. For
            // example, six bytes give "00:1a:2b:3c:4d:5e".
            var str = new string[macAddrLen];
            for (int i = 0; i < macAddrLen; i++)
            {
                str[i] = macAddr[i].ToString("x2");
            }

            return string.Join(":", str);
        }

        /// <summary>
        /// Получает структуру по указателю его и размеру байтового массива
        /// </summary>
        /// <typeparam name="TStruct">Тип структуры</typeparam>
        /// <param name="buf">Указатель на байтовый массив</param>
        /// <param name="bufSize">Размер байтового масива</param>
        /// <returns>Структура</returns>
        public static TStruct GetStructure<TStruct>(IntPtr buf, uint bufSize)
            where TStruct : struct
        {
            int structureSize = Marshal.SizeOf(typeof(TStruct));
            // Rejects buffers smaller than the structure so that PtrToStructure never reads past
            // the supplied data. Larger buffers are accepted, and the extra bytes are ignored.
            if (bufSize < structureSize)
            {
                throw new InvalidOperationException("Размер полученных данных меньше размера структуры");
            }
            return (TStruct)Marshal.PtrToStructure(buf, typeof(TStruct));
        }

        /// <summary>
        /// Получает структуру типа TStruct, по указанному функтору
        /// </summary>
        /// <typeparam name="TStruct">Тип структуры</typeparam>
        /// <param name="func">Функция, производящая заполнение байтового масива.</param>
        /// <returns>Структура типа TStruct</returns>
        protected static TStruct GetStructure<TStruct>(Func<IntPtr, int, uint> func)
            where TStruct : struct
        {
            TStruct tStruct;
            // The buffer size is the marshaled size of the structure, which can differ from its
            // managed size.
            int structureSize = Marshal.SizeOf(typeof(TStruct));
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(structureSize);
                // The memory is zeroed before the callback fills it, so fields the callback leaves
                // untouched read back as zero. The callback's return value is ignored.
                ZeroMemory(ptr, structureSize);
                func.Invoke(ptr, structureSize);
                tStruct = (TStruct)Marshal.PtrToStructure(ptr, typeof(TStruct));
            }
            finally
            {
                // The memory is freed even if the callback or the marshaling throws. The zero
                // check covers a failed allocation.
                if (ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }

            return tStruct;
        }

        /// <summary>
        /// Размещает структуру в неуправляемой памяти и выполняет над ней указанное действие
        /// </summary>
        /// <typeparam name="TStruct">Тип структуры</typeparam>
        /// <param name="tStruct">Структура, с которой производятся действия</param>
        /// <param name="action">Действие над указателем на структуру и её размером</param>
        protected static void SetStructure<TStruct>(TStruct tStruct, Action<IntPtr, int> action)
            where TStruct : struct
        {
            int structureSize = Marshal.SizeOf(tStruct);
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(structureSize);
                ZeroMemory(ptr, structureSize);
                // False means the zeroed block holds no earlier structure whose fields would need
                // freeing. The structure is only valid during the action, because the memory is
                // freed right after it.
                Marshal.StructureToPtr(tStruct, ptr, false);
                action.Invoke(ptr, structureSize);
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }
        }
    }
}
