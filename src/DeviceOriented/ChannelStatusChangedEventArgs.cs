using System;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Класс предназначен для передачи данных по событию <see cref="ChannelStatusChangedEventHandler"/>
    /// </summary>
    public class ChannelStatusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Конструктор класса ChannelStatusChangedEventArgs
        /// </summary>
        /// <param name="channelStatus">Новфй статус канала</param>
        /// <param name="oldStatus">Предыдущий статус канала</param>
        public ChannelStatusChangedEventArgs(ChannelStatuses channelStatus, ChannelStatuses oldStatus)
        {
            // Both states are stored, so subscribers can react to a particular transition and not
            // only to the new state.
            ChannelStatus = channelStatus;
            OldStatus = oldStatus;
        }

        /// <summary>
        /// Новый статус канала, передается как параметр при подписке на событие <see cref="ChannelStatusChangedEventHandler"/>
        /// </summary>
        public ChannelStatuses ChannelStatus { get; private set; }

        /// <summary>
        /// Предыдущий статус канала, передается как параметр при подписке на событие <see cref="ChannelStatusChangedEventHandler"/>
        /// </summary>
        public ChannelStatuses OldStatus { get; private set; }
    }
}
