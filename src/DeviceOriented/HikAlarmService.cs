/*
 * Turns alarm messages from the device SDK into start and end events for channel motion and device
 * alarm inputs. MessageCallBack matches each message to a subscribed connection by login id, IP
 * and port, and then reads the alarm structure from the native buffer. The first signal for a
 * channel or an input raises a start event and creates a 3000 ms timer. Each later signal restarts
 * that timer. When the timer elapses, the matching handler raises the end event and removes the
 * timer, so the next signal starts a new cycle. Two separate locks guard the motion map and the
 * alarm input map, because the callback and the timer handlers run on different threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using SdkWrapper.Hik;
using Entities.DeviceOriented.HikVision;

namespace Entities.DeviceOriented
{
    internal sealed class HikAlarmService : AlarmService
    {
        /// <summary>
        /// Quiet period in milliseconds. An alarm counts as ended once no repeat signal has arrived
        /// for this long.
        /// </summary>
        private const int TimeoutInterval = 3000;

        /// <summary>
        /// Kept in a field so that every read of CbMessageCallBack returns the same delegate
        /// instance, and that instance stays referenced for as long as the service does.
        /// </summary>
        private readonly FMsgCallBack _cbMessageCallBack;
        /// <summary>
        /// Holds one running timer per channel that is in motion. A channel is a key only between
        /// its start event and its end event.
        /// </summary>
        private readonly Dictionary<IChannel, Timer> _motionDetectDict = new Dictionary<IChannel, Timer>();
        private readonly object _motionLockObj = new object();
        /// <summary>
        /// Holds timers for alarm inputs, grouped by device and keyed by the 1-based input number.
        /// A device entry is removed once its inner map becomes empty.
        /// </summary>
        private readonly Dictionary<IDevice, Dictionary<int, Timer>> _alarmInputDict = new Dictionary<IDevice, Dictionary<int, Timer>>();
        private readonly object _alarmInputLockObj = new object();
        private HikAlarmService()
        {
            _cbMessageCallBack = MessageCallBack;
        }

        /// <summary>
        /// Every caller shares one instance, so all devices feed the same timer maps.
        /// </summary>
        public static HikAlarmService Instance
        {
            get { return Singleton<HikAlarmService>.Instance; }
        }

        internal FMsgCallBack CbMessageCallBack
        {
            get { return _cbMessageCallBack; }
        }

        private void MessageCallBack(HikAlarmCommands hikAlarmCommand, ref NetDvrAlarmer dvrAlarmer, IntPtr alarmInfoBuf, uint bufLen, IntPtr pUser)
        {
            // If nothing is subscribed, the message is dropped before the native buffer is read.
            if (SubscribedDeviceConnections.Count == 0)
                return;
            var loginId = dvrAlarmer.lUserID;
            var ipAddress = dvrAlarmer.sDeviceIP;
            var port = dvrAlarmer.wLinkPort;
            // A message is accepted only if login id, IP and port all match one connection.
            // Messages from unknown or unsubscribed devices end here.
            var connection = SubscribedDeviceConnections.OfType<HikDeviceConnection>()
                                                        .FirstOrDefault(deviceConnection => deviceConnection.LoginId == loginId &&
                                                                                            deviceConnection.CoupledDevice.IP == ipAddress &&
                                                                                            deviceConnection.CoupledDevice.Port == port);
            if (connection == null)
                return;
            // Only CommAlarm messages are handled. Every other command is ignored.
            switch (hikAlarmCommand)
            {
                case HikAlarmCommands.CommAlarm:
                {
                    NetDvrAlarmInfoV30 alarmInfoV30 = SdkImplementor.GetStructure<NetDvrAlarmInfoV30>(alarmInfoBuf, bufLen);
                    var channels = new List<IChannel>();
                    // A slot at array index i maps to channel number i + 1. For example, a nonzero
                    // byChannel[2] selects channel 3, if the device has that channel.
                    for (var i = 0; i < alarmInfoV30.byChannel.Length; i++)
                    {
                        if (alarmInfoV30.byChannel[i] <= 0) //если на данном канале нет сигнала
                            continue;
                        var channel = connection.CoupledDevice.Channels.FirstOrDefault(c => c.ChannelNumber == i + 1);
                        if (channel != null) //попробовать добавить канал
                            channels.Add(channel);
                    }
                    switch (alarmInfoV30.dwAlarmType)
                    {
                        //Движение
                        case HikAlarmTypes.MotionDetect:
                        {
                            foreach (var channel in channels)
                            {
                                lock (_motionLockObj)
                                {
                                    // A start event is raised only when the channel has no timer
                                    // yet. Repeat signals within the quiet period only extend the
                                    // alarm.
                                    if (_motionDetectDict.ContainsKey(channel) == false)
                                    {
                                        var timer = new Timer {Interval = TimeoutInterval};
                                        timer.Elapsed += TimerOnMotionDetectionElapsed;
                                        _motionDetectDict.Add(channel, timer);
                                        OnChannelAlarm(new ChannelAlarmEventArgs(ChannelAlarmTypes.MotionDetect, channel, true));
                                    }
                                    // Stop followed by Start restarts the countdown, so the end
                                    // event fires 3000 ms after the last signal rather than after
                                    // the first one.
                                    _motionDetectDict[channel].Stop();
                                    _motionDetectDict[channel].Start();
                                }
                            }
                        }
                            break;
                        //Аларм-вход
                        case HikAlarmTypes.Alarm:
                        {
                            // The input number from the structure is zero-based and is stored
                            // 1-based. For example, 0 becomes input 1.
                            var alarmInputNumber = (int) alarmInfoV30.dwAlarmInputNumber + 1;
                            lock (_alarmInputLockObj)
                            {
                                // The device's inner map is created on demand and removed by
                                // TimerOnAlarmInputElapsed when it empties.
                                if (_alarmInputDict.ContainsKey(connection.CoupledDevice) == false)
                                {
                                    _alarmInputDict.Add(connection.CoupledDevice, new Dictionary<int, Timer>());
                                }
                                if (_alarmInputDict[connection.CoupledDevice].ContainsKey(alarmInputNumber) == false)
                                {
                                    var timer = new Timer {Interval = TimeoutInterval};
                                    timer.Elapsed += TimerOnAlarmInputElapsed;
                                    _alarmInputDict[connection.CoupledDevice].Add(alarmInputNumber, timer);
                                    OnDeviceAlarmInput(new DeviceAlarmInputEventArgs(connection.CoupledDevice, true, alarmInputNumber));
                                }
                                _alarmInputDict[connection.CoupledDevice][alarmInputNumber].Stop();
                                _alarmInputDict[connection.CoupledDevice][alarmInputNumber].Start();
                            }

                        }
                            break;
                    }
                }
                break;
            }
        }

        /// <summary>
        /// Finds which device and input own the elapsed timer. It then raises the end event for
        /// that pair, disposes the timer and prunes empty device entries.
        /// </summary>
        private void TimerOnAlarmInputElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            try
            {
                var timer = sender as Timer;
                if (timer == null)
                    return;
                IDevice device = null;
                // The device map is walked under the lock, so the callback cannot add entries to
                // it meanwhile, and a signal cannot come between the end event and the removal.
                lock (_alarmInputLockObj)
                {
                    foreach (var deviceAndDictionary in _alarmInputDict)
                    {
                        var dict = deviceAndDictionary.Value;
                        // When no pair matches, FirstOrDefault returns a default pair whose Value
                        // is null, so the check below skips devices that do not own this timer.
                        var pair = dict.FirstOrDefault(kvPair => kvPair.Value == timer);
                        if (pair.Value != timer)
                            continue;
                        device = deviceAndDictionary.Key;
                        OnDeviceAlarmInput(new DeviceAlarmInputEventArgs(device, false, pair.Key));
                        timer.Stop();
                        timer.Close();
                        _alarmInputDict[deviceAndDictionary.Key].Remove(pair.Key);
                        break;
                    }
                    if (device == null)
                        return;
                    // Dropping an empty device entry means a later signal from that device
                    // recreates it from scratch.
                    if (_alarmInputDict[device].Count == 0)
                    {
                        _alarmInputDict.Remove(device);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so the timer thread does not throw out of
                // the Elapsed handler.
                Logger.Error(e);
            }

        }

        /// <summary>
        /// Ends a motion alarm: looks up the channel by its timer, raises the end event, then
        /// stops, closes and removes the timer.
        /// </summary>
        private void TimerOnMotionDetectionElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            try
            {
                var timer = sender as Timer;
                if (timer == null)
                    return;
                lock (_motionLockObj)
                {
                    // First throws if the timer is no longer in the map. The catch below logs that
                    // case.
                    var pair = _motionDetectDict.First(kvPair => kvPair.Value == timer);
                    var channel = pair.Key;
                    // The end event and the removal are made under the lock, so a signal after the
                    // end event finds no entry and raises a new start.
                    OnChannelAlarm(new ChannelAlarmEventArgs(ChannelAlarmTypes.MotionDetect, channel, false));
                    timer.Stop();
                    timer.Close();
                    _motionDetectDict.Remove(channel);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e);
            }
        }
    }
}
