/*
 * Exercises the card service through the KioskTest base, which supplies the Settings helper, the
 * shared log, the temp folder and the file readers. The tests cover config loading and validation,
 * a file-triggered alarm, level filtering in the log and its dated copy, and a console start
 * followed by a stop. The nested Service subclass exists only to make the protected OnStop
 * callable, so a test can run startup and then shutdown in the same order a host would.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace KioskCardService.Tests
{
    public class ServiceTests : KioskTest
    {
        class Service : CardService
        {
            public void Stop() { OnStop(); }
        }

        [Fact]
        public void ServiceConfigIsReadAndValidated()
        {
            Config config = Settings();

            Assert.True(config.ValidateConfig());
            Assert.Equal("kiosk1", config.kioskId);
            Assert.Equal(VerboseLevel.verboseLog, config.verboseLevel);
            Assert.Equal("http://127.0.0.1:8370/portal/kiosk_update_status.php", config.postURIUpdateStatus);
            Assert.Equal(TimeSpan.FromHours(2), config.updateCheckTime);
            Assert.False(config.labelPrintEnabled);
        }

        [Fact]
        public void MissingRequiredTagNamesItself()
        {
            // Passing null for epCancelPath gives a config without that tag; validation must throw
            // ArgumentOutOfRangeException, and the message must name the tag.
            ArgumentOutOfRangeException e = Assert.Throws<ArgumentOutOfRangeException>(() => Settings("epCancelPath", null).ValidateConfig());

            Assert.Contains("epCancelPath", e.Message);
        }

        [Fact]
        public void TriggerFileRaisesTheAlarmAndClearFileRemovesIt()
        {
            Config config = Settings();
            FileAlarm alarm = new FileAlarm(FileAlarmType.receipt, config.receiptFile, 50);
            ManualResetEventSlim raised = new ManualResetEventSlim();
            // The handler deletes the trigger file before it signals, which is why the file is
            // gone at the end; the cast relies on the alarm passing itself as the sender.
            alarm.AlarmEvent += (source, e) => { ((FileAlarm)source).ClearFile(); raised.Set(); };
            alarm.Enabled = true;

            // While the trigger file does not exist, no event may fire within 300 ms.
            Assert.False(raised.Wait(300));
            File.WriteAllText(config.receiptFile, "");
            Assert.True(raised.Wait(5000));
            alarm.Enabled = false;

            Assert.False(File.Exists(config.receiptFile));
        }

        [Fact]
        public void LogWritesOnlyEntriesAtItsLevelAndSavesADatedCopy()
        {
            // At alwaysLog, a verboseLog entry is below the threshold and is dropped. Raising the
            // level to verboseLog admits the second entry but still drops the verboseLogWithPHI
            // one.
            log.verboseLevel = VerboseLevel.alwaysLog;
            log.AppendString(VerboseLevel.verboseLog, "verbose entry");
            log.verboseLevel = VerboseLevel.verboseLog;
            log.AppendString(VerboseLevel.verboseLog, "second entry");
            log.AppendString(VerboseLevel.verboseLogWithPHI, "PHI entry");

            log.SaveDatedCopy();

            // Single() fails if SaveDatedCopy wrote no dated copy matching the pattern, or more
            // than one.
            string copy = Read(Directory.GetFiles(folder, "*testLog.txt.*.txt").Single());
            Assert.Contains("second entry", copy);
            Assert.DoesNotContain("verbose entry", copy);
            Assert.DoesNotContain("PHI entry", copy);
        }

        [Fact]
        public void ConsoleStartRunsOnStartFirstAndAStopBeforeStartupEndedStillSavesTheLog()
        {
            Settings();
            Service service = new Service();

            // Under Mono, OnStart stops where the bin2 folder's ACL is set.
            Assert.Throws<NotImplementedException>(() => service.TestStartupAndStop(new string[0]));
            // Stop runs after startup has thrown, to show that shutdown still writes and saves the
            // service log even though OnStart never finished.
            service.Stop();

            // The startup log is written to a fixed absolute path rather than the test folder, so
            // it is read from there.
            Assert.Contains("Maintaining permissions on bin2 directory...", Read(@"c:\norrimex\ocr_service\startupLog.txt"));
            Assert.Contains("Service stopped!", Read(Directory.GetFiles(folder, "*serviceLog.txt.*.txt").Single()));
        }
    }
}
