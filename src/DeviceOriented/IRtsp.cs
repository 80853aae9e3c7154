using System;
using System.ComponentModel;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// One proxied RTSP link. IdChannel ties it to its channel, Number orders it within that
    /// channel, and Id is writable so that it can be set after the link is stored.
    /// </summary>
    public interface IRtsp : INotifyPropertyChanged
    {
        /// <summary>
        /// ID
        /// </summary>
        long Id { get; set; }

        /// <summary>
        /// Read-only, unlike the writable Id, so it stays the same while Id is assigned.
        /// </summary>
        Guid Guid { get; }

        /// <summary>
        /// К какому каналу сопряжено видеоустройсво
        /// </summary>
        long IdChannel { get; set; }

        /// <summary>
        /// Проксируемая RTSP-ссылка
        /// </summary>
        string Link { get; set; }

        /// <summary>
        /// Номер RTSP
        /// </summary>
        int Number { get; set; }
    }
}
