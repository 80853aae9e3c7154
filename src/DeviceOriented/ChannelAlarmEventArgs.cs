/*
 * Carries one alarm event for a device channel. The alarm kind and the channel are stored here,
 * while the active flag and the optional time go to AlarmEventArgs. AlarmService.OnChannelAlarm
 * uses Channel as its repeat-filter key, compares IsActive and DateTime, and uses this constructor
 * to build a synthetic stop event one millisecond earlier.
 */
using System;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Класс для передачи данных события тревоги на канале устройства
    /// </summary>
    public class ChannelAlarmEventArgs : AlarmEventArgs
    {
        /// <summary>
        /// Тип канального события
        /// </summary>
        private readonly ChannelAlarmTypes _channelAlarmType;

        /// <summary>
        /// Канал
        /// </summary>
        private readonly IChannel _channel;

        /// <summary>
        /// A null dateTime is passed to the base unchanged, and DahuaAlarmService always passes
        /// null here.
        /// </summary>
        public ChannelAlarmEventArgs(ChannelAlarmTypes channelAlarmType, IChannel channel, bool isActive, DateTime? dateTime = null)
            : base(isActive, dateTime)
        {
            _channelAlarmType = channelAlarmType;
            _channel = channel;
        }

        /// <summary>
        /// Тип канального события
        /// </summary>
        public ChannelAlarmTypes ChannelAlarmType
        {
            get 
            {
                return _channelAlarmType; 
            }
        }

        /// <summary>
        /// Канал устройства
        /// </summary>
        public IChannel Channel
        {
            get { return _channel; }
        }

        public override string Source
        {
            get
            {
                // The start or stop message is chosen by IsActive alone.
                if (IsActive)
                {
                    return Resources.MotionDetectionSourceMessage;
                }
                return Resources.MotionDetectionSourceMessageStop;
            }
        }

        /// <summary>
        /// Returns MotionDetection whatever ChannelAlarmType holds.
        /// </summary>
        public override AlarmEventType AlarmEventType
        {
            get
            {
                return AlarmEventType.MotionDetection;
            }
        }
    }
}
