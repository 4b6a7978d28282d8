/*
 * Tests the scheduled jobs and the service start: CleanUp deletes files by age in each folder,
 * DoIPrintNow allows one run a day once StartPrintingTime has passed, AutoPrint starts no print
 * job when the setting, a printer or an enabled tray is missing, and the service's start builds
 * the database and folders in a fresh ApplicationData.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using SQLite;
using Xunit;

namespace Titanium_Blizzard.Tests
{
    public class JobTests : AppDataTest
    {
        /// <summary>
        /// Calls OnStart and then OnStop from inside a subclass, so a test can drive the service's
        /// start directly.
        /// </summary>
        private class StartableService : ServiceClass
        {
            public void Start()
            {
                OnStart(new string[0]);
                OnStop();
            }
        }

        /// <summary>
        /// Writes the file with its own name as its content and backdates its last write time by
        /// daysOld days, the age that CleanUp is tested on.
        /// </summary>
        private string OldFile(string folder, string name, int daysOld)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, name);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-daysOld));
            return path;
        }

        [Fact]
        public async Task CleanUpJobDeletesOldLogPdfAndTempFilesAndKeepsNewOnes()
        {
            // The old and new logs are planted in the folder of GetLogFileName's path, which is
            // asserted to lie under this test's ApplicationData.
            string logFolder = Path.GetDirectoryName(config.GetLogFileName("f"));
            Assert.Equal(Path.Combine(appData, "Titanium Blizzard"), logFolder);
            // The ages bracket the limits: logs and PDFs aged 5 days go and those aged 3 stay;
            // temp files aged 2 days go and new ones stay.
            string oldLog = OldFile(logFolder, "old.log", 5);
            string newLog = OldFile(logFolder, "new.log", 3);
            string oldPdf = OldFile(config.GetFilesDirectoryPath(), "old.pdf", 5);
            string newPdf = OldFile(config.GetFilesDirectoryPath(), "new.pdf", 3);
            string oldTemp = OldFile(config.GetTempDirectoryPath(), Guid.NewGuid().ToString(), 2);
            string newTemp = OldFile(config.GetTempDirectoryPath(), Guid.NewGuid().ToString(), 0);

            await new CleanUp().Execute(null);

            Assert.False(File.Exists(oldLog));
            Assert.False(File.Exists(oldPdf));
            Assert.False(File.Exists(oldTemp));
            Assert.True(File.Exists(newLog));
            Assert.True(File.Exists(newPdf));
            Assert.True(File.Exists(newTemp));
        }

        [Fact]
        public void DoIPrintNowOncePerDayAfterStartPrintingTime()
        {
            Printerator printerator = new Printerator();
            // With no print job saved yet, the answer is true.
            Assert.True(printerator.DoIPrintNow());

            // A job started today blocks a second run the same day.
            PrintJob printJob = config.SavePrintJob(false);
            Assert.False(printerator.DoIPrintNow());

            using (SQLiteConnection db = new SQLiteConnection(config.configFile))
            {
                // Backdating the job by a day lifts that block. The answer then depends only on
                // the time: at 14:20, a start time of 14:25 still gives false, and 0:00 gives
                // true.
                printJob.DateStarted = DateTime.Now.AddDays(-1);
                db.Update(printJob);
            }
            config.SaveSetting("StartPrintingTime", DateTime.Now.TimeOfDay.Add(TimeSpan.FromMinutes(5)).ToString("c"));
            Assert.False(printerator.DoIPrintNow());
            config.SaveSetting("StartPrintingTime", "0:00");
            Assert.True(printerator.DoIPrintNow());
        }

        [Theory]
        [InlineData("AutoPrint false")]
        [InlineData("no printer")]
        [InlineData("no enabled tray")]
        public async Task AutoPrintJobStartsNoPrintJobWithoutWhatItNeeds(string missing)
        {
            // Each case leaves out one requirement. In the "no enabled tray" case the printer and
            // its Cassette tray exist, but the tray is disabled.
            if (missing == "AutoPrint false")
            {
                config.SaveSetting("AutoPrint", "False");
            }
            if (missing != "no printer")
            {
                Printer printer = config.SavePrinter(Queue, false, false, true, false);
                config.SaveTray("Cassette", printer.Id, missing != "no enabled tray");
            }

            await new AutoPrint().Execute(null);

            Assert.Null(config.GetLastPrintJob());
        }

        [Fact]
        public void ServiceStartCreatesTheDatabaseAndFolders()
        {
            string serviceAppData = Path.Combine(appData, "service");
            Directory.CreateDirectory(serviceAppData);
            // This subfolder has no database yet, so the service's start must create everything
            // itself. Dispose still removes it, since it lies under appData.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", serviceAppData);

            new StartableService().Start();

            ClientConfig serviceConfig = new ClientConfig();
            Assert.Equal(Path.Combine(serviceAppData, "titanium_blizzard.db3"), serviceConfig.configFile);
            Assert.Equal("True", serviceConfig.GetSettingValue("AutoPrint"));
            Assert.Equal(10, serviceConfig.GetDeliverableTypes().Count);
            Assert.True(Directory.Exists(serviceConfig.GetFilesDirectoryPath()));
            Assert.True(Directory.Exists(serviceConfig.GetTempDirectoryPath()));
        }
    }
}
