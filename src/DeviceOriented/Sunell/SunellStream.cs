/*
 * Represents one video stream of a Sunell camera channel: it reads the stream's settings from the
 * device and passes frames from the SDK to the base Stream. The constructor reads the settings
 * once to keep the stream's nStreamId. Image size, encoding and frame rate are re-read on every
 * get through GetStreamSettings, which asks SunellSdkImplementor for the parameters of all streams
 * on the device's first online connection. RegisterDataCallBack hands the cached id and RealDataCb
 * to the implementor, and RealDataCb raises frame and keep-alive notifications for each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SdkWrapper.Sunell;

namespace Entities.DeviceOriented.Sunell
{
    /// <summary>
    /// Потоки камеры Суннел: 1 главный, 3 дополнительных
    /// </summary>
    public sealed class SunellStream : Stream
    {
        /// <summary>
        /// Created only once and kept in a field, so the delegate given to native code stays
        /// reachable while frames arrive.
        /// </summary>
        private FAvData _cbAvData;
        /// <summary>
        /// Read once at construction. RegisterDataCallBack sends it to the camera to choose which
        /// stream is delivered.
        /// </summary>
        private readonly uint _streamId;

        public SunellStream(Channel channel, StreamTypes streamType) : base(channel, streamType)
        {
            _streamId = (uint) GetStreamSettings().nStreamId;
        }

        protected override SdkImplementor Imp { get { return SunellSdkImplementor.Instance; } }

        /// <summary>
        /// Maps StreamType to an index in AvStreamParams: MainStream 0, ExtraStream1 1,
        /// ExtraStream2 2, ExtraStream3 3. Any other type gets a default struct. First throws
        /// InvalidOperationException if none of the device's connections is online.
        /// </summary>
        private AvStreamParam GetStreamSettings()
        {
            AvStreamParam avStreamParam;
            try
            {
                // ReSharper disable once PossibleNullReferenceException
                // ReSharper disable once AccessToForEachVariableInClosure
                // ReSharper disable once ImplicitlyCapturedClosure
                AllAvStreamParam allAvStreamParam = ((SunellSdkImplementor)Imp).GetAllAvStreamParam(CoupledChannel.CoupledDevice.DeviceConnections.First(connection => connection.IsOnline));
                switch (StreamType)
                {
                    case StreamTypes.MainStream:
                        avStreamParam = allAvStreamParam.AvStreamParams[0];
                        break;
                    case StreamTypes.ExtraStream1:
                        avStreamParam = allAvStreamParam.AvStreamParams[1];
                        break;
                    case StreamTypes.ExtraStream2:
                        avStreamParam = allAvStreamParam.AvStreamParams[2];
                        break;
                    case StreamTypes.ExtraStream3:
                        avStreamParam = allAvStreamParam.AvStreamParams[3];
                        break;
                    default:
                        avStreamParam = new AvStreamParam();
                        break;
                }
            }
            catch
            {
                throw;
            }
            return avStreamParam;
        }

        /// <summary>
        /// This and the other auto-properties only hold a value in memory; nothing here sends them
        /// to the camera.
        /// </summary>
        public override bool AudioIsEnabled { get; set; }

        public override ImageSize ImageSize
        {
            get
            {
                AvStreamParam avStreamParam = GetStreamSettings();
                return new ImageSize(avStreamParam.nVideoWidth, avStreamParam.nVideoHeight);
            }
            set { throw new NotImplementedException(); }
        }

        public override IEnumerable<ImageSize> SupportedImageSizes
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// MPEG-4 maps to MsMpeg4 and MJPG to Mjpg; the three H.264 encoder types and any
        /// unrecognised type all report H264.
        /// </summary>
        public override EncodeModes EncodeMode 
        {
            get
            {
                AvStreamParam avStreamParam = GetStreamSettings();
                switch (avStreamParam.nVideoEncoderType)
                {
                    // ReSharper disable once LocalizableElement
                    case SunellEncoderType.SdkEncoderTypeMpeg4:
                        return EncodeModes.MsMpeg4;
                    case SunellEncoderType.SdkEncoderTypeMjpg:
                        return EncodeModes.Mjpg;
                    case SunellEncoderType.SdkEncoderTypeH264:
                    case SunellEncoderType.SdkEncoderTypeH264HW:
                    case SunellEncoderType.SdkEncoderTypeH264AT:
                        return EncodeModes.H264;
                    default:
                        return EncodeModes.H264;
                }
            }
            set { throw new NotImplementedException(); }
        }

        public override AudioEncodeModes AudioEncodeMode { get; set; }

        public override IEnumerable<EncodeModes> SupportedEncodeModes
        {
            get { throw new NotImplementedException(); }
        }

        public override int BitRate { get; set; }

        /// <summary>
        /// Narrowed to byte, so only the low eight bits survive; a value of 300 reads as 44.
        /// </summary>
        public override byte FrameRate
        {
            get { return (byte) GetStreamSettings().nFrameRate; }
            set { throw new NotImplementedException(); }
        }
        
        public override byte KeyFrameInterval { get; set; }

        public override BitRateTypes BitRateType { get; set; }

        protected override void BindVideoToHwnd(IntPtr hWnd)
        {
            throw new NotImplementedException();
        }

        public override bool CanUnsignGettingVideoData
        {
            get { throw new NotImplementedException(); }
        }

        protected override void UnbindVideoFromHwnd(IntPtr hWnd)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Repeated registration reuses the same delegate. SelectedConnection must be a
        /// SunellDeviceConnection, because the implementor casts it.
        /// </summary>
        protected override void RegisterDataCallBack()
        {
            if (_cbAvData == null)
            {
                _cbAvData = RealDataCb;
            }
            // ReSharper disable once PossibleNullReferenceException
            ((SunellSdkImplementor) Imp).SetRealDataCallBack(SelectedConnection, _cbAvData, _streamId);
        }

        /// <summary>
        /// Stops data on the NHandle of the current SelectedConnection. This matches the handle
        /// RegisterDataCallBack used only if the selection has not changed since.
        /// </summary>
        protected override void UnRegisterDataCallBack()
        {
            // ReSharper disable once PossibleNullReferenceException
            ((SunellSdkImplementor)Imp).StopRealDataCallBack(((SunellDeviceConnection) SelectedConnection).NHandle);
        }

        public override int DeviceVendorType
        {
            get
            {
                return 3;
            }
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
            throw new NotImplementedException();
        }

        /// <summary>
        /// Wraps the native frame bytes and their length, with 0 as the third argument, into
        /// FrameDataEventArgs, then signals keep-alive after each frame. Returns 0 to the SDK.
        /// </summary>
        private int RealDataCb(int nHandle, ref AvFrameData avFrameData, IntPtr userData)
        {
            OnNewFrameData(new FrameDataEventArgs(avFrameData.Data, (uint)avFrameData.DataLength, 0));
            OnKeepAliveData();
            return 0;
        }
    }
}
