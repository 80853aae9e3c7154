/*
 * Exposes one Hik channel stream in two directions. Reading ImageSize, EncodeMode or FrameRate
 * queries the channel's compression settings through the Hik SDK wrapper on every get and maps the
 * returned numeric codes to library values. For live data, RegisterDataCallBack starts real play
 * with RealDataCallBack. That callback caches any dataType 1 packet as init bytes and forwards
 * every packet as frame data plus a keep-alive. InsertInitData replays the cached init bytes to a
 * newly attached handler, and UnRegisterDataCallBack stops play using the handle that registration
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Entities.DeviceOriented.HikVision
{
    public sealed class HikStream : Stream
    {
        /// <summary>
        /// Play handle returned by RealPlayStart; UnRegisterDataCallBack passes it to RealPlayStop
        /// and then resets it to 0.
        /// </summary>
        private int _playId;
        /// <summary>
        /// Managed copy of the most recent dataType 1 packet; it stays null until the first one
        /// arrives, and until then InsertInitData sends nothing.
        /// </summary>
        private byte[] _initBytes;

        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Keeps the delegate handed to native code reachable, so the garbage collector cannot
        /// reclaim it while the SDK may still call it; it is created once and reused on later
        /// registrations.
        /// </summary>
        private SdkWrapper.Hik.FRealDataCallBack _cbRealDataCallBack;

        public HikStream(Channel channel, StreamTypes streamType) : base(channel, streamType)
        {
        }

        /// <summary>
        /// Always the HikSdkImplementor singleton, which is what lets the casts to
        /// HikSdkImplementor in this class succeed.
        /// </summary>
        protected override SdkImplementor Imp
        {
            get { return HikSdkImplementor.Instance; }
        }

        /// <summary>
        /// Fetches this channel's compression configuration through the first of the device's
        /// connections and picks the part matching StreamType; First throws when the device has no
        /// connections. Each call goes to the SDK again, and nothing is cached. Any other stream
        /// type gets a zeroed struct, so ImageSize then yields 528x384 (code 0), EncodeMode yields
        /// H264 and FrameRate yields 25 rather than an invalid value.
        /// </summary>
        private SdkWrapper.Hik.NetDvrCompressionInfoV30 GetCompressionSettings()
        {
            try
            {
                var compressionSettings = ((HikSdkImplementor)Imp).GetChannelCompressionSettings(CoupledChannel.CoupledDevice.DeviceConnections.First(), CoupledChannel.ChannelNumber);
                switch (StreamType)
                {
                    case StreamTypes.MainStream:
                        return compressionSettings.struNormHighRecordPara;
                    case StreamTypes.ExtraStream1:
                        return compressionSettings.struNetPara;
                    default:
                        return new SdkWrapper.Hik.NetDvrCompressionInfoV30();
                }
            }
            catch
            {
                throw;
            }
        }

        public override bool AudioIsEnabled { get; set; }

        /// <summary>
        /// Looks the SDK resolution code up in a fixed table; for example, 19 gives 1280x720, and
        /// codes 27, 37 and 39 all give 1920x1080. Any code not listed, such as 5 or 22, gives
        /// ImageSize.Invalid.
        /// </summary>
        private ImageSize GetImageSizeById(byte imageSizeId)
        {
            switch (imageSizeId)
            {
                case 0:
                    return new ImageSize(528, 384);
                case 1:
                    return new ImageSize(352, 288);
                case 2:
                    return new ImageSize(176, 144);
                case 3:
                    return new ImageSize(704, 576);
                case 4:
                    return new ImageSize(704, 288);
                case 6:
                    return new ImageSize(320, 240);
                case 7:
                    return new ImageSize(160, 120);
                case 12:
                    return new ImageSize(384, 288);
                case 13:
                    return new ImageSize(576, 576);
                case 16:
                    return new ImageSize(640, 480);
                case 17:
                    return new ImageSize(1600, 1200);
                case 18:
                    return new ImageSize(800, 600);
                case 19:
                    return new ImageSize(1280, 720);
                case 20:
                    return new ImageSize(1280, 960);
                case 21:
                    return new ImageSize(1600, 900);
                case 23:
                    return new ImageSize(1536, 1536);
                case 24:
                    return new ImageSize(1920, 1920);
                case 27:
                    return new ImageSize(1920, 1080);
                case 28:
                    return new ImageSize(2560, 1920);
                case 29:
                    return new ImageSize(1600, 304);
                case 30:
                    return new ImageSize(2048, 1536);
                case 31:
                    return new ImageSize(2448, 2048);
                case 32:
                    return new ImageSize(2448, 1200);
                case 33:
                    return new ImageSize(2448, 800);
                case 34:
                    return new ImageSize(1024, 768);
                case 35:
                    return new ImageSize(1280, 1024);
                case 36:
                    return new ImageSize(960, 576);
                case 37:
                    return new ImageSize(1920, 1080);
                case 38:
                    return new ImageSize(1440, 900);
                case 39:
                    return new ImageSize(1920, 1080);
                case 40:
                    return new ImageSize(1920, 540);
                case 41:
                    return new ImageSize(960, 540);
                case 42:
                    return new ImageSize(2336, 1744);
                case 43:
                    return new ImageSize(1920, 1456);
                case 44:
                    return new ImageSize(2592, 2048);
                case 45:
                    return new ImageSize(3296, 2472);
                case 46:
                    return new ImageSize(1376, 768);
                case 47:
                    return new ImageSize(1366, 768);
                case 48:
                    return new ImageSize(1360, 768);
                case 49:
                    return new ImageSize(1680, 1050);
                case 50:
                    return new ImageSize(720, 720);
                case 51:
                    return new ImageSize(1280, 1280);
                case 52:
                    return new ImageSize(2048, 768);
                case 53:
                    return new ImageSize(2048, 2048);
                case 54:
                    return new ImageSize(2560, 2048);
                case 55:
                    return new ImageSize(3072, 2048);
                case 56:
                    return new ImageSize(2304, 1296);
                case 57:
                    return new ImageSize(1280, 800);
                case 58:
                    return new ImageSize(1600, 600);
                default:
                    return ImageSize.Invalid;
            }
        }

        public override ImageSize ImageSize
        {
            get { return GetImageSizeById(GetCompressionSettings().byResolution); }

            set
            {
                throw new System.NotImplementedException();
            }
        }

        public override IEnumerable<ImageSize> SupportedImageSizes
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Codes 0 and 1 both map to H264, and any unlisted code also falls back to H264, so this
        /// getter never reports an unknown mode.
        /// </summary>
        public override EncodeModes EncodeMode
        {
            get
            {
                switch (GetCompressionSettings().byVideoEncType)
                {
                    case 0:
                    case 1:
                        return EncodeModes.H264;
                    case 2:
                        return EncodeModes.MsMpeg4;
                    case 3:
                        return EncodeModes.Mjpg;
                    default:
                        return EncodeModes.H264;
                }
            }
            set
            {
                throw new System.NotImplementedException();
            }
        }
        
        public override AudioEncodeModes AudioEncodeMode { get; set; }

        public override IEnumerable<EncodeModes> SupportedEncodeModes
        {
            get { throw new NotImplementedException(); }
        }

        public override int BitRate { get; set; }
        
        /// <summary>
        /// Codes 0 and 17 both give 25; codes 1 to 4 and any other unlisted code give 0, which
        /// FrameRate returns unchanged.
        /// </summary>
        private byte GetFrameRateById(byte frameRateId)
        {
            switch (frameRateId)
            {
                case  0: return 25;
                case  5: return 1;		
                case  6: return 2;		
                case  7: return 4;		
                case  8: return 6;		
                case  9: return 8;		
                case  10: return 10;		
                case  11: return 12;		
                case  12: return 16;		
                case  13: return 20;		
                case  14: return 15;		
                case  15: return 18;		
                case  16: return 22;		
                case  17: return 25;		
                case  18: return 30;		
                case  19: return 35;		
                case  20: return 40;		
                case  21: return 45;		
                case  22: return 50;		
                case  23: return 55;		
                case  24: return 60;		
                default: return 0;
            }
        }
        public override byte FrameRate
        {
            get 
            {
                return GetFrameRateById((byte)GetCompressionSettings().dwVideoFrameRate);
            }
            set
            {
            }
        }

        public override byte KeyFrameInterval { get; set; }

        public override BitRateTypes BitRateType { get; set; }

        protected override void BindVideoToHwnd(IntPtr hWnd)
        {
            throw new System.NotImplementedException();
        }

        public override bool CanUnsignGettingVideoData
        {
            get { throw new System.NotImplementedException(); }
        }

        protected override void UnbindVideoFromHwnd(IntPtr hWnd)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Called by the SDK for each received buffer. A dataType 1 buffer is first copied into a
        /// new managed array and only then assigned to _initBytes, so the cached header does not
        /// depend on the native buffer after the call. Every buffer, header or not, is then raised
        /// as frame data with the SDK's own pointer and size, followed by a keep-alive.
        /// </summary>
        private void RealDataCallBack(int realHandle, uint dataType, IntPtr buffer, uint bufferSize, IntPtr pUser)
        {
            if (dataType == 1U)
            {
                var initBytes = new byte[bufferSize];
                Marshal.Copy(buffer, initBytes, 0, initBytes.Length);
                _initBytes = initBytes;
            }

            OnNewFrameData(new FrameDataEventArgs(buffer, bufferSize, dataType));
            OnKeepAliveData();
        }

        /// <summary>
        /// Replays the cached header to this one handler only, not to all subscribers. Because
        /// FrameDataEventArgs carries a pointer, the bytes are copied into freshly allocated
        /// unmanaged memory. That memory is freed in finally as soon as the handler returns, so the
        /// handler must copy anything it needs before returning.
        /// </summary>
        protected override void InsertInitData(EventHandler<FrameDataEventArgs> handler)
        {
            if (handler == null
                ||
                _initBytes == null)
                return;

            // Starts as IntPtr.Zero so that finally frees memory only if the allocation actually
            // succeeded.
            var unsafeBuffer = IntPtr.Zero;
            try
            {
                unsafeBuffer = Marshal.AllocHGlobal(_initBytes.Length);
                Marshal.Copy(_initBytes, 0, unsafeBuffer, _initBytes.Length);
                handler(this, new FrameDataEventArgs(unsafeBuffer, (uint)_initBytes.Length, 1U));
            }
            finally
            {
                if (unsafeBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(unsafeBuffer);
            }
        }

        protected override void RegisterDataCallBack()
        {
            if (_cbRealDataCallBack == null)
                _cbRealDataCallBack = RealDataCallBack;

            _playId = ((HikSdkImplementor)Imp).RealPlayStart(SelectedConnection, CoupledChannel.ChannelNumber, StreamType, _cbRealDataCallBack);
        }

        /// <summary>
        /// Stops play and clears the handle; the callback delegate is kept, so the next
        /// registration reuses the same instance.
        /// </summary>
        protected override void UnRegisterDataCallBack()
        {
            Imp.RealPlayStop(_playId);
            _playId = 0;
        }

        public override int DeviceVendorType
        {
            get { return 2; }
        }

        [Obsolete("Данный метод может только \"заморозить\" текущую картинку, но при повторном вызове ничего не происходит")]
        public override void RealPlayPause(bool pause)
        {
            throw new NotImplementedException();
        }

        public override void StartRecord()
        {
            throw new NotImplementedException();
        }

        public override void StopRecord()
        {
            throw new NotImplementedException();
        }

        public override List<FilePlayer> QueryRecordFiles(DateTime timeStart, DateTime timeEnd)
        {
            throw new System.NotImplementedException();
        }
    }
}
