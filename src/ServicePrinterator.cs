/*
 * Runs as a Windows service that tries an automatic print run on a repeating timer. OnStart
 * creates the database and the application data, files and temp folders, then starts a five-minute
 * timer whose ticks call TryAutoPrint. Each attempt builds a new ClientConfig and Printerator,
 * cleans up files, and prints only when the AutoPrint setting is true, DoIPrintNow agrees, a
 * primary printer exists and it has trays. Each step that stops the run writes a log entry
 * explaining why.
 */
using System;
using System.ServiceProcess;
using System.Timers;
using System.Configuration.Install;
using System.IO;

namespace Titanium_Blizzard
{
    public class ServiceClass : ServiceBase
    {
        /// <summary>
        /// Interval is in milliseconds (300000 ms = 5 minutes), so the first attempt comes five
        /// minutes after start, not right away.
        /// </summary>
        protected System.Timers.Timer timer = new System.Timers.Timer(300000); // 5 minutes

        public ServiceClass()
        {
            CanPauseAndContinue = true;
            CanShutdown = true;
            ServiceName = "Titanium Blizzard";
        }

        protected override void OnStart(string[] args)
        {
            // Setup shared app data folder.
            var clientConfig = new ClientConfig();
            // The database is created before any folder, and the timer is started only after both,
            // so no tick runs before they exist.
            clientConfig.CreateDB();
            string appdata_folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Titanium Blizzard");
            System.IO.Directory.CreateDirectory(appdata_folder);
            string filesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Titanium Blizzard", "files");
            System.IO.Directory.CreateDirectory(filesPath);
            string tempPath = clientConfig.GetTempDirectoryPath();
            System.IO.Directory.CreateDirectory(tempPath);
            timer.Enabled = true;
            // AutoReset keeps the timer firing every interval rather than once.
            timer.AutoReset = true;
            timer.Elapsed += OnTimedEvent;
        }

        protected override void OnStop()
        {
            var clientConfig = new ClientConfig();
            clientConfig.LogIt("The service is shutting down.", "info");
            timer.Stop();
        }

        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            TryAutoPrint();
        }

        /// <summary>
        /// Static and built from fresh ClientConfig and Printerator objects, so no state is carried
        /// from one tick to the next.
        /// </summary>
        private static void TryAutoPrint()
        {
            var clientConfig = new ClientConfig();
            // Runs on every tick, including those where printing is disabled.
            clientConfig.CleanupFiles();
            var myPrinterator = new Printerator();
            bool autoPrint = Convert.ToBoolean(clientConfig.GetSettingValue("AutoPrint"));
            int daysToCheckForJobs = Convert.ToInt32(clientConfig.GetSettingValue("DaysToCheckForAutoJobDocuments"));
            if (autoPrint == true)
            {
                if (myPrinterator.DoIPrintNow() == true)
                {
                    var printer = clientConfig.GetPrimaryPrinter();
                    if (printer != null)
                    {
                        clientConfig.LogIt("DEBUG: Printer found.", "info");
                        var trays = clientConfig.GetTrays(printer, false);
                        if (trays.Count == 0)
                        {
                            clientConfig.LogIt("There are no trays configured. Cannot auto-print.", "error");
                        }
                        else
                        {
                            clientConfig.LogIt("DEBUG: Tray found.", "info");
                            // The start date is today shifted by the configured day count; a
                            // setting of -3 puts it three days before the end date, which is
                            // today.
                            string startDate = DateTime.Now.AddDays(daysToCheckForJobs).ToString("yyyy-MM-dd");
                            string endDate = DateTime.Now.ToString("yyyy-MM-dd");
                            clientConfig.LogIt("Auto print job started.", "info");
                            // The print job record is saved and assigned before deliverables are
                            // fetched and printed.
                            myPrinterator.printJob = clientConfig.SavePrintJob(false);
                            myPrinterator.GetDeliverables(
                                startDate,
                                endDate,
                                false,
                                null
                            );
                            myPrinterator.ProcessPrinting(false);
                        }
                    }
                    else
                    {
                        clientConfig.LogIt("Could not auto-print because there was no default printer set up.", "error");
                    }
                }
                else
                {
                    clientConfig.LogIt("DoIPrintNow returned false.", "info");
                }
            }
            else
            {
                clientConfig.LogIt("AutoPrint is false.", "info");
            }
        }
    }
}
