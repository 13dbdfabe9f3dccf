/*
 * Loads the remote version file once, at construction, and exposes the service and kiosk app
 * version numbers it contains. Read fetches the XML from the given source and takes the value
 * attribute of each Service and KioskApp element. Failures are logged, and any number not parsed
 * stays 0.
 */
using System;

namespace KioskCardService
{
    public class VersionInfo
    {
        int m_serviceVersion = 0;
        int m_kioskAppVersion = 0;
        Log m_log;

        public VersionInfo(string source, Log log)
        {
            m_log = log;
            // The bool result is discarded, so callers can only see a failure as versions left at
            // 0.
            Read(source);
        }

        public int serviceVersion { get { return m_serviceVersion; } }
        public int kioskAppVersion { get { return m_kioskAppVersion; } }

        private bool Read(string source)
        {
            try
            {
                // This setting applies to every later connection in the process, not only this
                // load, and it is set before Load opens an https source.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                xmlDoc.Load(source);
                if (xmlDoc != null)
                {
                    var nodes = xmlDoc.DocumentElement.SelectNodes("/KioskVersion/child::node()");
                    if (nodes != null)
                    {
                        foreach (System.Xml.XmlNode xmlNode in nodes)
                        {
                            // A later element with the same name overwrites an earlier one. A
                            // missing value attribute or non-integer text throws into the catch,
                            // but numbers parsed before that are kept.
                            if (xmlNode.Name == "Service") { m_serviceVersion = Int32.Parse(xmlNode.Attributes["value"].Value); }
                            else if (xmlNode.Name == "KioskApp") { m_kioskAppVersion = Int32.Parse(xmlNode.Attributes["value"].Value); }
                        }
                    }
                    else { return false; }
                }
                else { return false; }
            }
            catch(Exception e)
            {
                m_log.AppendString(VerboseLevel.alwaysLog, "Exception VersionInfo::Read(): " + e.Message);
                return false;
            }
            return true;
        }
    }
}
