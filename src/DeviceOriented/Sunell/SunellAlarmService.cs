/*
 * Receives alarm callbacks from the Sunell SDK through one shared instance and turns the ones it
 * recognises into events. Each callback is matched to a subscribed Sunell connection by device IP
 * and by the device serial converted back to a string. Intelligent-analysis alarms with the
 * motion-detect or alarm-input minor type are then raised as channel or device-input events;
 * everything else is ignored.
 */
using System;
using System.Linq;

namespace Entities.DeviceOriented.Sunell
{
    /// <summary>
    /// Сервис, реализующий работу с тревожными событиями, генерируемыми устройствами производителя Sunell
    /// </summary>
    internal sealed class SunellAlarmService : AlarmService
    {
        /// <summary>
        /// Created once in the constructor and kept in this field, then handed out through
        /// CbAlarmCallback, so native code is always given the same live delegate instance.
        /// </summary>
        private readonly SdkWrapper.Sunell.FAlarmCallback _cbAlarmCallback;

        private SunellAlarmService()
        {
            _cbAlarmCallback = AlarmCallback;
        }

        public static SunellAlarmService Instance
        {
            get { return Singleton<SunellAlarmService>.Instance; }
        }

        internal SdkWrapper.Sunell.FAlarmCallback CbAlarmCallback
        {
            get { return _cbAlarmCallback; }
        }
        
        /// <summary>
        /// Always returns 0, whether or not the alarm was matched or handled.
        /// </summary>
        private int AlarmCallback(int cmsHandle, ref SdkWrapper.Sunell.AlarmInfoExV2 alarmInfoExV2, IntPtr dwUser)
        {
            // если на нашей стороне не подключено ни одного устройства,
            //который подписано на тревожные события, то выходим
            if (SubscribedDeviceConnections.Count == 0)
                return 0;

            var deviceIp = alarmInfoExV2.deviceIp;
            var deviceSerial = alarmInfoExV2.deviceID;
            var coupledDeviceConnection = SubscribedDeviceConnections.OfType<SunellDeviceConnection>().FirstOrDefault(deviceConnection => deviceConnection.CoupledDevice.IP == deviceIp
                                                                               && SunellSdkImplementor.Instance.BytesToString(deviceConnection.CoupledDevice.Serial) == deviceSerial);
            if (coupledDeviceConnection == null) return 0;

            switch ((SdkWrapper.Sunell.SunellAlarmMajorType)alarmInfoExV2.alarmMajorType)
            {
                case SdkWrapper.Sunell.SunellAlarmMajorType.SdkIntelligentAnalysisAlarm:
                    var minorType = (SdkWrapper.Sunell.SunellSecurityAlarmMinorType)alarmInfoExV2.alarmMinorType;
                    switch (minorType)
                    {
                        case SdkWrapper.Sunell.SunellSecurityAlarmMinorType.MOTION_DETEC_ALARM_START:
                            var channel = coupledDeviceConnection.CoupledDevice.Channels.FirstOrDefault();
                            if (channel == null) break;
                            // Uses the device's first channel. The event's active flag is true
                            // only when alarmFlag equals SdkAlarmStarted, so this minor type can
                            // also raise an event with the flag false.
                            OnChannelAlarm(new ChannelAlarmEventArgs(ChannelAlarmTypes.MotionDetect, channel, alarmInfoExV2.alarmFlag == (int)SdkWrapper.Sunell.AlarmFlagStatus.SdkAlarmStarted));
                            break;
                        case SdkWrapper.Sunell.SunellSecurityAlarmMinorType.ALARM_IN_START:
                            int input;
                            // A sourceId that does not parse as an integer is reported as input 1.
                            var isInt = int.TryParse(alarmInfoExV2.sourceId, out input);
                            OnDeviceAlarmInput(new DeviceAlarmInputEventArgs(coupledDeviceConnection.CoupledDevice, alarmInfoExV2.alarmFlag == (int)SdkWrapper.Sunell.AlarmFlagStatus.SdkAlarmStarted, isInt ? input : 1));
                            break;
                    }
                    break;
            }
            return 0;
        }
    }
}
