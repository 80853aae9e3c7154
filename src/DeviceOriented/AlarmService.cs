using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Базовый класс, представляющий сервис оповещений о тревогах на устройстве
    /// </summary>
    public abstract class AlarmService
    {
        /// <summary>
        /// Список подключений, к которым подключен сервис оповещений
        /// </summary>
        protected readonly List<DeviceConnection> SubscribedDeviceConnections = new List<DeviceConnection>();

        /// <summary>
        /// Словарь использцетя для попытки исключить повтор событий алрамов
        /// Ключ - канал
        /// Значение - аргументы 
        /// </summary>
        private readonly Dictionary<IChannel, ChannelAlarmEventArgs> _motionDetectionSequenceDictionary =
            new Dictionary<IChannel, ChannelAlarmEventArgs>();

        /// <summary>
        /// Словарь использцетя для попытки исключить повтор событий алрамов
        /// Ключ - устройство 
        /// Значение - словарь {ключ - номер входа, значение - аргументы}
        /// </summary>
        private readonly Dictionary<IDevice, Dictionary<int, DeviceAlarmInputEventArgs>> _alarmInputSequenceDictionary =
            new Dictionary<IDevice, Dictionary<int, DeviceAlarmInputEventArgs>>();

        /// <summary>
        /// Временной интервал
        /// </summary>
        private readonly TimeSpan _dateTimeInterval = TimeSpan.FromMinutes(1); 
        /// <summary>
        /// The synthetic stop is dated one millisecond before the new start so that listeners
        /// sorting by time see stop, then start.
        /// </summary>
        private readonly TimeSpan _stopShift = TimeSpan.FromMilliseconds(1); 

        /// <summary>
        /// event на событие тревоги на канале
        /// </summary>
        public event EventHandler<ChannelAlarmEventArgs> ChannelAlarm;

        /// <summary>
        /// При возникновения события на устройства вызывает RaiseChannelAlarm - вызывает  ChannelAlarm
        /// </summary>
        /// <param name="e">Агументы</param>
        protected virtual void OnChannelAlarm(ChannelAlarmEventArgs e)
        {
            // Only motion detection is deduplicated; every other channel alarm type is passed
            // straight through to RaiseChannelAlarm.
            if (e.ChannelAlarmType == ChannelAlarmTypes.MotionDetect)
            {
                //если список не содержит такого канала - добавляем
                if (!_motionDetectionSequenceDictionary.ContainsKey(e.Channel))
                {
                    // The first event on a channel is always stored, even a stop, so the next
                    // event has something to compare with.
                    _motionDetectionSequenceDictionary.Add(e.Channel, e);
                    if (!e.IsActive)
                    {//если событие конец алрама для несуществующего события - игнорим
                        return;
                    }
                }
                else
                {
                    // Two events in a row with the same state: a repeated stop is dropped, and a
                    // repeated start within one minute is dropped. A repeated start after a minute
                    // or more first gets a stop one millisecond earlier. Example: starts at
                    // 10:00:00 and 10:01:30 give start, stop at 10:01:29.999, start.
                    if (_motionDetectionSequenceDictionary[e.Channel].IsActive == e.IsActive)//нужно. т.к. могут приходить по два события
                    {//если словарь содержит такое же событие
                        //если новое событие - конец или прошло менее минуты, тогда игнорим
                        //если новое событие - начало, сначала оповещаем о конце предыдущего
                        if (e.DateTime - _motionDetectionSequenceDictionary[e.Channel].DateTime < _dateTimeInterval || !e.IsActive)
                            return;
                        // At this point e is always active, because a repeated stop has already
                        // returned.
                        if (e.IsActive)
                            RaiseChannelAlarm(new ChannelAlarmEventArgs(e.ChannelAlarmType, e.Channel, !e.IsActive,
                                e.DateTime - _stopShift));
                        }
                    //заменяем старое событие новым
                    _motionDetectionSequenceDictionary[e.Channel] = e;
                }
            }
            // Reached for a first start, for a change of state, and for a repeated start past the
            // interval.
            RaiseChannelAlarm(e);
        }

        /// <summary>
        /// Оповещение о тревоге на канале
        /// </summary>
        /// <param name="e">Аргументы</param>
        private void RaiseChannelAlarm(ChannelAlarmEventArgs e)
        {
            // Copying the delegate first keeps a subscriber removed on another thread from causing
            // a null call between the check and the call.
            var handler = ChannelAlarm;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Событие оповещения возникновения тревоги на устрйстве
        /// </summary>
        public event EventHandler<DeviceAlarmEventArgs> DeviceAlarm;

        /// <summary>
        /// При возникновения события на устройства 
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnDeviceAlarm(DeviceAlarmEventArgs e)
        {
            var handler = DeviceAlarm;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Событие оповещения о тревоге по входу устройства
        /// </summary>
        public event EventHandler<DeviceAlarmInputEventArgs> DeviceAlarmInput;

        /// <summary>
        /// При возникновения события на устройства вызывает RaiseDeviceAlarmInput - вызывает DeviceAlarmInput
        /// </summary>
        /// <param name="e">Аргументы</param>
        protected virtual void OnDeviceAlarmInput(DeviceAlarmInputEventArgs e)
        {
            //если список не содержит устройства - добавляем
            if (!_alarmInputSequenceDictionary.ContainsKey(e.Device))
            {
                // Each device gets its own map of input number to last event, created on the first
                // event from that device.
                _alarmInputSequenceDictionary.Add(e.Device, new Dictionary<int, DeviceAlarmInputEventArgs>());
            }
            //если список для такого устройства не содержит такого входа- добавляем
            if (!_alarmInputSequenceDictionary[e.Device].ContainsKey(e.AlarmInputNumber))
            {
                // The first event on an input is stored even when it is a stop, and a stop without
                // a known start raises nothing.
                _alarmInputSequenceDictionary[e.Device].Add(e.AlarmInputNumber, e);
                //если конец тревоги не вызываем событие, иначе вызывем
                if (!e.IsActive)
                    return;
            }
            else
            {
                // Same rule as for motion: a repeated stop is dropped, a repeated start within one
                // minute is dropped, and a later repeated start is preceded by a synthetic stop
                // one millisecond earlier.
                if (_alarmInputSequenceDictionary[e.Device][e.AlarmInputNumber].IsActive == e.IsActive)//нужно. т.к. могут приходить по два события
                {//если словарь содержит такое же событие
                    //если новое событие - конец или прошло менее минуты, тогда игнорим
                    //если новое событие - начало, сначала оповещаем о конце предыдущего
                    if (e.DateTime - _alarmInputSequenceDictionary[e.Device][e.AlarmInputNumber].DateTime <
                           _dateTimeInterval || !e.IsActive)
                        return;
                    if (e.IsActive)
                        RaiseDeviceAlarmInput(new DeviceAlarmInputEventArgs(e.Device, !e.IsActive, e.AlarmInputNumber,
                            e.DateTime - _stopShift));
                }
                //заменяем старое событие новым
                _alarmInputSequenceDictionary[e.Device][e.AlarmInputNumber] = e;
            }
            // Raised for a first start, for a change of state, and for a repeated start after the
            // interval.
            RaiseDeviceAlarmInput(e);
        }

        /// <summary>
        /// Оповещение о тревоге по входу
        /// </summary>
        /// <param name="e">Агрументы</param>
        private void RaiseDeviceAlarmInput(DeviceAlarmInputEventArgs e)
        {
            var handler = DeviceAlarmInput;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Регистрирует коннект
        /// </summary>
        /// <param name="deviceConnection">Коннект</param>
        internal void SubscribeDeviceConnection(DeviceConnection deviceConnection)
        {
            // Adding a connection twice has no effect, so the list never holds duplicates.
            if (!SubscribedDeviceConnections.Contains(deviceConnection))
            {
                SubscribedDeviceConnections.Add(deviceConnection);
            }
        }

        /// <summary>
        /// Удаляет коннект
        /// </summary>
        /// <param name="deviceConnection">Коннект</param>
        internal void UnSubscribeDeviceConnection(DeviceConnection deviceConnection)
        {
            if (SubscribedDeviceConnections.Contains(deviceConnection))
            {
                SubscribedDeviceConnections.Remove(deviceConnection);
            }
        }
        protected static Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
