/*
 * Event data for device alarms. The base class records the device that raised the alarm and the
 * alarm kind, alongside the active state and optional time kept by AlarmEventArgs. The alarm-input
 * subclass fixes the kind to Alarm, adds the input number and builds a readable source text from
 * resource formats.
 */
using System;

namespace Entities.DeviceOriented
{
	public abstract class DeviceAlarmEventArgs : AlarmEventArgs
	{
		private readonly DeviceAlarmTypes _deviceAlarmType;
		private readonly IDevice _device;

		protected DeviceAlarmEventArgs(DeviceAlarmTypes deviceAlarmType, IDevice device, bool isActive, DateTime? dateTime = null) : base(isActive, dateTime)
		{
			_deviceAlarmType = deviceAlarmType;
			_device = device;
		}

		public IDevice Device
		{
			get { return _device; }
		}

		public DeviceAlarmTypes DeviceAlarmType
		{
			get { return _deviceAlarmType; }
		}

	}

	public class DeviceAlarmInputEventArgs : DeviceAlarmEventArgs
	{
		private readonly int _alarmInputNumber;

		public DeviceAlarmInputEventArgs(IDevice device, bool isActive, int alarmInputNumber, DateTime? dateTime = null) : base(DeviceAlarmTypes.Alarm, device, isActive, dateTime)
		{
			_alarmInputNumber = alarmInputNumber;
		}

		public int AlarmInputNumber
		{
			get { return _alarmInputNumber; }
		}

		public override string Source
		{
			get
			{
				// An inactive alarm uses the stop format and an active one the normal format, and
				// both receive the input number as argument {0}.
				if (!IsActive)
					return String.Format(Resources.AlarmInputSourceMessageStop, AlarmInputNumber);

				return String.Format(Resources.AlarmInputSourceMessage, AlarmInputNumber);
			}
		}

		public override AlarmEventType AlarmEventType
		{
			get { return AlarmEventType.AlarmInput; }
		}
	}
}
