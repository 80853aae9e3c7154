using System;
using System.Linq;
using SdkWrapper.Dahua;
using SdkWrapper.Dahua.StreamAnalyzer;

namespace Entities.DeviceOriented.Dahua
{
    /// <summary>
    /// Представляет собой воспроизводимую запись с сетевого видеорегистратора Dahua
    /// </summary>
    public class DahuaPlayBackDeviceRecord : PlayBackDeviceRecord
    {
        /// <summary>
        /// Имя файла для записи
        /// </summary>
        private const string OutputFileName = "test_downloaded_Dahua_data.avi";

        /// <summary>
        /// Delegate функции обработки сообщений о новых данных
        /// </summary>
        private FRealDataCallBack _cbDownloadDataCallBack;
        
        /// <summary>
        /// Delegate функции обработки сообщений о загрузке данных
        /// </summary>
        private FDownloadPosCallBack _cbDownloadPosCallBack;

        /// <summary>
        /// Delegate функции обработки сообщений о загрузке данных по времени
        /// </summary>
        private FTimeDownloadPosCallBack _cbTimeDownloadPosCallBack;

        /// <summary>
        /// Идентификатор воспроизведения
        /// </summary>
        private int _playbackId;

        /// <summary>
        /// Идентификатор загрузки
        /// </summary>
        private int _downloadId;

        /// <summary>
        /// Возвращает значение, которое равно True, если в данный момент есть активное скачивание, в противном случае False
        /// </summary>
        private bool _isDownloadInProgress;

        /// <summary>
        /// Дескриптор анализатора потока
        /// </summary>
        private IntPtr _anaHandle;
        /// <summary>
        /// Guards _playbackId and the analyzer between the control thread and the native data callback.
        /// </summary>
        private object _playLockObject = new object();

        /// <summary>
        /// Инициализация новый экземпляр данного класса, используя параметры
        /// </summary>
        /// <param name="netRecordFileInfo">Информация о файле записи</param>
        /// <param name="coupledChannel">Связанный канал</param>
        public DahuaPlayBackDeviceRecord(INetRecordFileInfo netRecordFileInfo, Channel coupledChannel)
            : base(netRecordFileInfo, coupledChannel)
        {
        }

        protected override SdkImplementor Imp
        {
            get
            {
                return DahuaSdkImplementor.Instance;
            }
        }

        /// <summary>
        /// Для регистрации автоматически найденного устройства соответствующим сетевым видеорегистратором получает производителя данного устройства
        /// </summary>
        public override int DeviceVendorType
        {
            get
            {
                return 1;
            }
        }

        private void PreparePlayBack()
        {
            // Any previous session is stopped first. That releases its analyzer handle before a
            // new one is created here.
            if (_playbackId != 0)
            {
                StopPlayBack();
            }

            // Callback delegates are kept in fields so they stay reachable while native code holds
            // a pointer to them. A delegate that is only local could be garbage-collected
            // mid-playback.
            if (_cbDownloadDataCallBack == null)
            {
                _cbDownloadDataCallBack = DownloadDataCallBack;
            }

            if (_cbDownloadPosCallBack == null)
            {
                _cbDownloadPosCallBack = DownloadPosCallBack;
            }

            // Analyzer creation errors are ignored, so playback can still start with a zero
            // handle. Callers must not assume frame timestamps will arrive.
            try
            {
                _anaHandle = DhStreamAnalyzer.CreateStream();
                DhStreamAnalyzer.ClearBuffer(_anaHandle);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Воспроизвидение по записи файла
        /// </summary>
        /// <param name="hWnd">Дескриптор окна</param>
        public override void StartPlaybackByFile(IntPtr hWnd)
        {
            PreparePlayBack();
            // The first device connection is used, and First throws if the device has none. The
            // returned id is what all later control calls address.
            _playbackId = Imp.PlaybackByRecordFile(CoupledChannel.CoupledDevice.DeviceConnections.First(), NetRecordFileInfo, hWnd, _cbDownloadPosCallBack, _cbDownloadDataCallBack);
        }

        /// <summary>
        /// Воcпроизведение по времени
        /// </summary>
        /// <param name="hWnd">Дескриптор окна</param>
        /// <param name="timeStart">Время начала</param>
        public override void StartPlaybackByTime(IntPtr hWnd, DateTime timeStart)
        {
            PreparePlayBack();
            // Playback runs from the requested start up to the end of this record's file.
            _playbackId = Imp.PlayBackByTimeEx(CoupledChannel.CoupledDevice.DeviceConnections.First(), CoupledChannel.ChannelNumber, timeStart, NetRecordFileInfo.EndTime, hWnd, _cbDownloadPosCallBack, _cbDownloadDataCallBack);
        }

        /// <summary>
        /// Остановка воспроиведения
        /// </summary>
        public override void StopPlayBack()
        {
            if (_playbackId == 0)
            {
                return;
            }

            // The device is asked to stop before the id is cleared. Callbacks still in flight
            // therefore keep matching until the lock below resets the id.
            Imp.StopPlayBack(_playbackId);

            // The analyzer is released under the same lock, so a callback still using it
            // finishes first.
            lock (_playLockObject)
            {
                _playbackId = 0;

                FrameInfo frameNull;
                // Leftover frames are drained and discarded so the analyzer is empty before it is
                // cleared and destroyed.
                while (DhStreamAnalyzer.GetMediaFrame(_anaHandle, out frameNull) != GetMediaFrameResult.Null)
                {

                }

                DhStreamAnalyzer.ClearBuffer(_anaHandle);


                DhStreamAnalyzer.Destroy(_anaHandle);
                // The handle is reset so a later PreparePlayBack creates a fresh analyzer instead of
                // reusing a destroyed one.
                _anaHandle = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Установка смещения времени.
        /// </summary>
        /// <param name="offsetTime">Смещение времени</param>
        /// <param name="offsetByte">Смещение байт</param>
        /// <seealso cref="SeekPlayBack"/>
        [Obsolete("Методами SDK не удается определить цену секунды")]
        public override void Seek(uint offsetTime, uint offsetByte)
        {
            Imp.SeekPlayBack(_playbackId, offsetTime, offsetByte);
        }

        /// <summary>
        /// Управление обратным воспроизведением
        /// </summary>
        /// <param name="backwardPlayDirection">Бит воспроизведения в обратном порядке</param>
        [Obsolete("Данный метод постоянно вызывает исключение при обращении к нему. Косяк китайцев, которые признали, что данная функция не поддерживается.", true)]
        public override void PlayBackControlDirection(bool backwardPlayDirection)
        {
            Imp.PlayBackControlDirection(_playbackId, backwardPlayDirection);
        }

        /// <summary>
        /// Приостановка воспроизведения
        /// </summary>
        /// <param name="pausePlayback">Останавливает воспроизведение</param>
        public override void PausePlayBack(bool pausePlayback)
        {
            Imp.PausePlayBack(_playbackId, pausePlayback);
        }

        /// <summary>
        /// Быстрое воспроизведение
        /// </summary>
        /// <returns>Успешность выполнения операции</returns>
        public override bool FastPlayBack()
        {
            return Imp.FastPlayBack(_playbackId);
        }

        /// <summary>
        /// Нормальный ход воспроизведения
        /// </summary>
        public override void NormalPlayBack()
        {
            Imp.NormalPlayBack(_playbackId);
        }

        /// <summary>
        /// Управление покадровым воспроизведением вперед или остановка покадрового воспроизведения
        /// </summary>
        /// <param name="stop">Остановить покадровое воспроизведение</param>
        public override void StepPlayBack(bool stop)
        {
            Imp.StepPlayBack(_playbackId, stop);
        }

        /// <summary>
        /// Выгрузка данных, внутренний метод
        /// </summary>
        /// <param name="timeStart">Начало записи</param>
        /// <param name="timeEnd">Конец записи</param>
        /// <param name="fileNameToSave">Имя файла для сохранения</param>
        protected override void InternalDownloadByTime(DateTime timeStart, DateTime timeEnd, string fileNameToSave)
        {
            // Only one download runs at a time. A second request while one is active is ignored
            // without notice.
            if (_downloadId != 0)
            {
                return;
            }

            var deviceConnection = CoupledChannel.CoupledDevice.DeviceConnections.FirstOrDefault();
            // With no connection the request is silently dropped, and the download id stays 0.
            if (deviceConnection == null)
            {
                return;
            }

            if (_cbTimeDownloadPosCallBack == null)
            {
                _cbTimeDownloadPosCallBack = TimeDownloadPosCallBack;
            }

            // The connection is cast to the Dahua type, so a connection of another vendor here
            // throws InvalidCastException.
            _downloadId = DhClient.DownloadByTime(((DahuaDeviceConnection)deviceConnection).LoginId, CoupledChannel.ChannelNumber, (NetTime)timeStart, (NetTime)timeEnd, fileNameToSave, _cbTimeDownloadPosCallBack);
        }

        private void TimeDownloadPosCallBack(int playhandle, uint totalsize, uint downloadedsize, int index, SdkWrapper.Dahua.NetRecordFileInfo netrecordfileinfo,
            IntPtr userdata)
        {
            // Adapts the time-download callback to the common progress handler, ignoring the file
            // index and record info.
            DownloadPosCallBack(playhandle, totalsize, downloadedsize, userdata);
        }

        /// <summary>
        /// Выгрузка данных
        /// </summary>
        /// <param name="fileNameToSave">Имя файла для сохранения</param>
        protected override void DownloadByFile(string fileNameToSave)
        {
            // Download by file is done as a download by time over the file's own start and end.
            var dhNetRecordFileInfo = ((DahuaNetRecordFileInfo)NetRecordFileInfo).Struct;

            InternalDownloadByTime((DateTime)dhNetRecordFileInfo.startTime, (DateTime)dhNetRecordFileInfo.endTime, fileNameToSave);
        }

        public override void StopDownload()
        {
            if (_downloadId == 0)
            {
                return;
            }
            DhClient.StopDownload(_downloadId);
            // The id is cleared after stopping so a new download can be started.
            _downloadId = 0;
        }

        public override bool SlowPlayBack()
        {
            return Imp.SlowPlayBack(_playbackId);
        }

        private void DownloadDataCallBack(int playId, uint dataType, IntPtr buffer, uint bufferSize, IntPtr dwUser)
        {
            // The lock is held while the analyzer is used, so StopPlayBack cannot destroy it
            // meanwhile.
            lock (_playLockObject)
            {
                // Data that arrives for a playback id other than the current one is dropped. After
                // StopPlayBack sets the id to 0 under the same lock, late callbacks from the
                // stopped session do nothing.
                if (playId != _playbackId)
                {
                    return;
                }

                // Raw data is forwarded before the analyzer runs, so subscribers still get every
                // buffer even if frame parsing throws below.
                OnNewFrameData(new FrameDataEventArgs(buffer, bufferSize, 0));

                try
                {
                    DhStreamAnalyzer.InputData(_anaHandle, buffer, (int)bufferSize);
                    FrameInfo frameInfo;
                    FrameInfoEventArgs frameInfoEventArgs = null;
                    // All complete frames buffered so far are drained on each call. One input buffer
                    // may yield zero, one or several frames.
                    while (DhStreamAnalyzer.GetMediaFrame(_anaHandle, out frameInfo) != GetMediaFrameResult.Null)
                    {
                        if (frameInfo.nType == MediaType.Video)
                        {
                            if (frameInfo.nSubType == FrameSubType.VIDEO_I_FRAME || frameInfo.nSubType == FrameSubType.VIDEO_P_FRAME || frameInfo.nSubType == FrameSubType.VIDEO_B_FRAME || frameInfo.nSubType == FrameSubType.VIDEO_JPEG_FRAME || frameInfo.nSubType == FrameSubType.VIDEO_S_FRAME)
                            {
                                // Frames with a zero year carry no usable timestamp and are skipped,
                                // so no DateTime is built from them. A non-zero but out-of-range field
                                // makes the DateTime constructor throw, and the catch below swallows
                                // it.
                                if (frameInfo.nYear != 0)
                                {
                                    frameInfoEventArgs = new FrameInfoEventArgs(new DateTime((int)frameInfo.nYear, (int)frameInfo.nMonth, (int)frameInfo.nDay, (int)frameInfo.nHour, (int)frameInfo.nMinute, (int)frameInfo.nSecond, (int)frameInfo.nMSecond));
                                    OnNewFrameInfo(frameInfoEventArgs);
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        private void DownloadPosCallBack(int playHandle, uint totalSize, uint downloadedSize, IntPtr userData)
        {
            // Playback reports its position here too; only the current download's reports count.
            if (playHandle != _downloadId)
            {
                return;
            }

            // A downloaded size of 0xFFFFFFFF is treated as the completion signal rather than as a
            // byte count. The download handle is released before completion is announced, so
            // handlers see no active download.
            if (downloadedSize == 0xFFFFFFFF)
            {
                StopDownload();
                OnDownloadCompleted();
                return;
            }
            
            // Progress is reported as a whole percentage of totalSize, using unsigned integer
            // division that truncates. For example, 750 of 1000 bytes gives 75. The product is
            // taken in 64 bits, as 32 bits wrap past about 43 MB.
            OnDownloadProgressUpdated(new DownloadProgressUpdatedEventArgs((uint)((ulong)downloadedSize*100/totalSize)));
        }
    }
}
