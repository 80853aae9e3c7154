using System;
using System.Collections.Generic;
using System.ComponentModel;
using API;
using Entities.Annotations;

namespace Entities.DeviceOriented.Fakes
{
    /// <summary>
    /// This object is intended for test needs, only.
    /// </summary>
    public class FakeStream : IStream
    {
        #region Fields

        /// <summary>
        /// No member of this class assigns this field, so CoupledChannel always returns null.
        /// </summary>
        private Channel _coupledChannel;
        /// <summary>
        /// Nothing here assigns this field, so DeviceVendorType always returns -1.
        /// </summary>
        private int _deviceVendorType = -1;
        
        #endregion

        #region Implementation of IStream

        /// <summary>
        /// Nothing in this class raises this event, so subscribers receive no frame data.
        /// </summary>
        public event EventHandler<FrameDataEventArgs> NewFrameData;

        /// <summary>
        /// Displaying window handles enumerator.
        /// </summary>
        public IEnumerable<int> DisplayHandles
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        /// <summary>
        /// Audio status.
        /// </summary>
        public bool AudioIsEnabled { get; set; }
        /// <summary>
        /// Image size.
        /// </summary>
        public ImageSize ImageSize
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        /// <summary>
        /// Supported image sizes enumerator.
        /// </summary>
        public IEnumerable<ImageSize> SupportedImageSizes
        {
            get { throw new NotImplementedException();}
        }
        /// <summary>
        /// Encode mode.
        /// </summary>
        public EncodeModes EncodeMode
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        /// <summary>
        /// Audio encode mode. Do not forget to stop recording before changing this property value.
        /// </summary>
        public AudioEncodeModes AudioEncodeMode { get; set; }
        /// <summary>
        /// Supported encode modes enumerator.
        /// </summary>
        public IEnumerable<EncodeModes> SupportedEncodeModes
        {
            get { throw new NotImplementedException(); }
        }
        /// <summary>
        /// Bit rate.
        /// </summary>
        public int BitRate
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        /// <summary>
        /// Frame rate.
        /// </summary>
        public byte FrameRate
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        /// <summary>
        /// Key frame interval.
        /// </summary>                
        public byte KeyFrameInterval
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        /// <summary>
        /// Bit rate type.
        /// </summary>
        public BitRateTypes BitRateType
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }
        /// <summary>
        /// Starts playing.
        /// </summary>
        public void AddPlayHandle(IntPtr hWnd)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Stops playing.
        /// </summary>
        /// <param name="hWnd">Stopping image window handle.</param>
        public void RemovePlayHandle(IntPtr hWnd)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Real video stop.
        /// </summary>
        public void RealPlayStop()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Pause real play.
        /// </summary>
        public void RealPlayPause(bool pause)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Starts recording.
        /// </summary>
        public void StartRecord()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Stops recording.
        /// </summary>
        public void StopRecord()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Searches for a remote recordings.
        /// </summary>
        /// <param name="timeStart">Record starting time.</param>
        /// <param name="timeEnd">Record ending time.</param>
        /// <returns>Found records list.</returns>
        public List<FilePlayer> QueryRecordFiles(DateTime timeStart, DateTime timeEnd)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Stream type.
        /// </summary>
        public StreamTypes StreamType { get { return StreamTypes.MainStream; } }
        /// <summary>
        /// Stream status.
        /// </summary>
        public StreamStatuses Status { get; private set; }

        /// <summary>
        /// Nothing in this class raises this event or assigns Status, so Status stays at the
        /// default value of StreamStatuses.
        /// </summary>
        public event EventHandler<StreamStatusChangedEventArgs> StreamStatusChanged;

        public void AbortGettingFrameData()
        {
            throw new NotImplementedException();
        }

        public void RestartGettingFrameData()
        {
            throw new NotImplementedException();
        }

        #region Implementation of IStream

        public Channel CoupledChannel { get { return _coupledChannel; } }
        public int DeviceVendorType { get { return _deviceVendorType; } }

        #endregion
        #endregion

        #region Overrides of Object

        /// <summary>
        /// StreamType is always MainStream, so every FakeStream prints the same enum name. That
        /// name is no use for telling instances apart.
        /// </summary>
        public override string ToString()
        {
            return StreamType.ToString();
        }

        #endregion

        #region Implementation of INotifyPropertyChanged

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so an unsubscribe on another thread between
            // the null check and the call cannot cause a NullReferenceException.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

      
    }
}
