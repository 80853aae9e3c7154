/*
 * Reads and writes the encoding settings of one video stream of a channel, and delivers that
 * stream's live data to callers and to bound windows. Each setting lives in one DhVideoencOpt slot
 * of the channel config, chosen by StreamType. Setters check the value where a limit is known,
 * write the whole config back, then read the property again and throw EntitiesDeviceException if
 * the device did not keep the value. Supported modes and sizes come from 32-bit capability masks.
 * RegisterDataCallBack must run before live data or recording, since both use its play id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SdkWrapper.Dahua;

namespace Entities.DeviceOriented.Dahua
{
    /// <summary>
    ///     Класс для конкретного типа видеопотока на устройстве производителя DaHua
    /// </summary>
    public
    sealed
    class DahuaStream : Stream
    {
        #region Dahua-specific methods/properties

        /// <summary>
        ///     Реализация взаимодействия с устройством производителя DaHua
        /// </summary>
        protected override SdkImplementor Imp
        {
            // Every SDK call in this class goes through this implementor: real play, data
            // callbacks, window ports and recording.
            get
            {
                return DahuaSdkImplementor.Instance;
            }
        }

        /// <summary>
        ///     Техническая информация о видеопотоке
        /// </summary>
        private DhVideoencOpt GetVideoencOpt()
        {
            // The whole channel config is fetched from the channel on every call, so each getter
            // does a fresh read. The main stream uses MainVideoEncOpt slot 0, and extra streams
            // 1–3 use AssiVideoEncOpt slots 0–2. Any other StreamType returns a newly constructed
            // DhVideoencOpt instead of failing. The catch only rethrows, so config errors reach
            // the caller as they are.
            try
            {
                var dhdevChannelCfg = ((DahuaChannel)CoupledChannel).GetChannelCfg();

                switch (StreamType)
                {
                    case StreamTypes.MainStream:
                        return dhdevChannelCfg.MainVideoEncOpt[0];

                    case StreamTypes.ExtraStream1:
                        return dhdevChannelCfg.AssiVideoEncOpt[0];

                    case StreamTypes.ExtraStream2:
                        return dhdevChannelCfg.AssiVideoEncOpt[1];

                    case StreamTypes.ExtraStream3:
                        return dhdevChannelCfg.AssiVideoEncOpt[2];

                    default:
                        return new DhVideoencOpt();
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        ///     Техническая информация о видеопотоке
        /// </summary>
        private void SetVideoencOpt(DhVideoencOpt videoencOpt)
        {
            // Reads the current channel config and replaces only this stream's slot, using the
            // same index mapping as GetVideoencOpt. It then writes the whole config back, so the
            // settings of other streams are sent back exactly as they were read. For an unknown
            // StreamType no slot is changed, but the config is still written.
            try
            {
                var dhdevChannelCfg = ((DahuaChannel)CoupledChannel).GetChannelCfg();

                switch (StreamType)
                {
                    case StreamTypes.MainStream:
                        dhdevChannelCfg.MainVideoEncOpt[0] = videoencOpt;
                        break;

                    case StreamTypes.ExtraStream1:
                        dhdevChannelCfg.AssiVideoEncOpt[0] = videoencOpt;
                        break;

                    case StreamTypes.ExtraStream2:
                        dhdevChannelCfg.AssiVideoEncOpt[1] = videoencOpt;
                        break;

                    case StreamTypes.ExtraStream3:
                        dhdevChannelCfg.AssiVideoEncOpt[2] = videoencOpt;
                        break;
                }

                ((DahuaChannel)CoupledChannel).SetChannelCfg(dhdevChannelCfg);
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region Public methods/properties

        /// <summary>
        ///     Допустимые режимы кодирования данного потока
        /// </summary>
        public override IEnumerable<EncodeModes> SupportedEncodeModes // на AD16 вроде как нет mjpg-2
        {
            // Bit i of EncodeModeMask marks EncodeModes value i as supported. For example, a mask
            // of binary 1010 yields modes 1 and 3. The capability block is read once per
            // enumeration.
            get
            {
                var list = new List<EncodeModes>();
                var encodeModes = GetDspEncodeCap().EncodeModeMask;

                for (var i = 0; i < 32; i++) // 32 т.к. маска 32-битная
                {
                    var mode = 1 << i; // 1<<i <=> 2^i

                    // Both sides are cast to the mask's flag type, so the AND keeps exactly one
                    // bit. The result equals mode only when that bit is set in the mask.
                    if ((encodeModes & (SupportedEncodeModes)mode) == (SupportedEncodeModes)mode) // в **_DeviceRwAbility эти флаги обозначены как 1<<X
                    {
                        // The bit position itself becomes the enum value, so the EncodeModes
                        // numbering must follow the mask's bit order.
                        list.Add((EncodeModes)i);
                    }
                }

                return list;
            }
        }

        /// <summary>
        ///     Битовая скорость потока
        /// </summary>
        public override int BitRate
        {
            get
            {
                // LimitStream is returned as stored, with no unit conversion.
                return GetVideoencOpt().LimitStream;
            }
            set
            {
                // value is cast to ushort, and in the default unchecked context anything outside
                // 0–65535 wraps (70000 becomes 4464). The read-back check below then throws.
                var videoencOpt = GetVideoencOpt();
                videoencOpt.LimitStream = (ushort)value;
                SetVideoencOpt(videoencOpt);
                // Reading BitRate again goes through GetVideoencOpt, so this checks what the
                // device config now holds, not the local copy.
                if (BitRate != value)
                {
                    throw new EntitiesDeviceException("Не удалось задать параметр " + System.Reflection.MethodBase.GetCurrentMethod().Name, this.CoupledChannel.CoupledDevice.IP, this.CoupledChannel.CoupledDevice.Port);
                }
            }
        }

        /// <summary>
        ///     Частота кадров в данном потоке
        /// </summary>
        public override byte FrameRate
        {
            get
            {
                return GetVideoencOpt().FramesPerSec;
            }
            set
            {
                const byte maxFrameRate = 25; // на AD16 на 285000 есть FPS:30, на 4410D - макс. 25, можно кинуть swf-файл (если надо больше, то будет падать и jpg режиме лишь происходит смена картинки)
                const byte minFrameRate = 1; // на AD16 на 285000 есть FPS:30, на 4410D - мин. 1, можно кинуть swf-файл (см. release notes) (в web сделано 1)

                // Values outside 1–25 are rejected before the device is touched.
                if (value < minFrameRate || value > maxFrameRate)
                {
                    throw new EntitiesDeviceException("Не удалось задать параметр " + System.Reflection.MethodBase.GetCurrentMethod().Name + ", т.к. он не является допустимым значением", this.CoupledChannel.CoupledDevice.IP, this.CoupledChannel.CoupledDevice.Port);
                }

                var videoencOpt = GetVideoencOpt();
                videoencOpt.FramesPerSec = value;
                SetVideoencOpt(videoencOpt);
                if (FrameRate != value)
                {
                    throw new EntitiesDeviceException("Не удалось задать параметр " + System.Reflection.MethodBase.GetCurrentMethod().Name, this.CoupledChannel.CoupledDevice.IP, this.CoupledChannel.CoupledDevice.Port);
                }
            }
        }

        /// <summary>
        ///     Интервал между ключевыми кадрами в данном потоке
        /// </summary>
        public override byte KeyFrameInterval
        {
            get
            {
                return GetVideoencOpt().IframeInterval;
            }
            set
            {
                const byte maxKeyFrameInterval = 150; // на 4410D подходит до 255, но тогда вылетает ошибка сохранения несмотря на то, что eztool'ом изначально выставляется значение 15, можно кинуть swf-файл (см. release notes) (в web сделано также 150)

                // The lower bound is the stream's current FrameRate, read from the device, so the
                // key-frame interval cannot be shorter than one second of frames. For example, at
                // 25 fps the accepted range is 25–150. When both values change, set FrameRate
                // first, because this check uses the frame rate stored now.
                if (value < FrameRate || value > maxKeyFrameInterval)
                {
                    throw new EntitiesDeviceException("Не удалось задать параметр " + System.Reflection.MethodBase.GetCurrentMethod().Name + ", т.к. он не является допустимым значением", this.CoupledChannel.CoupledDevice.IP, this.CoupledChannel.CoupledDevice.Port);
                }

                var videoencOpt = GetVideoencOpt();
                videoencOpt.IframeInterval = value;
                SetVideoencOpt(videoencOpt);
                if (KeyFrameInterval != value)
                {
                    throw new EntitiesDeviceException("Не удалось задать параметр " + System.Reflection.MethodBase.GetCurrentMethod().Name, this.CoupledChannel.CoupledDevice.IP, this.CoupledChannel.CoupledDevice.Port);
                }
            }
        }

        /// <summary>
        ///     Тип управления битовой скоростью
        /// </summary>
        public override BitRateTypes BitRateType
        {
            get
            {
                // The raw byte is cast directly, so the result is whatever number the device
                // stored.
                return (BitRateTypes)GetVideoencOpt().BitRateControl;
            }
            set
            {
                // There is no range check here, so an unaccepted value is caught only by the
                // read-back below.
                var videoencOpt = GetVideoencOpt();
                videoencOpt.BitRateControl = (byte)value;
                SetVideoencOpt(videoencOpt);
                if (BitRateType != value)
                {
                    throw new EntitiesDeviceException("Не удалось задать параметр " + System.Reflection.MethodBase.GetCurrentMethod().Name, this.CoupledChannel.CoupledDevice.IP, this.CoupledChannel.CoupledDevice.Port);
                }
            }
        }

        /// <summary>
        ///     Допустимые форматы изображений данного потока
        /// </summary>
        public override IEnumerable<ImageSize> SupportedImageSizes
        {
            get
            {
                var list = new List<ImageSize>();

                SdkWrapper.Dahua.SupportedImageSizes imageSizeMask;
                // The main stream uses ImageSizeMask, and extra streams 1–3 use ImageSizeMaskAssi
                // slots 0–2. Any other stream type returns an empty list.
                switch (StreamType)
                {
                    case StreamTypes.MainStream:
                        imageSizeMask = GetDspEncodeCap().ImageSizeMask;
                        break;

                    case StreamTypes.ExtraStream1:
                        imageSizeMask = GetDspEncodeCap().ImageSizeMaskAssi[0];
                        break;

                    case StreamTypes.ExtraStream2:
                        imageSizeMask = GetDspEncodeCap().ImageSizeMaskAssi[1];
                        break;

                    case StreamTypes.ExtraStream3:
                        imageSizeMask = GetDspEncodeCap().ImageSizeMaskAssi[2];
                        break;

                    default:
                        return list;
                }

                for (var i = 0; i < 32; i++) // 32 т.к. маска 32-битная
                {
                    var size = 1 << i; // 1<<i <=> 2^i

                    // The mask is widened through uint to long before the AND. Each set bit i adds
                    // the size that GetImageSizeById maps to id i, and ids without a mapping add
                    // ImageSize.Invalid.
                    if (((long)(uint)imageSizeMask & size) == size) // в *_Encodecap обозначены как 1<<X
                    {
                        list.Add(GetImageSizeById((byte)i));
                    }
                }

                return list;
            }
        }

        /// <summary>
        ///     Формат изображения данного потока
        /// </summary>
        public override ImageSize ImageSize
        {
            get
            {
                return GetImageSizeById(GetVideoencOpt().ImageSize);
            }
            set
            {
                // The check uses the device's current capability mask and ImageSize equality via
                // Contains.
                if (!SupportedImageSizes.Contains(value))
                {
                    throw new EntitiesDeviceException("Не удалось задать параметр " + System.Reflection.MethodBase.GetCurrentMethod().Name + ", т.к. он не является допустимым значением", this.CoupledChannel.CoupledDevice.IP, this.CoupledChannel.CoupledDevice.Port);
                }
                var videoencOpt = GetVideoencOpt();
                // The id is found by reverse lookup through GetImageSizeById, which returns the
                // first id whose mapped size equals value.
                videoencOpt.ImageSize = GetIdByImageSize(value);
                SetVideoencOpt(videoencOpt);
                if (ImageSize != value)
                {
                    throw new EntitiesDeviceException("Не удалось задать параметр " + System.Reflection.MethodBase.GetCurrentMethod().Name, this.CoupledChannel.CoupledDevice.IP, this.CoupledChannel.CoupledDevice.Port);
                }
            }
        }

        /// <summary>
        /// The audio format is kept in the FormatTag byte of the same encode options, so it is set
        /// per stream like the video fields.
        /// </summary>
        public override AudioEncodeModes AudioEncodeMode
        {
            get
            {
                return (AudioEncodeModes)GetVideoencOpt().FormatTag;
            }
            set
            {
                var isKnownMode = false;
                // A value is accepted only if its byte equals the byte of some defined
                // AudioEncodeModes member. The loop does not stop at a match; it only sets the
                // flag.
                foreach (AudioEncodeModes mode in Enum.GetValues(typeof(AudioEncodeModes)))
                {
                    if ((byte)value == (byte)mode)
                    {
                        isKnownMode = true;
                    }
                }

                if (!isKnownMode)
                {
                    throw new EntitiesDeviceException("Не удалось задать параметр " + System.Reflection.MethodBase.GetCurrentMethod().Name + ", т.к. он не является допустимым значением", this.CoupledChannel.CoupledDevice.IP, this.CoupledChannel.CoupledDevice.Port);
                }

                var videoencOpt = GetVideoencOpt();
                videoencOpt.FormatTag = (byte)value;
                SetVideoencOpt(videoencOpt);

                if (AudioEncodeMode != value)
                {
                    throw new EntitiesDeviceException("Не удалось задать параметр " + System.Reflection.MethodBase.GetCurrentMethod().Name, this.CoupledChannel.CoupledDevice.IP, this.CoupledChannel.CoupledDevice.Port);
                }
            }
        }

        /// <summary>
        ///     Вкл/выкл звука
        /// </summary>
        public override bool AudioIsEnabled
        {
            get
            {
                // Only a stored 1 counts as enabled; any other byte reads as disabled.
                return GetVideoencOpt().AudioEnable == 1;
            }
            set
            {
                var videoencOpt = GetVideoencOpt();
                // true is written as 1 and false as 0, matching the getter's test.
                videoencOpt.AudioEnable = value ? (byte)1 : (byte)0;
                SetVideoencOpt(videoencOpt);
                if (AudioIsEnabled != value)
                {
                    throw new EntitiesDeviceException("Не удалось задать параметр " + System.Reflection.MethodBase.GetCurrentMethod().Name, this.CoupledChannel.CoupledDevice.IP, this.CoupledChannel.CoupledDevice.Port);
                }
            }
        }

        /// <summary>
        /// Способ отображения данного потока
        /// </summary>
        public override EncodeModes EncodeMode
        {
            get
            {
                return (EncodeModes)GetVideoencOpt().EncodeMode;
            }
            set
            {
                // SupportedEncodeModes re-reads the capability mask, so this check reflects the
                // device's current abilities.
                if (!SupportedEncodeModes.Contains(value))
                {
                    throw new EntitiesDeviceException("Не удалось задать параметр " + System.Reflection.MethodBase.GetCurrentMethod().Name + ", т.к. он не является допустимым значением", this.CoupledChannel.CoupledDevice.IP, this.CoupledChannel.CoupledDevice.Port);
                }

                var videoencOpt = GetVideoencOpt();
                videoencOpt.EncodeMode = (byte)value;
                SetVideoencOpt(videoencOpt);

                if (EncodeMode != value)
                {
                    throw new EntitiesDeviceException("Не удалось задать параметр " + System.Reflection.MethodBase.GetCurrentMethod().Name, this.CoupledChannel.CoupledDevice.IP, this.CoupledChannel.CoupledDevice.Port);
                }
            }
        }

        /// <summary>
        ///     Запрос формата изображения по ID из конфига
        /// </summary>
        /// <param name="imageSizeId">Идентификатор формата</param>
        /// <remarks>
        ///     Все соответствия id-результат указаны по умолчанию(на 285 ядре)
        /// </remarks>
        private
        ImageSize
        GetImageSizeById(byte imageSizeId)
        {
            // Maps a config id to a fixed width and height; for example, CaptureSizeD1 gives
            // 704x576. CaptureSizeNr and any id not listed give ImageSize.Invalid. The catch also
            // returns Invalid if anything inside the switch throws.
            try
            {
                switch ((DahuaImageSizes)imageSizeId)
                {
                    case DahuaImageSizes.CaptureSizeD1:
                        return new ImageSize(704, 576);
                    case DahuaImageSizes.CaptureSizeHd1:
                        return new ImageSize(352, 480);
                    case DahuaImageSizes.CaptureSizeBcif:
                        return new ImageSize(704, 240);
                    case DahuaImageSizes.CaptureSizeCif:
                        return new ImageSize(352, 240);
                    case DahuaImageSizes.CaptureSizeQcif:
                        return new ImageSize(176, 144);
                    case DahuaImageSizes.CaptureSizeVga:
                        return new ImageSize(640, 480);
                    case DahuaImageSizes.CaptureSizeQvga:
                        return new ImageSize(320, 240);
                    case DahuaImageSizes.CaptureSizeSvcd:
                        return new ImageSize(480, 480);
                    case DahuaImageSizes.CaptureSizeQqvga:
                        return new ImageSize(160, 128);
                    case DahuaImageSizes.CaptureSizeSvga:
                        return new ImageSize(800, 592);
                    case DahuaImageSizes.CaptureSizeXvga:
                        return new ImageSize(1024, 768);
                    case DahuaImageSizes.CaptureSizeWxga:
                        return new ImageSize(1280, 800);
                    case DahuaImageSizes.CaptureSizeSxga:
                        return new ImageSize(1280, 1024);
                    case DahuaImageSizes.CaptureSizeWsxga:
                        return new ImageSize(1600, 1024);
                    case DahuaImageSizes.CaptureSizeUxga:
                        return new ImageSize(1600, 1200);
                    case DahuaImageSizes.CaptureSizeWuxga:
                        return new ImageSize(1920, 1200);
                    case DahuaImageSizes.CaptureSizeLtf:
                        return new ImageSize(240, 192);
                    case DahuaImageSizes.CaptureSize720:
                        return new ImageSize(1280, 720);
                    case DahuaImageSizes.CaptureSize1080:
                        return new ImageSize(1920, 1080);
                    case DahuaImageSizes.CaptureSize1_3M:
                        return new ImageSize(1280, 960);
                    case DahuaImageSizes.CaptureSize_2M:
                        return new ImageSize(1872, 1408);
                    case DahuaImageSizes.CaptureSize_5M:
                        return new ImageSize(3744, 1408);
                    case DahuaImageSizes.CaptureSize_3M:
                        return new ImageSize(2048, 1536);
                    case DahuaImageSizes.CaptureSize5_0M:
                        return new ImageSize(2432, 2050);
                    case DahuaImageSizes.CaptureSize1_2M:
                        return new ImageSize(1216, 1024);
                    case DahuaImageSizes.CaptureSize1408X1024:
                        return new ImageSize(1408, 1024);
                    case DahuaImageSizes.CaptureSize_8M:
                        return new ImageSize(3296, 2472);
                    case DahuaImageSizes.CaptureSize2560X1920:
                        return new ImageSize(2560, 1920);
                    case DahuaImageSizes.CaptureSize960H:
                        return new ImageSize(960, 576);
                    case DahuaImageSizes.CaptureSize960Х720:
                        return new ImageSize(960, 720);
                    case DahuaImageSizes.CaptureSizeNhd:
                        return new ImageSize(640, 360);
                    case DahuaImageSizes.CaptureSizeQnhd:
                        return new ImageSize(320, 180);
                    case DahuaImageSizes.CaptureSizeQqnhd:
                        return new ImageSize(160, 90);
                    case DahuaImageSizes.CaptureSizeNr:
                    default:
                        return ImageSize.Invalid;
                }
            }
            catch
            {
                return ImageSize.Invalid;
            }

        }

        /// <summary>
        ///     Запрос ID из конфига по формату изображения
        /// </summary>
        /// <param name="imageSize">Формат изображения</param>
        /// <remarks>
        ///     все ID в enum DahuaImageSizes подходят
        /// </remarks>
        private byte GetIdByImageSize(ImageSize imageSize)
        {
            // Tries ids from 0 upward and returns the first one whose mapped size equals
            // imageSize. This is the inverse of GetImageSizeById.
            for (byte i = 0; i < byte.MaxValue + 1; i++)
            {
                if (GetImageSizeById(i) == imageSize)
                {
                    return i;
                }
            }

            // This value is returned when no tried id maps to imageSize.
            return 0;
        }

        /// <summary>
        ///     Запрос способностей устройства к создание видеопотоков
        /// </summary>
        private DhDspEncodecap GetDspEncodeCap()
        {
            try
            {
                // The capabilities come from the device's SystemAttrCfg. CoupledDevice must be a
                // DahuaDevice, or the cast throws InvalidCastException.
                return ((DahuaDevice)CoupledChannel.CoupledDevice).SystemAttrCfg.DspEncodeCap;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// The handle from RealPlayStart. Callback registration, pause-free recording calls and
        /// StopRecord use it, and UnRegisterDataCallBack resets it to 0.
        /// </summary>
        private int _playId;
        /// <summary>
        /// Created on the first registration and then reused across every later register and
        /// unregister cycle.
        /// </summary>
        private FRealDataCallBack _cbRealDataCallBack;
        /// <summary>
        /// Maps each bound window handle to the SDK port created for it. RealDataCallBack pushes
        /// every data block to every port in it, and an empty dictionary makes
        /// CanUnsignGettingVideoData true.
        /// </summary>
        private readonly Dictionary<IntPtr, int> _portDictionary = new Dictionary<IntPtr, int>();
        #endregion

        public DahuaStream(Channel channel, StreamTypes streamType) : base(channel, streamType) { }

        /// <summary>
        /// Creates an SDK port for the window and records it. A handle can be bound only once,
        /// because a second Add with the same key throws ArgumentException.
        /// </summary>
        protected override void BindVideoToHwnd(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) // исключение необходимо для корректной обработки при смене видеорежима на "нет видео"
            {
                return;
            }

            var port = Imp.BindHwndToPort(hWnd);

            // The data callback enumerates the dictionary on the SDK thread, so it is changed
            // under the same lock.
            lock (_portDictionary)
            {
                _portDictionary.Add(hWnd, port);
            }
        }

        public override bool CanUnsignGettingVideoData
        {
            get
            {
                // True only when no window is bound, so no displayed port still needs incoming
                // data.
                return _portDictionary.Count == 0;
            }
        }

        protected override void UnbindVideoFromHwnd(IntPtr hWnd)
        {
            // Non-zero handles that were never bound are ignored. A zero handle passes this check,
            // but the next block skips it, so zero does nothing too.
            if (hWnd != IntPtr.Zero && !_portDictionary.ContainsKey(hWnd))
            {
                return;
            }

            if (hWnd != IntPtr.Zero)
            {
                // The port is read before the entry is removed, so it can be released after the
                // callback stops seeing it. Removing first under the lock means no new data is fed
                // to a port that is about to be unbound.
                var port = _portDictionary[hWnd];
                lock (_portDictionary)
                {
                    _portDictionary.Remove(hWnd);
                }
                Imp.UnbindHwndFromPort(port);
            }
        }

        #region Protected members

        /// <summary>
        /// Starts real play on SelectedConnection for this channel number and stream type, then
        /// attaches the callback to the play id it returns. The callback can only be set after
        /// RealPlayStart, because it needs that id.
        /// </summary>
        protected override void RegisterDataCallBack()
        {
            _playId = Imp.RealPlayStart(SelectedConnection, this.CoupledChannel.ChannelNumber, this.StreamType);

            if (_cbRealDataCallBack == null)
            {
                _cbRealDataCallBack = RealDataCallBack; // необходимо сохранить ссылку на делегат, иначе СДК будет вызывать неизвестно что
            }
            Imp.SetRealDataCallBack(_playId, _cbRealDataCallBack);
        }

        protected override void UnRegisterDataCallBack()
        {
            // Without a connection nothing is stopped on the SDK side, but the stored play id is
            // still cleared.
            if (SelectedConnection != null)
            {
                // The callback is detached before play stops, so no more data is delivered for
                // this stream while it is shutting down.
                Imp.SetRealDataCallBack(_playId, null);
                Imp.RealPlayStop(_playId);
            }

            _playId = 0;
        }

        public override int DeviceVendorType
        {
            get
            {
                return 1;
            }
        }

        [Obsolete("Данный метод может только \"заморозить\" текущую картинку, но при повторном вызове ничего не происходит")]
        public override void RealPlayPause(bool pause)
        {
            foreach (KeyValuePair<IntPtr, int> keyValuePair in _portDictionary)
            {
                Imp.RealPlayPause(keyValuePair.Value, true);
            }
        }

        #endregion

        #region Recording
        public override
        void
        StartRecord()
        {
            // The base call runs before the SDK call, and NewFileName is read only after it.
            // Recording is tied to the live play id, so RegisterDataCallBack must already have
            // run.
            base.StartRecord();
            Imp.StartRecord(_playId, NewFileName);
        }

        public override
        void
        StopRecord()
        {
            // The order is the reverse of StartRecord: the SDK stops writing the file before the
            // base class finishes its part.
            Imp.StopRecord(_playId);
            base.StopRecord();
        }

        public override List<FilePlayer> QueryRecordFiles(DateTime timeStart, DateTime timeEnd)
        {
            // Files are matched by name only. The pattern embeds StreamType formatted with D,
            // which is its numeric value, so a stream type of value 1 matches *_Str1*.
            var files = Directory.GetFiles(RecordDirectory, string.Format("*_Str{0:D}*", StreamType));

            // Each matching file is opened as a DahuaFilePlayer to read its start time and length.
            // A file is kept when it ends after timeStart and starts before timeEnd. For example,
            // a file from 10:00 to 10:30 is kept for a query from 10:20 to 11:00.
            var infos = files.Select(
                   fileName => new
                                   {
                                       fileName,
                                       fp = new DahuaFilePlayer(fileName)
                                   }
                   ).Where(e => e.fp.StartTime + e.fp.FileTimeSpan > timeStart && e.fp.StartTime < timeEnd).Select(
                        e => e.fp);

            // ToList runs the deferred query, so every file player is created at this point.
            return infos.ToList<FilePlayer>();
        }
        #endregion

        /// <summary>
        /// Runs for each data block the SDK delivers. It raises the frame event with the raw buffer
        /// and size, signals keep-alive, then copies the same buffer to every bound port; dataType
        /// is not used.
        /// </summary>
        private void RealDataCallBack(int playId, uint dataType, IntPtr buffer, uint bufferSize, IntPtr dwUser)
        {
            OnNewFrameData(new FrameDataEventArgs(buffer, bufferSize, 0));
            OnKeepAliveData();
            // The dictionary is locked so that Bind or Unbind on another thread cannot change it
            // during enumeration.
            lock (_portDictionary)
            {
                foreach (var keyValuePair in _portDictionary)
                {
                    Imp.InputData(keyValuePair.Value, buffer, bufferSize);
                }
            }
        }

    }
}
