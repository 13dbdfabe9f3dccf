using System;
using System.IO;
using System.Threading;

namespace KioskCardService
{
	public class FileAlarmEventArgs : EventArgs
	{
	}

	public delegate void FileAlarmEventHandler(object sender, FileAlarmEventArgs e);

	/// <summary>
	/// Watches one trigger file. While enabled it looks every tick and raises AlarmEvent when the
	/// file is there; a tick that comes while the last alarm is still handled is skipped.
	/// </summary>
	public class FileAlarm
	{
		private FileAlarmType m_type;
		private string m_path;
		private System.Timers.Timer m_timer;

		public event FileAlarmEventHandler AlarmEvent;

		public FileAlarm(FileAlarmType type, string path, double tick)
		{
			m_type = type;
			m_path = path;
			m_timer = new System.Timers.Timer(tick);
			m_timer.Elapsed += OnTick;
		}

		public FileAlarmType Type { get { return m_type; } }
		public bool Enabled { get { return m_timer.Enabled; } set { m_timer.Enabled = value; } }

		/// <summary>
		/// Deletes the trigger file, so the alarm does not go off again for it.
		/// </summary>
		public void ClearFile()
		{
			File.Delete(m_path);
		}

		private void OnTick(Object source, System.Timers.ElapsedEventArgs e)
		{
			if (!Monitor.TryEnter(m_timer))
			{
				return;
			}

			try
			{
				if (File.Exists(m_path))
				{
					AlarmEvent?.Invoke(this, new FileAlarmEventArgs());
				}
			}
			finally
			{
				Monitor.Exit(m_timer);
			}
		}
	}
}
