/*
 * Plays back and downloads one recorded file from a device through the HikClient wrapper. Each
 * start method builds a NetDvrVodPara from the coupled channel and a time range, opens a playback
 * handle and attaches a data callback that forwards raw frames. It then starts playback and arms a
 * one-shot timer that polls the position every 500 ms and raises it as a time. StopPlayBack
 * disarms that timer and, under the lock the timer callback also takes, releases the handle so a
 * poll cannot query a released handle. Downloads use their own handle and timer, which poll a
 * progress value until the download completes, fails or is stopped.
 */
using System;
using System.Linq;
using System.Threading;
using Entities.DeviceOriented.HikVision;
using SdkWrapper.Hik;

namespace Entities.DeviceOriented.Dahua
{
	public class HikPlayBackDeviceRecord : PlayBackDeviceRecord
	{
		/// <summary>
		/// Delay in milliseconds before each poll of playback position and download progress. Each
		/// timer is re-armed as a one-shot after a tick instead of running with a period, so a slow
		/// tick never overlaps the next one.
		/// </summary>
		private const int FilePositionTimerDueTime = 500;
		/// <summary>
		/// Sentinel meaning no open SDK handle. Playback and download code compare handles against
		/// it to decide whether a session exists.
		/// </summary>
		private const int InitialFileHandle = -1;

		private DateTime _timeStart;

		/// <summary>
		/// Created on the first start and reused by later playbacks; stopping only disarms it.
		/// </summary>
		private Timer _filePositionTimer;

		/// <summary>
		/// Download progress timer, kept apart from the playback timer because downloads use their
		/// own handle and callback.
		/// </summary>
		private Timer _downloadPositionTimer;
		/// <summary>
		/// Serialises the position query in the timer callback against StopPlayBack, so the handle
		/// cannot be released between the in-progress check and the query.
		/// </summary>
		private object _filePositionLockObject = new object();

		/// <summary>
		/// Kept in a field so the delegate handed to SetPlayDataCallBack_V40 stays referenced after
		/// the start method returns. The ?? in the start methods reuses the same instance for every
		/// playback.
		/// </summary>
		private FPlayDataCallBackV40 _cbPlayDataCallBackV40;

		/// <summary>
		/// Volatile because the timer thread reads it. It blocks a second start and makes stop and
		/// pause do nothing when no playback is running.
		/// </summary>
		private volatile bool _playbackInProgress;

		private int _playbackHandle = InitialFileHandle;
		/// <summary>
		/// Volatile because the download timer thread reads and resets it. Any value other than the
		/// sentinel means a download is running, and new download requests are ignored.
		/// </summary>
		private volatile int _fileHandle = InitialFileHandle;

		public HikPlayBackDeviceRecord(INetRecordFileInfo netRecordFileInfo, Channel coupledChannel) : base(netRecordFileInfo, coupledChannel)
		{
			// Reported position is an offset in seconds from this time: the file's recorded start,
			// or the requested time of a playback by time.
			_timeStart = new DateTime((int)((HikNetRecordFileInfo)NetRecordFileInfo).Struct.struStartTime.dwYear, (int)((HikNetRecordFileInfo)NetRecordFileInfo).Struct.struStartTime.dwMonth, (int)((HikNetRecordFileInfo)NetRecordFileInfo).Struct.struStartTime.dwDay,
				(int)((HikNetRecordFileInfo)NetRecordFileInfo).Struct.struStartTime.dwHour, (int)((HikNetRecordFileInfo)NetRecordFileInfo).Struct.struStartTime.dwMinute, (int)((HikNetRecordFileInfo)NetRecordFileInfo).Struct.struStartTime.dwSecond);
		}

		#region Overrides of PlayBackDeviceRecord

		protected override SdkImplementor Imp
		{
			get { return HikSdkImplementor.Instance; }
		}

		public override int DeviceVendorType
		{
			get { return 2; }
		}

		public override void StartPlaybackByFile(IntPtr hWnd)
		{
			// A start while playing is ignored without error, so StopPlayBack must come first to
			// switch to a new file or start time.
			if (_playbackInProgress)
				return;

			_playbackInProgress = true;

			var netDvrVodPara = new NetDvrVodPara
			{
				struIdInfo =
                {
                    dwChannel = (uint)CoupledChannel.ChannelNumber,
                },
				struBeginTime = ((HikNetRecordFileInfo)NetRecordFileInfo).Struct.struStartTime,
				struEndTime = ((HikNetRecordFileInfo)NetRecordFileInfo).Struct.struStopTime,
				hWnd = hWnd
			};
			// Both SDK structures carry their own marshalled byte size, and both must be set
			// before the call.
			netDvrVodPara.struIdInfo.dwSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NetDvrStreamInfo));
			netDvrVodPara.dwSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NetDvrVodPara));

			// Playback by file also goes through the by-time call, using the file's recorded start
			// and stop as the range. The login id of the device's first connection scopes the
			// handle.
			_playbackHandle = HikClient.PlayBackByTime_V40(((HikDeviceConnection)CoupledChannel.CoupledDevice.DeviceConnections.First()).LoginId, netDvrVodPara);

			// The callback is attached before the start command so the first frames already reach
			// the handler.
			_cbPlayDataCallBackV40 = _cbPlayDataCallBackV40 ?? CbPlayDataCallBackV40;

			HikClient.SetPlayDataCallBack_V40(_playbackHandle, _cbPlayDataCallBackV40);

			HikClient.PlayBackControl_V40(_playbackHandle, PlayBackCode.EnumPbStart);

			// Resets the base time, which an earlier StartPlaybackByTime may have moved to its own
			// start.
			_timeStart = NetRecordFileInfo.StartTime;

			StartFilePositionTimer();
		}

		private void CbPlayDataCallBackV40(int playHandle, RawDataType dataType, IntPtr buffer, uint bufSize, IntPtr pUser)
		{
			// System-header packets are flagged with 1 and every other data type with 0, so
			// handlers can tell stream headers from media data.
			OnNewFrameData(new FrameDataEventArgs(buffer, bufSize, dataType == RawDataType.EnumSysHead ? (uint)1 : 0));
		}
		#endregion

		/// <summary>
		/// Same sequence as playback by file, but the range begins at the caller's time and still
		/// ends at the file's stop time. Example: for a 10:00–11:00 file and timeStart 10:30, the
		/// device plays 10:30–11:00 and positions count from 10:30.
		/// </summary>
		public override void StartPlaybackByTime(IntPtr hWnd, DateTime timeStart)
		{
			if (_playbackInProgress)
				return;

			_playbackInProgress = true;

			var netDvrVodPara = new NetDvrVodPara
			{
				struIdInfo =
                {
                    dwChannel = (uint)CoupledChannel.ChannelNumber,
                },
				struBeginTime = new NetDvrTime
										{
											dwYear = (uint)timeStart.Year,
											dwMonth = (uint)timeStart.Month,
											dwDay = (uint)timeStart.Day,
											dwHour = (uint)timeStart.Hour,
											dwMinute = (uint)timeStart.Minute,
											dwSecond = (uint)timeStart.Second,
										},
				struEndTime = ((HikNetRecordFileInfo)NetRecordFileInfo).Struct.struStopTime,
				hWnd = hWnd
			};
			netDvrVodPara.struIdInfo.dwSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NetDvrStreamInfo));
			netDvrVodPara.dwSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NetDvrVodPara));

			_playbackHandle = HikClient.PlayBackByTime_V40(((HikDeviceConnection)CoupledChannel.CoupledDevice.DeviceConnections.First()).LoginId, netDvrVodPara);

			_cbPlayDataCallBackV40 = _cbPlayDataCallBackV40 ?? CbPlayDataCallBackV40;

			HikClient.SetPlayDataCallBack_V40(_playbackHandle, _cbPlayDataCallBackV40);

			HikClient.PlayBackControl_V40(_playbackHandle, PlayBackCode.EnumPbStart);

			_timeStart = timeStart;

			StartFilePositionTimer();
		}

		public override void StopPlayBack()
		{
			if (!_playbackInProgress)
				return;

			// The timer is disarmed first so no new poll is scheduled. A callback already running
			// either finishes its query before this lock is granted, or it then sees the flag
			// cleared and returns.
			StopFilePositionTimer();

			// Lock context: Attempt to StopPlayBack while inside FilePositionTimerCallback etc.
			lock (_filePositionLockObject)
			{
				HikClient.StopPlayBack(_playbackHandle);

				_playbackHandle = InitialFileHandle;
				_playbackInProgress = false;
			}
		}

		private void StartFilePositionTimer()
		{
			// The timer is created disarmed and armed by Change below, so it fires once per
			// arming.
			if (_filePositionTimer == null)
				_filePositionTimer = new Timer(FilePositionTimerCallback, null, Timeout.Infinite, Timeout.Infinite);

			_filePositionTimer.Change(FilePositionTimerDueTime, Timeout.Infinite);
		}

		private void FilePositionTimerCallback(object state)
		{
			// Example: with a base time of 10:30:00 and a reported position of 75, the event
			// carries 10:31:15.
			int filePosition;

			// Lock context: Attempt to call API on invalidated playback instance.
			lock (_filePositionLockObject)
			{
				if (!_playbackInProgress)
					return;

				try
				{
					// If the query throws, this tick is skipped, and the return also skips the
					// re-arm below, so polling stays off until the next start.
					HikClient.PlayBackControl_V40(_playbackHandle, PlayBackCode.EnumPbGetPos, 0, out filePosition);
				}
				catch (Exception)
				{
					return;
				}
			}

			// OnNewFrameInfo must be outside of lock context
			OnNewFrameInfo(new FrameInfoEventArgs(_timeStart + TimeSpan.FromSeconds(filePosition)));

			// Timer may have been stopped while inside another thread, so check before starting again...
			if (_filePositionTimer != null)
				_filePositionTimer.Change(FilePositionTimerDueTime, Timeout.Infinite);
		}

		private void StopFilePositionTimer()
		{
			// This only disarms the timer. A callback already past its lock may re-arm it, but
			// that next tick then finds playback stopped and returns without re-arming.
			if (_filePositionTimer != null)
				_filePositionTimer.Change(Timeout.Infinite, Timeout.Infinite);
		}

		/// <summary>
		/// Pauses/Resumes playback.
		/// </summary>
		public override void PausePlayBack(bool pausePlayback)
		{
			// True sends pause and false sends restart. When no playback is running the call does
			// nothing.
			if (!_playbackInProgress)
				return;

			// Resume playback if playback is paused
			HikClient.PlayBackControl_V40(_playbackHandle, pausePlayback ? PlayBackCode.EnumPbPause : PlayBackCode.EnumPbRestart);
		}

		/// <summary>
		/// Returns false only when the wrapper throws; otherwise it reports success.
		/// </summary>
		public override bool FastPlayBack()
		{
			try
			{
				HikClient.PlayBackControl_V40(_playbackHandle, PlayBackCode.EnumPbFast);
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Follows the same pattern as FastPlayBack: false only when the wrapper throws.
		/// </summary>
		public override bool SlowPlayBack()
		{
			try
			{
				HikClient.PlayBackControl_V40(_playbackHandle, PlayBackCode.EnumPbSlow);
			}
			catch
			{
				return false;
			}
			return true;
		}

		protected override void InternalDownloadByTime(DateTime timeStart, DateTime timeEnd, string fileNameToSave)
		{
			// Only one download runs at a time, so a request made while one is in progress is
			// ignored.
			if (_fileHandle != InitialFileHandle)
				return;

			DeviceConnection deviceConnection = CoupledChannel.CoupledDevice.DeviceConnections.First();

			if (deviceConnection != null)
			{
				var netDvrPlayCond = new NetDvrPlayCond
											{
												channel = (uint)CoupledChannel.ChannelNumber,
												startTime = (NetDvrTime)timeStart,
												stopTime = (NetDvrTime)timeEnd,
												drawFrame = 0
											};

				// The transfer starts only after the start control command on the returned handle.
				_fileHandle = HikClient.GetFileByTime_V40(((HikDeviceConnection)deviceConnection).LoginId, fileNameToSave, netDvrPlayCond);
				HikClient.PlayBackControl_V40(_fileHandle, PlayBackCode.EnumPbStart);

				// Created lazily and armed for one tick. DownloadPositionCallback re-arms it only
				// while progress is between 0 and 99.
				if (_downloadPositionTimer == null)
					_downloadPositionTimer = new Timer(DownloadPositionCallback, null, Timeout.Infinite, Timeout.Infinite);

				_downloadPositionTimer.Change(FilePositionTimerDueTime, Timeout.Infinite);
			}
		}

		protected override void DownloadByFile(string fileNameToSave)
		{
			if (_fileHandle != InitialFileHandle)
				return;

			DeviceConnection deviceConnection = CoupledChannel.CoupledDevice.DeviceConnections.First();

			if (deviceConnection != null)
			{
				// Downloads by the device-side file name from the record info instead of by a time
				// range.
				_fileHandle = HikClient.GetFileByName(((HikDeviceConnection)deviceConnection).LoginId,
					((HikNetRecordFileInfo)NetRecordFileInfo).Struct.sFileName, fileNameToSave);

				HikClient.PlayBackControl_V40(_fileHandle, PlayBackCode.EnumPbStart);

				if (_downloadPositionTimer == null)
					_downloadPositionTimer = new Timer(DownloadPositionCallback, null, Timeout.Infinite, Timeout.Infinite);

				_downloadPositionTimer.Change(FilePositionTimerDueTime, Timeout.Infinite);
			}
		}

		private void DownloadPositionCallback(object state)
		{
			// After StopDownload the handle is the sentinel, so a pending tick does nothing and
			// the timer stays disarmed.
			if (_fileHandle == InitialFileHandle)
				return;

			// Example: 42 raises a progress event with 42 and re-arms the timer, 100 stops and
			// raises completion, and 200 or -1 stop without an event.
			int downloadPosition = HikClient.GetDownloadPos(_fileHandle);

			switch (downloadPosition)
			{
				// Download complete
				case 100:
					StopDownload();
					OnDownloadCompleted();
					break;
				// Network error or other: the download is stopped, so a later one can start
				case 200:
					StopDownload();
					break;
				// Still downloading
				default:
					if (downloadPosition >= 0 && downloadPosition < 100)
					{
						OnDownloadProgressUpdated(new DownloadProgressUpdatedEventArgs((uint)downloadPosition));
						_downloadPositionTimer.Change(FilePositionTimerDueTime, Timeout.Infinite);
					}
					// A failed query (negative) ends the download the same way
					else
						StopDownload();
					break;
			}
		}

		public override void StopDownload()
		{
			if (_fileHandle == InitialFileHandle)
				return;

			// The sentinel is written before StopGetFile, so a tick that checks the handle after
			// this line returns without using the stopped handle, and a new download may start.
			int fileHandle = _fileHandle;
			_fileHandle = InitialFileHandle;
			HikClient.StopGetFile(fileHandle);
		}

	}
}
