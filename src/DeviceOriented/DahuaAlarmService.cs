using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Entities.DeviceOriented;
using Entities.DeviceOriented.Dahua;
using SdkWrapper.Dahua;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Предоставляет оповещения о событиях тревог устройств Dahua в режиме реального возникновения событий 
    /// </summary>
    sealed class DahuaAlarmService : AlarmService
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        private DahuaAlarmService()
        {
            // The delegate is kept in a field so it stays alive while native code holds the
            // callback passed to the SDK.
            _fMessCallBack = MessCallBack;
        }

        /// <summary>
        /// There is one instance for the whole process, built through Singleton with the private
        /// constructor.
        /// </summary>
        public static DahuaAlarmService Instance
        {
            get 
            {
                return Singleton<DahuaAlarmService>.Instance;
            }
        }

        /// <summary>
        /// Коллбэк функция
        /// </summary>
        internal FMessCallBack FMessCallBack { get { return _fMessCallBack; }}
        private readonly FMessCallBack _fMessCallBack;

        /// <summary>
        /// Словарь, используется для детектирования алармов по маске:
        /// ключ - loginId
        /// значение - список детектированных алармов
        /// </summary>
        private readonly Dictionary<int, byte[]> _motionDetectDict = new Dictionary<int, byte[]>();

        /// <summary>
        /// Словарь, используется для детектирования алармов по маске:
        /// ключ - loginId
        /// значение - список детектированных алармов
        /// </summary>
        private readonly Dictionary<int, byte[]> _alarmInputDict = new Dictionary<int, byte[]>();

        /// <summary>
        /// Метод обратного вызова для сообщений. вызывается SDK в случае возникновения тревоги
        /// </summary>
        /// <param name="dahuaAlarmType">Тип события</param>
        /// <param name="loginId">Идентификатор коннекта к устройству</param>
        /// <param name="buf">Буфер с данными. В зависимости от типа события в него упаковывается соответствующая структура</param>
        /// <param name="bufLen">Длина буфера(байт)</param>
        /// <param name="dvrIp">Ip-адрес устройства</param>
        /// <param name="dvrPort">Порт</param>
        /// <param name="dwUser">Пользовательские данные</param>
        /// <returns>True</returns>
        private bool MessCallBack(DahuaAlarmTypes dahuaAlarmType, Int32 loginId, IntPtr buf,
                                          UInt32 bufLen, String dvrIp, Int32 dvrPort, UInt32 dwUser)
        {

            // With no subscribed connections every callback is ignored; the SDK always gets true
            // back.
            if (SubscribedDeviceConnections.Count == 0) //подписчиков нет
                return true;
            // The login id must match along with the IP and port, so a callback for an unknown or
            // stale login is dropped.
            DahuaDeviceConnection deviceConnection = SubscribedDeviceConnections.OfType<DahuaDeviceConnection>()
                    .FirstOrDefault(x => x.LoginId == loginId
                        && x.CoupledDevice.IP == dvrIp && x.CoupledDevice.Port == dvrPort);
            if (deviceConnection == null)
                return true;

            switch (dahuaAlarmType)
            {
                case DahuaAlarmTypes.MotionDetect:
                    {
                        // Each login keeps its previous mask, sized from the first buffer. A
                        // later, longer buffer would run past it in GetActivities.
                        if (!_motionDetectDict.ContainsKey(loginId))
                            _motionDetectDict.Add(loginId, new byte[bufLen]);
                        Nullable<bool>[] activities = GetActivities(buf, bufLen, _motionDetectDict[loginId]);
                        for (int i = 0; i < activities.Length; i++)
                        {
                            if (activities[i] == null)
                                continue;
                            // Buffer index i is compared directly with ChannelNumber, so channels
                            // are treated as zero-based here.
                            var channel = deviceConnection.CoupledDevice.Channels.FirstOrDefault(channel1 => channel1.ChannelNumber == i);
                            if (channel != null)
                                OnChannelAlarm(new ChannelAlarmEventArgs(ChannelAlarmTypes.MotionDetect, channel, activities[i].Value, null));
                        }
                        break;
                    }
                // Alarm input numbers are one-based, so index i becomes input i + 1.
                case DahuaAlarmTypes.Alarm://active inputs
                    {
                        if (!_alarmInputDict.ContainsKey(loginId))
                            _alarmInputDict.Add(loginId, new byte[bufLen]);
                        var activities = GetActivities(buf, bufLen, _alarmInputDict[loginId]);
                        for (int i = 0; i < activities.Length; i++)
                        {
                            if (activities[i] == null)
                                continue;
                            OnDeviceAlarmInput(new DeviceAlarmInputEventArgs(deviceConnection.CoupledDevice, activities[i].Value, i + 1, null));
                        }
                        break;
                    }
            }
            return true;
        }

        /// <summary>
        /// Получить массив активностей по маске
        /// </summary>
        /// <param name="buf">Буфер с данными</param>
        /// <param name="bufLen">Размер буффера</param>
        /// <param name="previousBytes">Массив на предыдущем запросе</param>
        /// <returns>Массив активностей. Если не null - произошло событие тревоги</returns>
        private static Nullable<bool>[] GetActivities(IntPtr buf, UInt32 bufLen, byte[] previousBytes)
        {
            // Each byte of the buffer is one channel or input. The result is null for no change,
            // true for rising from zero and false for falling to zero. Example: previous [0,1,1],
            // now [1,1,0] gives [true, null, false].
            var activities = new Nullable<bool>[bufLen];
            byte[] currentBytes = new byte[bufLen]; //строим необходимый массив данных
            Marshal.Copy(buf, currentBytes, 0, (int)bufLen);
            for (int i = 0; i < currentBytes.Length; i++)
            {
                activities[i] = null;
                if (currentBytes[i] > 0 && previousBytes[i] == 0)
                {
                    activities[i] = true;
                }
                if (currentBytes[i] == 0 && previousBytes[i] > 0)
                {
                    activities[i] = false;
                }
            }
            // The current mask becomes the previous one for the next callback with the same login.
            Array.Copy(currentBytes, previousBytes, currentBytes.Length);
            return activities;
        }
    }
}
