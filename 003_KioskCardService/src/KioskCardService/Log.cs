/*
 * Writes timestamped lines to one log file, which is opened when the Log is built and overwritten
 * if it already exists. Each entry is filtered against a verbosity threshold, and SaveDatedCopy
 * keeps a timestamped duplicate of the file.
 */
using System;
using System.IO;

namespace KioskCardService
{
    public class Log
    {
        private StreamWriter       m_logWriter;
        private VerboseLevel       m_verboseLevel;
        private string             m_logDir;
        private string             m_logFileName;

        public Log(string logDir, string logFileName)
        {
            m_logDir = logDir;
            m_logFileName = logFileName;
            Directory.CreateDirectory(logDir);
            // The path is plain concatenation, so logDir must end with a directory separator for
            // the file to land inside that directory.
            m_logWriter = new StreamWriter(logDir + logFileName);
            m_verboseLevel = VerboseLevel.alwaysLog;
        }

        public VerboseLevel verboseLevel
        {
            get { return m_verboseLevel; }
            set { m_verboseLevel = value; }
        }

        public void AppendString(VerboseLevel messageLevel, string logEntry)
        {
            // An entry is written when its level is at or below the threshold, so lower enum
            // values are the more important ones.
            if (messageLevel <= m_verboseLevel)
            {
                m_logWriter.WriteLine(GetTimestamp() + " " + logEntry);
                // Flushing after every line keeps the file current if the process stops abruptly.
                m_logWriter.Flush();
            }
        }

        /// <summary>
        /// Dates the log file name and saves a copy of it for later examination.
        /// Presumes that "save in progress" log file has been closed!
        /// </summary>
        public void SaveDatedCopy()
        {
            if (File.Exists(m_logDir + m_logFileName))
            {
                // The copy name has one-second resolution and File.Copy does not overwrite, so two
                // saves within the same second throw an IOException.
                File.Copy(m_logDir + m_logFileName, m_logDir + m_logFileName + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt");
            }
        }

        private static string GetTimestamp()
        {
            return DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
        }
    }
}
