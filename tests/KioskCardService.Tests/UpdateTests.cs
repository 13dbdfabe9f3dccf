/*
 * Tests the update path: the maintenance-mode post, the version check, the package download, the
 * update history, the state cache kept across an update shutdown, and the swipe-app package
 * install. The fake portal from the KioskTest base answers named pages with set content, records
 * each page requested in order and keeps each post body. That lets the tests check both what was
 * sent and in what sequence. DoUpdate first fetches KioskVersion.xml. When that lists a newer
 * service version, it turns maintenance on, downloads the package and reports to the status page;
 * otherwise nothing past the version file is requested.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace KioskCardService.Tests
{
    public class UpdateTests : KioskTest
    {
        /// <summary>
        /// Page name of the maintenance on/off endpoint, used as the key for reading back its
        /// posted body.
        /// </summary>
        const string Maintenance = "kiosk_maintenance_onoff.php";

        [Fact]
        public void MaintenanceModeIsPostedForInstallAndForPaperOut()
        {
            Config config = Settings();
            KioskMaintenanceMode maintenance = new KioskMaintenanceMode();

            maintenance.installOn = true;
            maintenance.StartPost(config, log);
            // With only installOn set, the post sends kiosk_maintenance_on=1 and no paper-out
            // field.
            Assert.Equal("kiosk_scanner_id=kiosk1&kiosk_maintenance_on=1&kiosk_maintenance_pw=MAINTENANCE_PASSWORD_PLACEHOLDER", Portal.Body(Maintenance));

            maintenance.installOn = false;
            maintenance.printerPaperOn = true;
            maintenance.StartPost(config, log);
            // Maintenance stays on while either flag is set; paper-out adds paper_out_mode=1 at
            // the end.
            Assert.Equal("kiosk_scanner_id=kiosk1&kiosk_maintenance_on=1&kiosk_maintenance_pw=MAINTENANCE_PASSWORD_PLACEHOLDER&paper_out_mode=1", Portal.Body(Maintenance));

            maintenance.printerPaperOn = false;
            maintenance.StartPost(config, log);
            // With both flags clear, the same post turns maintenance off with 0.
            Assert.Equal("kiosk_scanner_id=kiosk1&kiosk_maintenance_on=0&kiosk_maintenance_pw=MAINTENANCE_PASSWORD_PLACEHOLDER", Portal.Body(Maintenance));
        }

        [Fact]
        public void FailedMaintenancePostSetsTheRetry()
        {
            // The maintenance post goes to a loopback port on which the post fails, so the failure
            // branch runs.
            Config config = Settings("postMaint", "http://127.0.0.1:1/portal/kiosk_maintenance_onoff.php");
            KioskMaintenanceMode maintenance = new KioskMaintenanceMode();
            maintenance.installOn = true;

            maintenance.StartPost(config, log);

            // A failed post is expected to log a retry scheduled 30000 ms later.
            Assert.Contains("Retry timer set for 30000 milliseconds!", LogText());
        }

        [Fact]
        public void UpdateDownloadsTheServicePackageRecordsAndReportsIt()
        {
            Config config = Settings();
            // Service 239021 is one above the 239020 reported as from_version below, so the
            // service is updated; the KioskApp entry is present, yet only the service is expected
            // back.
            Portal.Answer("KioskVersion.xml", "<KioskVersion><Service value=\"239021\" /><KioskApp value=\"3\" /></KioskVersion>");
            Portal.Answer("SetupKioskCard.exe", new byte[] { 0x4D, 0x5A, 0x90 });
            KioskMaintenanceMode maintenance = new KioskMaintenanceMode();

            List<UpdateItemType> updated = new UpdateController(new UpdateHistory(@"c:\norrimex\ocr_service\", "updateHistory.xml"), maintenance, config, log).DoUpdate();

            Assert.Equal(UpdateItemType.Service, Assert.Single(updated));
            Assert.Equal(new byte[] { 0x4D, 0x5A, 0x90 }, File.ReadAllBytes(@"C:\norrimex\bin\ocr\SetupKioskCard.exe"));
            Assert.True(maintenance.maintOn);
            // Order is fixed: version file, maintenance on, package download, then the status
            // report.
            Assert.Equal(new[] { "KioskVersion.xml", Maintenance, "SetupKioskCard.exe", "kiosk_update_status.php" }, Portal.Pages());
            Assert.Equal("kiosk_scanner_id=kiosk1&item_name=KioskService&from_version=239020&to_version=239021&success=True", Portal.Body("kiosk_update_status.php"));
            // A fresh UpdateHistory reads the file back, which shows that DoUpdate persisted the
            // entry to disk and did not just hold it in memory.
            UpdateHistory history = new UpdateHistory(@"c:\norrimex\ocr_service\", "updateHistory.xml");
            Assert.True(history.Read(log));
            UpdateHistoryItem latest = history.GetLatestUpdate();
            Assert.Equal(UpdateItemType.Service, latest.itemType);
            Assert.True(latest.downloadSuccess && latest.installSuccess);
        }

        [Fact]
        public void FailedDownloadEndsMaintenanceMode()
        {
            // The package URL points at a loopback port on which the download fails, after
            // maintenance has already been turned on.
            Config config = Settings("infoURIServicePackage", "http://127.0.0.1:1/portal/SetupKioskCard.exe");
            Portal.Answer("KioskVersion.xml", "<KioskVersion><Service value=\"239021\" /></KioskVersion>");
            KioskMaintenanceMode maintenance = new KioskMaintenanceMode();

            Assert.Empty(new UpdateController(new UpdateHistory(@"c:\norrimex\ocr_service\", "updateHistory.xml"), maintenance, config, log).DoUpdate());

            // After the failure, maintenance must be switched off again, so the last maintenance
            // post carries on=0.
            Assert.False(maintenance.maintOn);
            Assert.Equal("kiosk_scanner_id=kiosk1&kiosk_maintenance_on=0&kiosk_maintenance_pw=MAINTENANCE_PASSWORD_PLACEHOLDER", Portal.Body(Maintenance));
        }

        [Fact]
        public void NoNewerVersionUpdatesNothing()
        {
            Config config = Settings();
            // A version equal to the installed one is not newer, so no update runs.
            Portal.Answer("KioskVersion.xml", "<KioskVersion><Service value=\"239020\" /></KioskVersion>");
            UpdateHistory history = new UpdateHistory(@"c:\norrimex\ocr_service\", "updateHistory.xml");

            Assert.Empty(new UpdateController(history, new KioskMaintenanceMode(), config, log).DoUpdate());

            Assert.Equal(new[] { "KioskVersion.xml" }, Portal.Pages());
            // With nothing recorded, GetLatestUpdate returns an item of type Invalid rather than
            // null.
            Assert.Equal(UpdateItemType.Invalid, history.GetLatestUpdate().itemType);
        }

        [Fact]
        public void StateCacheKeepsShutdownForUpdateUntilCleared()
        {
            StateCache cache = new StateCache(@"c:\norrimex\ocr_service\", "stateCache.xml", log);
            // A new cache with nothing set has nothing to save. Setting shutdownForUpdate makes
            // CheckToSave write the cache and return true, which the next instance then reads.
            Assert.False(cache.CheckToSave());
            cache.shutdownForUpdate = true;
            Assert.True(cache.CheckToSave());

            StateCache next = new StateCache(@"c:\norrimex\ocr_service\", "stateCache.xml", log);
            Assert.True(next.Read());
            Assert.True(next.shutdownForUpdate);
            // Clear resets the flag, so CheckToSave returns false, and afterwards a new cache
            // finds nothing to read.
            next.Clear();
            Assert.False(next.CheckToSave());

            Assert.False(new StateCache(@"c:\norrimex\ocr_service\", "stateCache.xml", log).Read());
        }

        [Fact]
        public void GardaTroUpdateInstallsAPackageLeftBesideTheSwipeAppAndRebootIsRequested()
        {
            string swipe = GardaTroBrowser.GARDATRO_LOCAL_DIRECTORY_TEST;
            // This check runs before the directory or the package exists, so it finds nothing to
            // install and asks for no reboot.
            GardaTroUpdate none = new GardaTroUpdate(true, log);
            none.CheckForUpdate();
            Directory.CreateDirectory(swipe);
            File.WriteAllText(Path.Combine(swipe, "Old.dll"), "");
            // The package sits beside the directory, named as the directory plus .zip, and holds
            // one entry.
            using (ZipArchive package = ZipFile.Open(swipe + ".zip", ZipArchiveMode.Create))
            {
                package.CreateEntry("GardaTroSwipe.exe");
            }

            GardaTroUpdate update = new GardaTroUpdate(true, log);
            update.CheckForUpdate();

            Assert.False(none.RebootRequired);
            Assert.True(update.RebootRequired);
            Assert.True(MachineReboot.SystemRestart.RebootKioskPc(log));
            // Installing replaces the directory's contents with the package's, so Old.dll is gone;
            // the zip is renamed with a .sav suffix.
            Assert.Equal(new[] { "GardaTroSwipe.exe" }, Directory.GetFiles(swipe).Select(Path.GetFileName));
            Assert.True(File.Exists(swipe + ".zip.sav"));
            Assert.False(File.Exists(swipe + ".zip"));
        }
    }
}
