/*
 * Base class for a record stored on a device. It keeps the file information and the owning channel
 * given at construction, and leaves playback and download to vendor subclasses through abstract
 * members. The public Download and DownloadByTime only forward to the protected DownloadByFile and
 * InternalDownloadByTime, so subclasses do the work behind a fixed public entry. Subclasses report
 * frames, progress and completion through the protected On methods, which raise the public events.
 * The optional controls throw NotSupportedException unless a subclass overrides them.
 */
using System;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Запись на устройстве, которую можно воспроизвести или выгрузить
    /// </summary>
    public abstract class PlayBackDeviceRecord
    {
        protected PlayBackDeviceRecord(INetRecordFileInfo netRecordFileInfo, Channel coupledChannel)
        {
            // Both values are stored as given, with no null check. Their setters are private, so
            // they cannot change after construction.
            NetRecordFileInfo = netRecordFileInfo;
            CoupledChannel = coupledChannel;
        }

        /// <summary>
        /// Новые данные воспроизведения
        /// </summary>
        public event EventHandler<FrameDataEventArgs> NewFrameData;

        /// <summary>
        /// Время очередного воспроизводимого кадра
        /// </summary>
        public event EventHandler<FrameInfoEventArgs> NewFrameInfo;

        public event EventHandler<DownloadProgressUpdatedEventArgs> DownloadProgressUpdated;

        public event EventHandler DownloadCompleted;

        protected abstract SdkImplementor Imp { get; }

        public abstract int DeviceVendorType { get; }

        /// <summary>
        /// Информация о файле записи
        /// </summary>
        public INetRecordFileInfo NetRecordFileInfo { get; private set; }

        /// <summary>
        /// Канал, которому принадлежит запись
        /// </summary>
        public Channel CoupledChannel { get; private set; }

        public abstract void StartPlaybackByFile(IntPtr hWnd);

        public abstract void StartPlaybackByTime(IntPtr hWnd, DateTime timeStart);

        public abstract void StopPlayBack();

        public abstract void PausePlayBack(bool pausePlayback);

        public abstract bool FastPlayBack();

        public abstract bool SlowPlayBack();

        /// <summary>
        /// Throws unless overridden, so callers must expect NotSupportedException from devices
        /// whose subclass does not offer this control. The same holds for the three methods below.
        /// </summary>
        public virtual void NormalPlayBack()
        {
            throw new NotSupportedException();
        }

        public virtual void StepPlayBack(bool stop)
        {
            throw new NotSupportedException();
        }

        public virtual void Seek(uint offsetTime, uint offsetByte)
        {
            throw new NotSupportedException();
        }

        public virtual void PlayBackControlDirection(bool backwardPlayDirection)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Выгружает часть записи между указанными моментами в файл
        /// </summary>
        public void DownloadByTime(DateTime timeStart, DateTime timeEnd, string fileNameToSave)
        {
            InternalDownloadByTime(timeStart, timeEnd, fileNameToSave);
        }

        /// <summary>
        /// Выгружает всю запись в файл
        /// </summary>
        public void Download(string fileNameToSave)
        {
            DownloadByFile(fileNameToSave);
        }

        public abstract void StopDownload();

        protected abstract void InternalDownloadByTime(DateTime timeStart, DateTime timeEnd, string fileNameToSave);

        protected abstract void DownloadByFile(string fileNameToSave);

        protected void OnNewFrameData(FrameDataEventArgs e)
        {
            // Reads the event into a local before the null check, so a concurrent unsubscribe
            // cannot empty it between the check and the call. The other On methods follow the same
            // pattern.
            var handler = NewFrameData;
            if (handler != null) handler(this, e);
        }

        protected void OnNewFrameInfo(FrameInfoEventArgs e)
        {
            var handler = NewFrameInfo;
            if (handler != null) handler(this, e);
        }

        protected void OnDownloadProgressUpdated(DownloadProgressUpdatedEventArgs e)
        {
            var handler = DownloadProgressUpdated;
            if (handler != null) handler(this, e);
        }

        /// <summary>
        /// Raised with this record as the sender and EventArgs.Empty, since completion carries no
        /// data.
        /// </summary>
        protected void OnDownloadCompleted()
        {
            var handler = DownloadCompleted;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
