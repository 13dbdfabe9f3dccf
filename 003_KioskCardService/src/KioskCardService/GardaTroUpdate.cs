using System;
using System.IO;
using System.IO.Compression;

namespace KioskCardService
{
	/// <summary>
	/// Installs an update of the GardaTro swipe app left beside the app's folder for the mode, as
	/// that folder's path plus ".zip": the folder's contents are replaced with the package's and the
	/// package is kept renamed .sav, as the kiosk app update does. The PC must then be rebooted.
	/// </summary>
	class GardaTroUpdate
	{
		private string m_directory;
		private Log m_log;
		private bool m_rebootRequired = false;

		public GardaTroUpdate(bool testMode, Log log)
		{
			m_directory = testMode ? GardaTroBrowser.GARDATRO_LOCAL_DIRECTORY_TEST : GardaTroBrowser.GARDATRO_LOCAL_DIRECTORY_LIVE;
			m_log = log;
		}

		public bool RebootRequired { get { return m_rebootRequired; } }

		public void CheckForUpdate()
		{
			string package = m_directory + ".zip";

			if (!File.Exists(package))
			{
				m_log.AppendString(VerboseLevel.verboseLog, "No GardaTro update package at " + package);
				return;
			}

			m_log.AppendString(VerboseLevel.alwaysLog, "Starting GardaTro update from " + package + "...");
			try
			{
				if (Directory.Exists(m_directory))
				{
					Directory.Delete(m_directory, true);
				}
				m_log.AppendString(VerboseLevel.verboseLog, "   Deleted " + m_directory);

				ZipFile.ExtractToDirectory(package, m_directory);
				m_log.AppendString(VerboseLevel.verboseLog, "   Extracted to " + m_directory);

				File.Delete(package + ".sav");
				File.Move(package, package + ".sav");
				m_log.AppendString(VerboseLevel.verboseLog, "   Package kept as " + package + ".sav");

				m_rebootRequired = true;
				m_log.AppendString(VerboseLevel.alwaysLog, "...GardaTro update finished, reboot required.");
			}
			catch (Exception e)
			{
				m_log.AppendString(VerboseLevel.alwaysLog, "Exception GardaTroUpdate::CheckForUpdate(): " + e.Message);
			}
		}
	}
}
