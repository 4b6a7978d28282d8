/*
 * Quartz job that checks the AutoPrint setting and the printerator's DoIPrintNow result, finds the
 * primary printer and its trays, then saves a print job and hands it to the main window's
 * ProcessPrinting on a new thread with a date range. Each failed check is logged and ends the run.
 * A SetLocks object is created first and its unlock is called before returning on every branch.
 */
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using System;

namespace Titanium_Blizzard
{
    [DisallowConcurrentExecution]
    public class AutoPrint : IJob
    {
        public Task Execute(IJobExecutionContext context)
        {
            ClientConfig clientConfig = new ClientConfig();
            clientConfig.LogIt("Autoprint called.", "info");

            SetLocks setter = new SetLocks();
             
            Printerator printerator = new Printerator();
            // A null setting converts to false here and to 0 on the next line.
            bool AutoPrint = Convert.ToBoolean(clientConfig.GetSettingValue("AutoPrint"));
            int DaysToCheckForAutoJobDocuments = Convert.ToInt32(clientConfig.GetSettingValue("DaysToCheckForAutoJobDocuments"));

            if (AutoPrint)
            { 
                if (printerator.DoIPrintNow())
                {
                    Printer printer = clientConfig.GetPrimaryPrinter();

                    if (printer != null)
                    {
                        clientConfig.LogIt("Printer found.", "info");
                        var Trays = clientConfig.GetTrays(printer, false);

                        if (Trays.Count > 0)
                        {
                            clientConfig.LogIt("Tray found.", "info");
                            // Shifts today by the configured day count. For example, -7 gives the
                            // date seven days before toDate, and both are formatted as yyyy-MM-dd
                            // strings.
                            var fromDate = System.DateTime.Now.AddDays(DaysToCheckForAutoJobDocuments).ToString("yyyy-MM-dd");
                            var toDate = System.DateTime.Now.ToString("yyyy-MM-dd");

                            PrintJob printJob = clientConfig.SavePrintJob(false);
                            // Printing runs on its own thread, so Execute and unlock finish
                            // without waiting for ProcessPrinting.
                            var launcher = new Thread(() =>
                            {
                                MainWindow.AppWindow.ProcessPrinting(printJob, fromDate, toDate, false);
                            });

                            launcher.Start();
                            clientConfig.LogIt("Auto print job started.", "info");
                        } else
                            clientConfig.LogIt("There are no trays configured. Cannot auto-print.", "error");
                    } else
                        clientConfig.LogIt("Could not auto-print because there was no default printer set up.", "error");
                }
                else
                    clientConfig.LogIt("DoIPrintNow returned false.", "info");

            }
            else
                clientConfig.LogIt("AutoPrint is false.", "info");

            setter.unlock();
            return Task.CompletedTask;
        }
    }
}
