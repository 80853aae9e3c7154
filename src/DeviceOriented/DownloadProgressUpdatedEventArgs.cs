/*
 * Event data holding a download progress value; the Hik playback record raises it with percentages
 * from 0 to 99.
 */
using System;

namespace Entities.DeviceOriented
{
	public class DownloadProgressUpdatedEventArgs : EventArgs
	{
		private readonly uint _progress;

		public DownloadProgressUpdatedEventArgs(uint progress)
		{
			_progress = progress;
		}

		public uint Progress
		{
			get { return _progress; }
		}
	}
}
