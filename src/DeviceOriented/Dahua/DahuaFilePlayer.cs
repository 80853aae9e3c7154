namespace Entities.DeviceOriented.Dahua
{
    using System;
    using SdkWrapper;
    using SdkWrapper.Dahua;

    /// <summary>
    /// Устройство для просмотра видеофайла, полученного с регистратора.
    /// </summary>
    public sealed class DahuaFilePlayer : FilePlayer
    {
        /// <summary>
        /// Идентификатор плеера, должен быть уникальным для каждого экземпляра.
        /// </summary>
        private int _nPort;

        /// <summary>
        /// Held in a field so the native player keeps a live delegate.
        /// </summary>
        private FFileEndCallback _cbFileEnd;

        private bool _playInProgress;

        private bool _fileIsOpened;

        public DahuaFilePlayer(string fileName)
            : base(fileName)
        {
        }

        protected override SdkImplementor Imp
        {
            get { return DahuaSdkImplementor.Instance; }
        }

        /// <summary>
        /// Opens the file if needed because the SDK reports duration only for an open port; the
        /// file stays open afterwards, until Stop.
        /// </summary>
        public override TimeSpan FileTimeSpan
        {
            get
            {
                if (!_fileIsOpened)
                {
                    OpenFile();
                }

                uint fileTimeInSeconds = DhPlay.GetFileTime(_nPort);

                // Durations above int.MaxValue seconds would overflow the cast.
                return new TimeSpan(0, 0, (int)fileTimeInSeconds);
            }
        }

        public override void Play(IntPtr hWnd)
        {
            // OpenFile returns true only while playback is already running, meaning nothing should
            // be done.
            if (OpenFile())
            {
                return;
            }

            DhPlay.Play(_nPort, hWnd);
            _playInProgress = true;
        }

        /// <summary>
        /// Returns true when already playing; otherwise ensures the file is open and returns false.
        /// Opening twice is avoided so a second port is not taken.
        /// </summary>
        private bool OpenFile()
        {
            if (_playInProgress)
            {
                return true;
            }

            if (_fileIsOpened)
            {
                return false;
            }

            _nPort = Imp.GetFreePort();

            if (_cbFileEnd == null)
            {
                _cbFileEnd = FileEndCallback;
            }

            // установить обработчик событий для окончания воспроизведения файла
            // причем обработчик событий выполняется в отдельном потоке,
            // поэтому в нем нельзы тормозить выполнение, иначе все
            // приостановится.
            Imp.SetFileEndCallBack(_nPort, _cbFileEnd);

            // открыть файл
            Imp.OpenFile(_nPort, FileName);

            _fileIsOpened = true;

            return false;
        }

        /// <summary>
        /// Воспроизвести файл с указанного времени.
        /// </summary>
        /// <param name="hWnd">Окно для воспроизведения.</param>
        /// <param name="startPlayTime">Стартовое время воспроизведения.</param>
        public override void Play(IntPtr hWnd, DateTime startPlayTime)
        {
            DateTime fileStartTime;

            // A file name without a recognizable start time silently skips playback.
            try
            {
                fileStartTime = StartTime;
            }
            catch (ArgumentException)
            {
                return;
            }

            // Если проигрываем файл, ничего не делаем.
            if (OpenFile())
            {
                return;
            }

            // Reading FileTimeSpan here also keeps the file open for the range check.
            double fileTimeSpanTotalMilliseconds = FileTimeSpan.TotalMilliseconds;

            // Пользовательское стартовое время - время начала файла.
            // Получаем номер стартового кадра - количество мсек
            // от начала файла до пользовательского стартового времени.
            uint startFrameNumber = (uint)(startPlayTime - fileStartTime).Duration().TotalMilliseconds;

            // Если пользовательское стартовое время точно меньше стартового, либо
            // больше стартового + длительность файла (если равно, тоже не воспроизводим,
            // так как в этом случае нечего воспроизводить).
            if (startPlayTime < fileStartTime || startFrameNumber >= fileTimeSpanTotalMilliseconds)
            {
                // На уровне экрана в любом случае нужно открыть файл, чтобы узнать его длительность.
                // Поэтому закрываем этот файл здесь.
                CloseFile();

                return;
            }

            // Получились данные, при которых возможно воспроизведение,
            // и нужно воспроизводить.
            DhPlay.Play(_nPort, hWnd);
            // The offset in milliseconds is applied after Play starts.
            DhPlay.SetPlayedTimeEx(_nPort, startFrameNumber);
            _playInProgress = true;
        }

        public override void Stop()
        {
            if (!_playInProgress)
            {
                // A file opened only to read its length is closed and its port released.
                if (_fileIsOpened)
                {
                    CloseFile();
                }
                return;
            }

            DhPlay.Stop(_nPort);

            CloseFile();

            _playInProgress = false;
        }

        /// <summary>
        /// Releases the port back to the SDK pool and resets it to 0.
        /// </summary>
        private void CloseFile()
        {
            DhPlay.CloseFile(_nPort);
            _fileIsOpened = false;

            Imp.ReleasePort(_nPort);
            _nPort = 0;
        }

        private void FileEndCallback(int nPort, IntPtr dwUser)
        {
            // Runs on an SDK thread and must return quickly.
            Console.WriteLine("достигнут конец записи");
        }
    }
}
