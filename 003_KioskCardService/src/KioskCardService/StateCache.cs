/*
 * Persists one flag, whether the service is shutting down for an update, to an XML file so it
 * survives a restart. The owner sets shutdownForUpdate and calls CheckToSave, which writes the
 * file only while the flag is true. On a later start, Read restores the flag from that file, and
 * Clear deletes the file and resets the flag. Every file operation goes through fullPath, and
 * errors inside the try blocks are logged through the shared Log instead of thrown; the deletes in
 * Clear and at the start of Write are outside any try.
 */
using System;

namespace KioskCardService
{
    /// <summary>
    /// Caches a few things.
    /// </summary>
    public class StateCache
    {
        Log m_log = null;
        string m_directory = "";
        string m_filename = "";
        bool m_shutdownForUpdate = false;

        public StateCache(string directory, string filename, Log log)
        {
            m_directory = directory;
            m_filename = filename;
            m_log = log;
        }

        public bool shutdownForUpdate { get { return m_shutdownForUpdate; } set { m_shutdownForUpdate = value; } }
        
        /// <summary>
        /// The two parts are joined with no separator, so directory must already end with a
        /// backslash for the file to land inside it.
        /// </summary>
        private string fullPath { get { return m_directory + m_filename; } }

        /// <summary>
        /// The old file is deleted before the new one is built, so if building or saving then
        /// throws, this returns false and no cache is left on disk.
        /// </summary>
        private bool Write()
        {
            //clear any possible old one
            System.IO.File.Delete(this.fullPath);

            //write a new one
            try
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                System.Xml.XmlNode root = xmlDoc.AppendChild(xmlDoc.CreateElement("ocr_info"));

                System.Xml.XmlElement elem = xmlDoc.CreateElement("ShutdownForUpdate");
                System.Xml.XmlText text = xmlDoc.CreateTextNode(m_shutdownForUpdate.ToString());
                elem.AppendChild(text);
                root.AppendChild(elem);

                xmlDoc.Save(this.fullPath);
            }
            catch (Exception e)
            {
                m_log.AppendString(VerboseLevel.alwaysLog, "Exception StateCache::Write(): " + e.Message);
                return false;
            }
            return true;
        }

        public bool Read()
        {
            m_log.AppendString(VerboseLevel.verboseLog, "Reading status cache at: " + this.fullPath);
            
            //if the file doesn't exist yet, just return
            if (System.IO.File.Exists(this.fullPath))
            {
                //read the cache
                try
                {
                    System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                    xmlDoc.Load(this.fullPath);
                    // Only a ShutdownForUpdate child is used and other nodes are skipped; the text
                    // must be what bool.ToString wrote ("True" or "False"), and anything
                    // bool.Parse rejects goes to the catch and returns false.
                    foreach (System.Xml.XmlNode xmlNode in xmlDoc.DocumentElement.SelectNodes("/ocr_info/child::node()"))
                    {
                        if (xmlNode.Name == "ShutdownForUpdate") { m_shutdownForUpdate = bool.Parse(xmlNode.InnerText); }
                    }
                }
                catch (Exception e)
                {
                    m_log.AppendString(VerboseLevel.alwaysLog, "Exception StateCache::Read(): " + e.Message);
                    return false;
                }
                return true;
            }
            else
            {
                m_log.AppendString(VerboseLevel.verboseLog, "   No status cache available to read!");
                return false;
            }
        }

        public void OutputToLog()
        {
            m_log.AppendString(VerboseLevel.verboseLog, "Outputting State Cache:");
            m_log.AppendString(VerboseLevel.verboseLog, "   Shutdown For Update: " + m_shutdownForUpdate.ToString());
        }

        public void Clear()
        {
            m_log.AppendString(VerboseLevel.verboseLog, "Cleared State Cache File: " + this.fullPath);
            System.IO.File.Delete(this.fullPath);
            m_shutdownForUpdate = false;
        }

        /// <summary>
        /// Returns true only when the flag was set and the file was written; false covers both
        /// nothing to save and a failed Write, which the return value alone does not distinguish.
        /// </summary>
        public bool CheckToSave()
        {
            bool save = false;
            if (m_shutdownForUpdate) { save = true; }

            if(save)
            {
                if (!Write())
                {
                    return false;
                }
                m_log.AppendString(VerboseLevel.verboseLog, "Status Cache Saved!");
                OutputToLog();
            }
            return save;
        }
    }
}
