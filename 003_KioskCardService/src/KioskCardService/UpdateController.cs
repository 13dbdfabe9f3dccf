/*
 * Compares a remote version file with this service's built-in version, then downloads, installs
 * and records whatever is newer. DoUpdate reads a VersionInfo from the configured URI and queues
 * an UpdateItem subclass for each out-of-date part. If anything is queued, it posts maintenance
 * mode on, runs each item through ProcessUpdate (download, then install), writes the
 * UpdateHistory, and posts maintenance off unless a service update succeeded. Before downloading,
 * each item keeps its previous package as a .sav copy. A service install is deferred to a
 * ten-second timer that prepares the bin2 directory and launches the downloaded installer as an
 * admin user.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace KioskCardService
{
    public class UpdateController
    {
        /// <summary>
        /// Replaced on every DoUpdate call; holds the numbers read from the remote file, which are
        /// 0 when reading failed.
        /// </summary>
        private VersionInfo m_remote;
        private UpdateHistory m_history;
        private KioskMaintenanceMode m_maintMode;
        private Log m_log;
        private Config m_config;

        /// <summary>
        /// Only stores its collaborators; no network or file work happens until DoUpdate.
        /// </summary>
        public UpdateController(UpdateHistory history, KioskMaintenanceMode maintMode, Config config, Log log)
        {
            m_history = history;
            m_log = log;
            m_config = config;
            m_maintMode = maintMode;
        }

        /// <summary>
        /// Make sure the bin2 directory exists with the proper permissions
        /// </summary>
        public static void MaintainBin2Directory()
        {
            // An existing directory has its permissions reset and a missing one is created with
            // them, so either way it is owned by the current user with full control for
            // Administrators and SYSTEM.
            if (System.IO.Directory.Exists("c:\\ghb\\bin2\\"))
            {
                UpdateDirectory("c:\\ghb\\bin2\\");
                return;
            }
            CreateDirectory("c:\\ghb\\bin2\\");
        }

        /// <summary>
        /// Owner and rules are passed to CreateDirectory so they are applied as the directory is
        /// created; CreateDirectory also creates any missing parent folders.
        /// </summary>
        public static void CreateDirectory(string directory)
        {
            System.Security.AccessControl.DirectorySecurity security = new System.Security.AccessControl.DirectorySecurity();
            security.SetOwner(System.Security.Principal.WindowsIdentity.GetCurrent().User);
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null), System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule("SYSTEM", System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            System.IO.Directory.CreateDirectory(directory, security);
        }

        public static void UpdateDirectory(string directory)
        {
            System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(directory);
            System.Security.AccessControl.DirectorySecurity security = dirInfo.GetAccessControl();

            //strip the explicit rules
            foreach (System.Security.AccessControl.FileSystemAccessRule rule in security.GetAccessRules(true, false, typeof(System.Security.Principal.NTAccount)))
            {
                security.RemoveAccessRule(rule);
            }

            security.SetOwner(System.Security.Principal.WindowsIdentity.GetCurrent().User);
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null), System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule("SYSTEM", System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
            // true stops inheritance from the parent, and false discards the inherited rules
            // instead of copying them, so only the rules added just above remain.
            security.SetAccessRuleProtection(true, false);
            // Nothing changes on disk until this call, since the steps above only edit the
            // in-memory descriptor; nothing here catches an exception if the process may not
            // change the ACL.
            dirInfo.SetAccessControl(security);
        }

        /// <summary>
        /// Check the remote version info and update whatever is out of date
        /// </summary>
        /// <returns></returns>
        public List<UpdateItemType> DoUpdate()
        {
            const int currentServiceVersion = KioskConstants.SERVICE_VERSION;

            // Fetched and parsed synchronously. If reading fails, serviceVersion stays 0, so the
            // test below is false and nothing is queued. For example, local 7 vs remote 0 skips,
            // and local 7 vs remote 9 queues a service item from 7 to 9.
            m_remote = new VersionInfo(m_config.infoURIVersionFile, m_log);
            List<UpdateItem> updateItems = new List<UpdateItem>();
            List<UpdateItemType> updated = new List<UpdateItemType>();

            if (currentServiceVersion < m_remote.serviceVersion)
            {
                m_log.AppendString(VerboseLevel.alwaysLog, "Updating Kiosk Service " + currentServiceVersion.ToString() + " to " + m_remote.serviceVersion.ToString());
                UpdateItem serviceItem = new ServiceUpdateItem(m_config, m_log);
                serviceItem.SetVersions(currentServiceVersion, m_remote.serviceVersion);
                updateItems.Add(serviceItem);
            }

            //let the server know we are going into maintenance
            if (updateItems.Any())
            {
                // Maintenance is announced only when at least one item is queued, so a run with
                // nothing newer posts nothing.
                m_maintMode.installOn = true;
                m_maintMode.StartPost(m_config, m_log);
            }

            foreach (UpdateItem item in updateItems)
            {
                // Items run in list order, and a failed item does not stop later ones; only items
                // whose download and install both succeed are returned.
                if (ProcessUpdate(item))
                {
                    m_log.AppendString(VerboseLevel.verboseLog, "   " + item.itemType.ToString() + " update processing finished!");
                    updated.Add(item.itemType);
                }
            }

            // Runs on every call, even when nothing was queued; ProcessUpdate has already added
            // one entry per item, and a failed write only reaches the log.
            m_history.Write(m_log);

            //the service installer restarts us, otherwise leave maintenance now
            if (updateItems.Any() && !updated.Contains(UpdateItemType.Service))
            {
                // For example, a service item that failed to download leaves updated empty, so
                // maintenance is posted off here; if it succeeded, maintenance stays on, because
                // its installer has only been scheduled.
                m_maintMode.installOn = false;
                m_maintMode.StartPost(m_config, m_log);
            }
            return updated;
        }

        /// <summary>
        /// Adds exactly one history entry per call, timestamped at the start, and the two success
        /// flags show which stage stopped it; install is not attempted when the download fails. The
        /// status post is sent only on full success.
        /// </summary>
        private bool ProcessUpdate(UpdateItem item)
        {
            UpdateHistoryItem historyItem = new UpdateHistoryItem();
            historyItem.updateDate = System.DateTime.Now;
            historyItem.itemType = item.itemType;

            if (item.ObtainUpdatePackage())
            {
                historyItem.downloadSuccess = true;
                if (item.InstallUpdatePackage())
                {
                    item.success = true;
                    historyItem.installSuccess = true;
                    // success was set true just above, so the status posted from here always
                    // reports a successful update.
                    KioskUpdateStatus status = new KioskUpdateStatus(item.name, item.versionFrom, item.versionTo, item.success);
                    status.StartPost(m_config, m_log);
                    m_history.AddUpdate(historyItem);
                    return true;
                }
                historyItem.installSuccess = false;
            }
            else
            {
                historyItem.downloadSuccess = false;
                historyItem.installSuccess = false;
            }
            m_history.AddUpdate(historyItem);
            return false;
        }

        private int GetKioskAppVersion()
        {
            int version = 0;
            try
            {
                string line;
                System.IO.StreamReader reader = new System.IO.StreamReader(m_config.pathAppVersionFile);
                while ((line = reader.ReadLine()) != null)
                {
                    version = int.Parse(line);
                }
                reader.Close();
            }
            catch (Exception e)
            {
                m_log.AppendString(VerboseLevel.alwaysLog, "Exception UpdateController::GetKioskAppVersion(): " + e.Message);
                return -1;
            }
            return version;
        }

        /// <summary>
        /// Base for one updatable part. Subclasses supply the item type and package paths. The
        /// caller sets the versions with SetVersions, and they are only carried into the status
        /// post.
        /// </summary>
        private abstract class UpdateItem
        {
            protected string m_name = "";
            protected bool m_success = false;
            protected int m_versionFrom = 0;
            protected int m_versionTo = 0;

            public abstract UpdateItemType itemType { get; }

            public bool success { get { return m_success; } set { m_success = value; } }
            public string name { get { return m_name; } }
            public int versionFrom { get { return m_versionFrom; } }
            public int versionTo { get { return m_versionTo; } }

            public void SetVersions(int from, int to)
            {
                m_versionFrom = from;
                m_versionTo = to;
            }

            public abstract bool ObtainUpdatePackage();
            public abstract bool InstallUpdatePackage();

            /// <summary>
            /// Blocks until the file is saved at path; any exception is logged and turned into
            /// false, so a network error becomes a failed download instead of propagating.
            /// </summary>
            protected bool DownloadUpdatePackage(string uri, string path, Log log)
            {
                try
                {
                    using (var client = new System.Net.WebClient())
                    {
                        log.AppendString(VerboseLevel.verboseLog, "Download <" + uri + "> starting...");
                        client.DownloadFile(uri, path);
                        log.AppendString(VerboseLevel.verboseLog, "...finished");
                    }
                }
                catch(Exception e)
                {
                    log.AppendString(VerboseLevel.alwaysLog, "Exception UpdateItem::DownloadUpdatePackage(): " + e.Message);
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Kiosk app
        /// </summary>
        private class KioskAppUpdateItem : UpdateItem
        {
            Config m_config;
            Log m_log;
            private const string m_updatePackageLocalPath = "C:\\norrimex\\bin\\ocr\\NorrimexKioskApp.zip";
            private const string m_updatePackageLocalPathSav = "C:\\norrimex\\bin\\ocr\\NorrimexKioskApp.zip.sav";
            private const string m_updatePackageUnzipPath = "C:\\norrimex\\bin\\ocr\\NorrimexKioskApp";
            private const string m_updatePowershellPath = "C:\\norrimex\\bin\\ocr\\NorrimexKioskApp\\Add-AppDevPackage.ps1";

            public KioskAppUpdateItem(Config config, Log log)
            { 
                m_name = "KioskApp";
                m_config = config;
                m_log = log;
            }

            public override UpdateItemType itemType { get { return UpdateItemType.App; } }

            public override bool ObtainUpdatePackage()
            {
                //if exists talking second or more update.  We want a copy, lets do it so we can make sure we can install 
                //or at the very least have a pretty good guarantee that we will have one local and good on next reboot.
                //Catastrophe recovery.
                if (System.IO.File.Exists(m_updatePackageLocalPath))
                {
                    // The current package becomes the .sav copy and replaces any older one, so at
                    // most one previous package is kept; the old .sav is deleted first because
                    // File.Move throws when the destination exists.
                    if (System.IO.File.Exists(m_updatePackageLocalPathSav))
                    {
                        System.IO.File.Delete(m_updatePackageLocalPathSav);
                    }
                    System.IO.File.Move(m_updatePackageLocalPath, m_updatePackageLocalPathSav);
                }
                
                //download flat file
                return DownloadUpdatePackage(m_config.infoURIKioskAppPackage, m_updatePackageLocalPath, m_log);
            }

            public override bool InstallUpdatePackage()
            {
                m_log.AppendString(VerboseLevel.verboseLog, "Starting kiosk app update process...");
                try
                {
                    System.IO.Directory.Delete(m_updatePackageUnzipPath, true);
                    // The old unzip folder is removed recursively first, because
                    // ExtractToDirectory throws if a file it would write already exists.
                    System.IO.Compression.ZipFile.ExtractToDirectory(m_updatePackageLocalPath, m_updatePackageUnzipPath);
                    string args = "\"C:\\norrimex\\bin\\ocr\\KioskInstallHelper.exe\" " + "KioskApp \"C:\\norrimex\\bin\\ocr\\NorrimexKioskApp\\Add-AppDevPackage.ps1\"";
                    m_log.AppendString(VerboseLevel.alwaysLog, "Calling install helper: " + args);
                }
                catch (Exception e)
                {
                    m_log.AppendString(VerboseLevel.alwaysLog, "Exception KioskAppUpdateItem::InstallUpdatePackage(): " + e.Message);
                }
                m_log.AppendString(VerboseLevel.verboseLog, "...kiosk app update process finished.");
                return true;
            }
        }

        /// <summary>
        /// Kiosk service
        /// </summary>
        private class ServiceUpdateItem : UpdateItem
        {
            Config m_config;
            Log m_log;
            private const string m_updatePackageLocalPath = "C:\\norrimex\\bin\\ocr\\SetupKioskCard.exe";
            private const string m_updatePackageLocalPathSav = "C:\\norrimex\\bin\\ocr\\SetupKioskCard.exe.sav";

            public ServiceUpdateItem(Config config, Log log)
            { 
                m_name = "KioskService";
                m_config = config;
                m_log = log;
            }

            /// <summary>
            /// DoUpdate checks for this value to decide whether to leave maintenance mode on after
            /// the run.
            /// </summary>
            public override UpdateItemType itemType { get { return UpdateItemType.Service; } }

            public override bool ObtainUpdatePackage()
            {
                //if exists talking second or more update.  We want a copy, lets do it so we can make sure we can install 
                //or at the very least have a pretty good guarantee that we will have one local and good on next reboot.
                //Catastrophe recovery.
                if (System.IO.File.Exists(m_updatePackageLocalPath))
                {
                    // Same rotation as the app item. These file calls are outside any try, so an
                    // IO error here propagates out of ProcessUpdate and DoUpdate.
                    if (System.IO.File.Exists(m_updatePackageLocalPathSav))
                    {
                        System.IO.File.Delete(m_updatePackageLocalPathSav);
                    }
                    System.IO.File.Move(m_updatePackageLocalPath, m_updatePackageLocalPathSav);
                }

                //download flat file
                if (m_config.testUpdatePath == true)
                {
                    // With testUpdatePath set, a blank test URI falls back to the normal package
                    // URI and a non-blank one is used instead; with it off, the normal URI is
                    // always used.
                    if (m_config.infoURITestServicePackage.Length == 0)
                    {
                        m_log.AppendString(VerboseLevel.alwaysLog, "Kiosk on test update path, but test serice package update URI blank, using default!");
                        return DownloadUpdatePackage(m_config.infoURIServicePackage, m_updatePackageLocalPath, m_log);
                    }
                    else
                    {
                        m_log.AppendString(VerboseLevel.alwaysLog, "Kiosk on test update path, downloading test update package!");
                        return DownloadUpdatePackage(m_config.infoURITestServicePackage, m_updatePackageLocalPath, m_log);
                    }
                }
                else
                {
                    return DownloadUpdatePackage(m_config.infoURIServicePackage, m_updatePackageLocalPath, m_log);
                }
            }

            /// <summary>
            /// Returns true as soon as the timer is armed. The installer starts about 10000 ms
            /// later on a timer thread, after DoUpdate has already returned and written the
            /// history.
            /// </summary>
            public override bool InstallUpdatePackage()
            {
                m_log.AppendString(VerboseLevel.verboseLog, "Setting service update start timer (10 seconds)...");
                System.Timers.Timer serviceUpdateStart = new System.Timers.Timer(10000);
                serviceUpdateStart.Elapsed += OnUpdateTick;
                serviceUpdateStart.Enabled = true;
                return true;
            }

            /// <summary>
            /// Handle it when it comes in...hope we have this figured out correct
            /// </summary>
            /// <param name="source"></param>
            /// <param name="e"></param>
            private void OnUpdateTick(Object source, System.Timers.ElapsedEventArgs e)
            {
                (source as System.Timers.Timer).Enabled = false;

                // The handler first disables the timer, because System.Timers.Timer repeats by
                // default; this way the installer is launched once, after bin2 has been prepared.
                m_log.AppendString(VerboseLevel.verboseLog, "Starting service installer...");
                UpdateController.MaintainBin2Directory();
                ProcessCreation.NativeWin32.PROCESS_INFORMATION processInfo;
                ProcessCreation.CreateProcess.CreateProcessAsAdminUser(m_updatePackageLocalPath, out processInfo);
            }
        }
    }
}
