/*
 * Keeps a list of update attempts (time, item type, download and install outcome) and saves it to,
 * and loads it from, an XML file. The list is re-sorted newest first whenever it is added to or
 * read, so GetLatestUpdate returns the most recent attempt. Write saves only the ten newest
 * entries, while the in-memory list keeps everything added since the last Read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KioskCardService
{
    #region UpdateHistoryItem
    public class UpdateHistoryItem
    {
        /// <summary>
        /// Defaults to the time the object is created; ProcessUpdate and Read overwrite it.
        /// </summary>
        System.DateTime m_dateTime = System.DateTime.Now;
        bool m_downloadSuccess = false;
        bool m_installSuccess = false;
        UpdateItemType m_itemType;

        public bool downloadSuccess { get { return m_downloadSuccess; } set { m_downloadSuccess = value; } }
        public bool installSuccess { get { return m_installSuccess; } set { m_installSuccess = value; } }
        public System.DateTime updateDate { get { return m_dateTime; } set { m_dateTime = value; } }
        public UpdateItemType itemType { get { return m_itemType; } set { m_itemType = value; } }
    }
    #endregion

    #region UpdateHistory
    public class UpdateHistory
    {
        private string m_directory;
        private string m_filename;
        private List<UpdateHistoryItem> m_items = new List<UpdateHistoryItem>();

        /// <summary>
        /// Creates the directory up front, which does nothing if it already exists, so Write can
        /// save there. Directory and filename are joined with no separator, so directory must end
        /// with one.
        /// </summary>
        public UpdateHistory(string directory, string filename)
        { 
            m_directory = directory; 
            m_filename = filename;
            System.IO.Directory.CreateDirectory(directory);
        }


        public UpdateHistoryItem GetLatestUpdate()
        {
            try
            {
                // OrderByDescending is stable, so entries with equal dates keep the order in which
                // they were added.
                m_items = m_items.OrderByDescending(o => o.updateDate).ToList();
                return m_items.First();
            }
            catch (InvalidOperationException)
            {
                // An empty list makes First throw InvalidOperationException, so the caller gets a
                // placeholder of type Invalid instead of null.
                return new UpdateHistoryItem { itemType = UpdateItemType.Invalid };
            }
        }

        public void AddUpdate(System.DateTime dateTime, UpdateItemType itemType, bool downloadSuccess, bool installSuccess)
        {
            UpdateHistoryItem item = new UpdateHistoryItem();
            item.itemType = itemType;
            item.downloadSuccess = downloadSuccess;
            item.installSuccess = installSuccess;
            item.updateDate = dateTime;
            AddUpdate(item);
        }

        public void AddUpdate(UpdateHistoryItem item)
        {
            m_items.Add(item);
            // Sorting on every add keeps the newest entry at index 0 even when an older date
            // arrives; for example, an entry dated yesterday added after one dated today lands
            // second.
            m_items = m_items.OrderByDescending(o => o.updateDate).ToList();
        }

        public bool Read(Log log)
        {
            try
            {
                List<UpdateHistoryItem> items = new List<UpdateHistoryItem>();
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                // A missing file, malformed XML, a missing attribute (whose null Value access
                // throws), an unknown enum name or a bad date all end in the catch and return
                // false.
                xmlDoc.Load(m_directory + m_filename);
                if (xmlDoc != null)
                { 
                    var nodes = xmlDoc.DocumentElement.SelectNodes("/UpdateHistory/child::node()");
                    if(nodes != null)
                    { 
                        foreach (System.Xml.XmlNode xmlNode in nodes)
                        {
                            if (xmlNode.Name == "Update")
                            {
                                UpdateHistoryItem newItem = new UpdateHistoryItem();
                                newItem.itemType = (UpdateItemType)Enum.Parse(typeof(UpdateItemType), xmlNode.Attributes["item"].Value);
                                newItem.downloadSuccess = Boolean.Parse(xmlNode.Attributes["download"].Value);
                                newItem.installSuccess = Boolean.Parse(xmlNode.Attributes["install"].Value);
                                // Write stores dates with ToString() and this reads them back with
                                // DateTime.Parse, both in the current culture; seconds survive the
                                // round trip but fractions of a second do not.
                                newItem.updateDate = DateTime.Parse(xmlNode.Attributes["date"].Value);
                                items.Add(newItem);
                            }
                        }
                    }
                    else { return false; }
                }
                else { return false; }

                // The held list is replaced only after every node has parsed, so a failed Read
                // leaves the previous items in place.
                m_items.Clear();
                m_items = items.OrderByDescending(o => o.updateDate).ToList();
            }
            catch(Exception e)
            {
                log.AppendString(VerboseLevel.alwaysLog, "Exception UpdateHistory::Read(): " + e.Message);
                return false;
            }
            return true;
        }

        public bool Write(Log log)
        {
            try
            {
                List<UpdateHistoryItem> outItems = m_items.OrderByDescending(o => o.updateDate).ToList();

                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                System.Xml.XmlNode root = xmlDoc.AppendChild(xmlDoc.CreateElement("UpdateHistory"));
                int count = 0; //only save the last 10 items
                foreach (UpdateHistoryItem item in outItems)
                {
                    // Items past the tenth are counted but not written. With 13 entries, the 3
                    // oldest are left out of the file but stay in m_items until the next Read.
                    if (count < 10)
                    {
                        System.Xml.XmlElement updateNode = xmlDoc.CreateElement("Update");
                        updateNode.SetAttribute("date", item.updateDate.ToString());
                        updateNode.SetAttribute("item", item.itemType.ToString());
                        updateNode.SetAttribute("download", item.downloadSuccess.ToString());
                        updateNode.SetAttribute("install", item.installSuccess.ToString());
                        root.AppendChild(updateNode);
                    }
                    ++count;
                }
                xmlDoc.Save(m_directory + m_filename);
            }
            catch (Exception e)
            {
                log.AppendString(VerboseLevel.alwaysLog, "Exception UpdateHistory::Write(): " + e.Message);
                return false;
            }
            return true;
        }
    }
    #endregion
}
