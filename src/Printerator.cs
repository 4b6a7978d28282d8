/*
 * Pulls the list of files due for printing from the remote API named by the BriteCoreURL setting,
 * downloads each one as a PDF into the roaming AppData folder, prints them to the primary printer
 * through PdfPrintingNet, then reports the outcome to the API and by email. GetDeliverables fills
 * the shared deliverables list. ProcessPrinting then runs SaveDeliverables, PrintFiles,
 * MarkAsPrinted and SendPrintEmails in that order and clears the run state with
 * ResetPrinteratorLists. PrintFile sorts each result into actuallyPrinted or didNotPrint. Print
 * picks a tray using counters that persist between calls until that reset. The printJob field must
 * be set before GetDeliverables or ProcessPrinting runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using NLog;
using PdfPrintingNet;
using RestSharp;
using static Titanium_Blizzard.DataDog;
using DataFormat = RestSharp.DataFormat;
using RestSharp.Extensions;

namespace Titanium_Blizzard
{
    public class Printerator
    {
        public List<string> printers;
        public Printer printer;
        public List<Tray> trays;
        public List<string> printerSources;
        public ClientConfig myClientConfig;
        public SendGrid mySendGrid;
        /// <summary>
        /// Deliverables of the current run. GetDeliverables points this at the same list it returns
        /// in filesToBePrinted, and ResetPrinteratorLists replaces it.
        /// </summary>
        public List<Deliverable> deliverables = new List<Deliverable>();
        /// <summary>
        /// Filled by PrintFile with deliverables that were both downloaded and printed. These are
        /// reported in the job emails.
        /// </summary>
        public List<Deliverable> actuallyPrinted = new List<Deliverable>();
        /// <summary>
        /// Filled by PrintFile with deliverables that failed to print or download. Deliverables
        /// skipped after PrintFiles halts land in neither list.
        /// </summary>
        public List<Deliverable> didNotPrint = new List<Deliverable>();
        /// <summary>
        /// Remote file ids of successful prints. ProcessPrinting sends them to MarkAsPrinted.
        /// </summary>
        public List<string> printedFileIds = new List<string>();
        /// <summary>
        /// Loaded lazily by Print on first use and kept across runs. GetDeliverables uses a local
        /// of the same name and does not touch this field.
        /// </summary>
        public List<DeliverableType> deliverableTypes;
        public List<PrinterDeliverableTypeSort> printerDeliverableTypeSortList;
        /// <summary>
        /// Set by GetDeliverables once the remote side reports processing done. ProcessPrinting
        /// reads it to decide whether an empty job is deleted or marked complete.
        /// </summary>
        public bool processingFinished = false;
        public Tray tray;
        /// <summary>
        /// Policy number of the previous deliverable, used by round-robin-by-policy tray selection
        /// to detect a policy change.
        /// </summary>
        public string lastPolicy;
        /// <summary>
        /// Incremented on every Print call, including skipped ones.
        /// </summary>
        public int printedCount = 0;
        /// <summary>
        /// Current position in trays for the round-robin modes. It is reset to 0 per run, so the
        /// first advance lands on index 1.
        /// </summary>
        public int trayIndex = 0;
        /// <summary>
        /// Current position in the list of trays that have no deliverable type, used when document
        /// type routing finds no mapped tray.
        /// </summary>
        public int blankTrayIndex = 0;
        /// <summary>
        /// Current print job. Its Id is stamped on each new deliverable and used for count updates,
        /// completion and deletion, so it must be non-null before those calls.
        /// </summary>
        public PrintJob printJob;

        public Printerator()
        {
            myClientConfig = new ClientConfig();
            mySendGrid = new SendGrid();
            // Sets TLS 1.2 process-wide through ServicePointManager, so it affects every
            // ServicePointManager-based connection in the process, not just this instance.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }

        #region Utility Methods
        /// <summary>
        /// Default order is 1000 for a type that matches no deliverable type. Every type whose Name
        /// is a case-sensitive substring of fileType overwrites the result, so the last match in
        /// the list wins. A printer-specific entry for that type then overrides the type's own
        /// SortOrder. Example: with types Notice(5) then Renewal(3), "Renewal Notice" gives 3; a
        /// printer entry of 7 for Renewal gives 7.
        /// </summary>
        private int FindSortOrder(
            string fileType, 
            List<DeliverableType> deliverableTypes,
            List<PrinterDeliverableTypeSort> printerDeliverableTypes
        )
        {
            int sortOrder = 1000;
            foreach (var dt in deliverableTypes)
            {
                if (fileType.Contains(dt.Name))
                {
                    sortOrder = dt.SortOrder;
                    foreach(var pdt in printerDeliverableTypes)
                    {
                        if(pdt.DeliverableTypeId.Equals(dt.Id))
                        {
                            sortOrder = pdt.SortOrder;
                        }
                    }
                }
            }

            return sortOrder;
        }

        /// <summary>
        /// Counts only deliverables still flagged ToPrint. ProcessPrinting passes this count to
        /// UpdatePrintCount before any download starts.
        /// </summary>
        public int NumberOfDeliverablesToPrint()
        {
            int numberToPrint = 0;
            foreach (var deliverable in deliverables)
            {
                if (deliverable.ToPrint)
                {
                    numberToPrint++;
                }
            }
            return numberToPrint;
        }

        /// <summary>
        /// Downloads one deliverable into the roaming AppData folder under the name from
        /// GetPDFName, unless downloading is skipped or the file is already there. It records the
        /// Downloaded flag locally and returns that formatted name, not the combined full path.
        /// </summary>
        public string SaveDeliverable(int index)
        {
            Deliverable deliverable = deliverables[index];

            string briteCoreId = deliverable.BriteCoreId.ToString();

            string deliverableFileName = GetDeliverableFileName(deliverable);

            string formattedFile = myClientConfig.GetPDFName(
                    deliverable.PolicyNumber,
                    deliverableFileName,
                    deliverable.BriteCoreId.ToString()
                );

            string localFile =  Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), formattedFile);

            myClientConfig.LogIt("Saving " + localFile, "info");


            // This setting can be used for testing.
            bool skipDownloading = System.Convert.ToBoolean(myClientConfig.GetSettingValue("SkipDownloading"));

            // A LocalFile registered under the sanitized deliverable name replaces the download
            // entirely. PrintFile later prints from that file's own path.
            LocalFile localPreExistingFile = myClientConfig.GetLocalFileByName(deliverableFileName);
            if (localPreExistingFile != null)
            {
                myClientConfig.LogIt(String.Format("Skip Download: Using {0} in place of {1}", localPreExistingFile.Path, localFile), "info");
                skipDownloading = true;
            }

            bool fileExists = System.IO.File.Exists(localFile);
            string fileFromBritecore = null;
            if (!skipDownloading && !fileExists)
            {
                // downloads file and returns file path
                // If file.download fails from timeout, these if statements will prevent an exception from happening.
                fileFromBritecore = GetFile(briteCoreId);

                // GetFile returns null for an empty download. File.Exists(null) is false, so a
                // null result takes this logging branch instead of throwing.
                if (!System.IO.File.Exists(fileFromBritecore) || new FileInfo(fileFromBritecore).Length == 0)
                {
                    myClientConfig.LogIt("TIMEOUT DOWNLOADING: " + briteCoreId, "error");
                }
                else
                {
                    long fileSize = new FileInfo(fileFromBritecore).Length;
                    myClientConfig.LogIt(String.Format("File {0} was downloaded successfully. File size: {1} ", deliverableFileName, fileSize),"info");
                }

            }
            // A download is only attempted when the local file is absent. In that case the byte
            // comparison is short-circuited and the temp file always overwrites the target, while
            // a null result skips the copy.
            if (fileFromBritecore != null && !(fileExists && FileEquals(fileFromBritecore, localFile)))
            {
                System.IO.File.Copy(fileFromBritecore, localFile, true);
            }
            // Counts as downloaded whenever downloading was skipped, by setting or by a local
            // override, even if no file exists at localFile.
            deliverable.Downloaded = skipDownloading || System.IO.File.Exists(localFile);
            myClientConfig.SaveDeliverable(deliverable.Id, deliverable.Name, deliverable.FileType, deliverable.Downloaded, false);

            return formattedFile;
        }

        /// <summary>
        /// Walks by index because SaveDeliverable takes a position in deliverables. Entries no
        /// longer flagged ToPrint are left alone.
        /// </summary>
        public void SaveDeliverables()
        {
            for (int i = 0; i < deliverables.Count; i++)
            {
                if (deliverables[i].ToPrint)
                {
                    SaveDeliverable(i);
                }
            }
        }

        public string GetDeliverableFileName(Deliverable deliverable)
        {
            // Splitting on every invalid file-name character and joining the pieces removes those
            // characters; for example "Bill: 1/2" becomes "Bill 12". A name made only of invalid
            // characters becomes "None", so the result is never empty.
            string deliverableFileName = string.Concat(deliverable.Name.Split(Path.GetInvalidFileNameChars()));
            return deliverableFileName == "" ? "None" : deliverableFileName;
        }

        /// <summary>
        /// Prints one deliverable, records the outcome locally through MarkDeliverableAs and in the
        /// outcome lists, and returns true only when it was both printed and downloaded.
        /// </summary>
        public bool PrintFile(Deliverable deliverable)
        {
            string deliverableFileName = GetDeliverableFileName(deliverable);
                        
            string formattedFile = myClientConfig.GetPDFName(deliverable.PolicyNumber, deliverableFileName, deliverable.BriteCoreId.ToString());
            
            LocalFile localPreExistingFile = myClientConfig.GetLocalFileByName(deliverableFileName);
            if (localPreExistingFile != null)
            {
                myClientConfig.LogIt(String.Format("Printing: Using {0} in place of {1}", localPreExistingFile.Path, formattedFile), "info");
                formattedFile = localPreExistingFile.Path;
            }

            bool skipPrinting = Convert.ToBoolean(myClientConfig.GetSettingValue("SkipPrinting"));
            // The existence check uses the name from GetPDFName or the override path. A missing
            // file is only counted as printed when SkipPrinting is on.
            if (System.IO.File.Exists(formattedFile))
            {
                deliverable.Printed = Print(formattedFile, deliverable);
                if (deliverable.Printed)
                {
                    myClientConfig.LogIt(String.Format("PRINT SUCCESS: {0}", deliverableFileName), "info");
                    // Clearing ToPrint keeps a later pass over the same list from printing this
                    // deliverable again.
                    deliverable.ToPrint = false;
                }
                else
                {
                    myClientConfig.LogIt(String.Format("PRINT FAILURE: {0}", deliverableFileName), "error");
                }
                bool deleteFiles = Convert.ToBoolean(myClientConfig.GetSettingValue("deleteAppRoamingFilesAfterPrinting"));
                // Only files this program placed are deleted; override files are kept. Deletion
                // happens whether the print succeeded or not.
                if (deleteFiles && localPreExistingFile == null)
                {
                    myClientConfig.LogIt(String.Format("Deleting {0}", deliverableFileName), "info");
                    System.IO.File.Delete(formattedFile);
                }
            }
            else if (skipPrinting)
            {
                deliverable.Printed = true;
                myClientConfig.LogIt(String.Format("Marking {0} as printed since SkipPrinting is true.", deliverableFileName), "info");
            }
            else
            {
                myClientConfig.LogIt(String.Format("{0} doesn't exist", formattedFile), "error");
            }

            // Example: with SkipPrinting on, a missing file gets Printed true, but if its download
            // failed then Downloaded is false, so it goes to didNotPrint and PrintFiles halts.
            bool success = deliverable.Printed && deliverable.Downloaded;

            if (success)
            {
                actuallyPrinted.Add(deliverable);
                printedFileIds.Add(deliverable.BriteCoreId.ToString());
            }
            else
            {
                didNotPrint.Add(deliverable);
            }
            myClientConfig.MarkDeliverableAs(deliverable.Id, deliverable.Downloaded, deliverable.Printed);

            return success;
        }

        /// <summary>
        /// With SortByPolicy, each policy's documents are grouped together and ordered by revision
        /// and then sort order. Otherwise documents are grouped by sort order, then type, then
        /// policy. The query is lazy and is evaluated when PrintFiles enumerates it.
        /// </summary>
        public IEnumerable<Deliverable> SortedDeliverables()
        {
            if (printer.SortByPolicy)
            {
                return deliverables.OrderBy(deliverable => deliverable.PolicyNumber)
                    .ThenBy(deliverable => deliverable.RevisionId)
                    .ThenBy(deliverable => deliverable.SortOrder);
            }
            else
            {
                return deliverables.OrderBy(deliverable => deliverable.SortOrder)
                    .ThenBy(deliverable => deliverable.FileType)
                    .ThenBy(deliverable => deliverable.PolicyNumber);
            }
        }

        public bool PrintFiles()
        {
            // Reads printer.SortByPolicy from the printer set by GetDeliverables, because Print
            // reloads that field only later.
            foreach (Deliverable deliverable in SortedDeliverables())
            {
                if (deliverable.ToPrint)
                {
                    bool success = PrintFile(deliverable);

                    // To fix #50578 - Halt immediately if there is a print setting problem

                    if (!success)
                    {
                        return false;
                    }
                }
            }

            // Also true when nothing was flagged ToPrint.
            return true;
        }

        /// <summary>
        /// Sends the notification email for non-manual jobs, marks the job complete, then emails
        /// the outcome lists. It must run before ResetPrinteratorLists, which empties those lists.
        /// </summary>
        public void SendPrintEmails(bool completed)
        {
            bool sendPrintHawk = Convert.ToBoolean(myClientConfig.GetSettingValue("SendPrintHawk"));
            bool sendPrintEmails = Convert.ToBoolean(myClientConfig.GetSettingValue("SendPrintEmails"));
            string sendPrintEmailsTo = myClientConfig.GetSettingValue("SendPrintEmailsTo");


            myClientConfig.LogIt(string.Format("SendPrintEmails called with completed = {0}", completed), "info");
            if (sendPrintHawk)
            {
                // Manual jobs never trigger this email. printJob must be non-null here.
                if (!printJob.Manual)
                {
                    myClientConfig.LogIt("Sending BriteCore Print Hawk email", "info");
                    SendPrintHawkEmail();
                }
            }
            else
            {
                myClientConfig.LogIt("SendPrintHawk set to false.", "info");
            }

            // The job returned by MarkPrintJobComplete replaces the field, so the emails below use
            // the completed job.
            printJob = myClientConfig.MarkPrintJobComplete(printJob.Id);

            // No email goes out when nothing was attempted, for example when PrintFiles halted
            // before any deliverable or none were flagged.
            if ((actuallyPrinted.Count > 0) || (didNotPrint.Count > 0))
            {
                myClientConfig.LogIt("Sending DevOps Print email", "info");
                mySendGrid.SendPrintJobEmail(
                    printJob,
                    actuallyPrinted,
                    didNotPrint,
                    "event-EVENT_TOKEN_PLACEHOLDER@dtdg.co",
                    true
                );

                // The customer email requires both the flag and a non-empty recipient string.
                if (sendPrintEmails && sendPrintEmailsTo != "" && sendPrintEmailsTo != null)
                {
                    // delete whitespace
                    sendPrintEmailsTo = System.Text.RegularExpressions.Regex.Replace(sendPrintEmailsTo, @"\s+", "");

                    mySendGrid.SendPrintJobEmail(printJob, actuallyPrinted, didNotPrint, sendPrintEmailsTo, false);
                }
            }
        }

        /// <summary>
        /// With no deliverables, the job is deleted if the remote side was still processing and
        /// marked complete otherwise; no emails are sent. With deliverables and onlyRetrieve true,
        /// nothing happens. Otherwise the steps run in a fixed order: each step consumes the state
        /// the previous one produced, and the reset comes last.
        /// </summary>
        public void ProcessPrinting(bool onlyRetrieve = false)
        {
            // Only logged here. SaveDeliverable reads the same setting again on its own.
            bool skipDownloading = Convert.ToBoolean(myClientConfig.GetSettingValue("SkipDownloading"));
            bool markAsPrinted = Convert.ToBoolean(myClientConfig.GetSettingValue("MarkAsPrinted"));

            if (deliverables.Count == 0)
            {
                if (!processingFinished)
                {
                    myClientConfig.LogIt("Processing not complete. Deleting Print Job.", "info");
                    myClientConfig.DeletePrintJob(printJob.Id);
                }
                else
                {
                    myClientConfig.LogIt("Processing complete. Marking Print Job Completed.", "info");
                    printJob = myClientConfig.MarkPrintJobComplete(printJob.Id);
                }
            }
            else if(!onlyRetrieve)
            {
                myClientConfig.UpdatePrintCount(printJob.Id, NumberOfDeliverablesToPrint());

                if (skipDownloading)
                {
                    myClientConfig.LogIt("SkipDownloading set to true.", "info");
                }
                SaveDeliverables();
                bool successfulPrintJob = PrintFiles();
                if (markAsPrinted)
                {
                    myClientConfig.LogIt("Marking files as printed in BriteCore", "info");
                    // Only ids of successful prints are sent, so failed and unreached deliverables
                    // stay unprinted on the remote side.
                    MarkAsPrinted(printedFileIds);
                }
                else
                {
                    myClientConfig.LogIt("MarkAsPrinted set to false.", "info");
                }

                SendPrintEmails(successfulPrintJob);
                ResetPrinteratorLists();
            }
        }

        /// <summary>
        /// Assigns new list instances instead of clearing the old ones, so a list already handed
        /// out, such as the filesToBePrinted of an earlier GetDeliverables result, keeps its
        /// contents. The printer, trays and tray fields are not reset.
        /// </summary>
        public void ResetPrinteratorLists()
        {
            deliverables = new List<Deliverable>();
            actuallyPrinted = new List<Deliverable>();
            didNotPrint = new List<Deliverable>();
            printedFileIds = new List<string>();
            // An empty lastPolicy makes the first deliverable count as a policy change under
            // round-robin by policy.
            lastPolicy = "";
            printedCount = 0;
            trayIndex = 0;
            blankTrayIndex = 0;
        }

        /// <summary>
        /// Fetches the files due between the two dates, optionally filtered to one policy, and
        /// turns each into a Deliverable. The returned result shares its list with the deliverables
        /// field. The result reports success only once the remote list is available, processing is
        /// done and at least one file was listed.
        /// </summary>
        public GetDeliverablesReturn GetDeliverables(string fromDate, string toDate, bool includePrinted=false, string policyNumber = null)
        {
            bool useBatchPrinting = Convert.ToBoolean(myClientConfig.GetSettingValue("UseBatchPrinting"));
            bool includeClaims = Convert.ToBoolean(myClientConfig.GetSettingValue("includeClaimsInPrinting"));

            ResetPrinteratorLists();

            List<DeliverableType> deliverableTypes = myClientConfig.GetDeliverableTypes();
            List<PrinterDeliverableTypeSort> printerDeliverableTypeSortList = new List<PrinterDeliverableTypeSort>();

            GetDeliverablesReturn result = new GetDeliverablesReturn();

            if (printer == null)
            {
                printer = myClientConfig.GetPrimaryPrinter();
            }
            // Sort overrides come from the current printer, which stays null-filled from
            // GetPrimaryPrinter only on the first call.
            printerDeliverableTypeSortList = myClientConfig.GetPrinterDeliverableTypeSort(printer);

            bool reprint = Convert.ToBoolean(myClientConfig.GetSettingValue("RePrint"));

            if (reprint)
            {
                myClientConfig.LogIt("RePrint set to true.", "info");
                // includePrinted is passed as GetToBePrinted's reprint argument, which also forces
                // the processing status to done, so RePrint bypasses waiting.
                includePrinted = true;
            }

            result.filesToBePrinted = new List<Deliverable>();
            result.processingFinished = processingFinished = false;
            result.success = false;
            result.message = "";
            // Pointing deliverables at the result list means each file added below appears in
            // both.
            deliverables = result.filesToBePrinted;

            Files toBePrinted = GetToBePrinted(fromDate, toDate, includePrinted, includeClaims);

            
            if(toBePrinted == null)
            {
                myClientConfig.LogIt("toBePrinted is null. Returning.", "info");
                result.message = "Problem contacting the BriteCore servers.";
                return result;
            }

            bool waitForProcessing = Convert.ToBoolean(myClientConfig.GetSettingValue("WaitForProcessing"));
            // With waiting turned off, the status is forced to done, so the check below never
            // returns early.
            if (!waitForProcessing)
            {
                myClientConfig.LogIt("WaitForProcessing printed set to false.", "info");
                result.processingFinished = true;
                toBePrinted.processing = "done";
            }

            // Returns with processingFinished false and an empty list. A following ProcessPrinting
            // call then deletes the print job.
            if (toBePrinted.processing != "done" & waitForProcessing)
            {
                string message = string.Format("Processing is not done yet. Status is {0}", toBePrinted.processing);
                myClientConfig.LogIt(message, "info");
                result.message = message;
                return result;
            }

            result.processingFinished = processingFinished = true;

            // Returns with processingFinished true but success false. A following ProcessPrinting
            // call with the empty list marks the job complete.
            if (toBePrinted.files.Count == 0)
            {
                result.message = "Found no documents with the filters used.";
                myClientConfig.LogIt("toBePrinted.files.Count == 0. Returning.", "info");
                return result;
            }

            // Set before filtering, so a policy filter that matches none of the listed files still
            // returns success with an empty list.
            result.success = true;
            // A bad id (not a Guid) or a null printJob throws inside the loop. The catch ends the
            // loop, keeping the files added so far and leaving success true.
            try
            {

                foreach (File file in toBePrinted.files)
                {
                    bool shouldAdd = true;

                    // Files without a label get the type "Form". With batch printing on, a
                    // non-empty batch name replaces it. That type drives the sort order and tray
                    // routing.
                    string batch = file.label != null ? file.label : "Form";
                    if (useBatchPrinting)
                    {
                        if (file.batch != "" && file.batch != null)
                            batch = file.batch;
                    }


                    // A null or empty policyNumber means no filtering. Otherwise the match must be
                    // exact.
                    if (policyNumber != "" && policyNumber != null)
                    {
                        if (file.policy_number != policyNumber)
                        {
                            shouldAdd = false;
                        }
                    }


                    if (shouldAdd)
                    {
                        Deliverable deliverable = new Deliverable
                        {
                            ToPrint = true,
                            Id = Guid.NewGuid(),
                            Downloaded = false,
                            Printed = false,
                            BriteCoreId = new Guid(file.file_id),
                            RevisionId = new Guid(file.revision_id),
                            PrintJobId = printJob.Id,
                            DateAdded = DateTime.Now,
                            Name = file.title,
                            PrintDate = Convert.ToDateTime(file.print_date),
                            PolicyNumber = file.policy_number,
                            SortOrder = FindSortOrder(batch, deliverableTypes, printerDeliverableTypeSortList),
                            FileType = batch
                        };

                        result.filesToBePrinted.Add(deliverable);
                    }
                }
            }
            catch(Exception ex)
            {
                myClientConfig.LogIt(ex.ToString(), "error");
            }

            deliverables = result.filesToBePrinted;

            return result;
        }

        public void InitializePrinters()
        {
            // Rebuilds the list from the names of printers installed on the machine. The loop
            // variable shadows the printer field.
            printers = new List<string>();
            foreach (String printer in PrinterSettings.InstalledPrinters)
            {
                printers.Add(printer);
            }
        }

        public class PrintTableRow
        {
            public Boolean Print { get; set; }
            public string Name { get; set; }
            public string FileType { get; set; }
            public string PolicyNumber { get; set; }
            public Boolean Downloaded { get; set; }
            public Boolean Printed { get; set; }
        }

        public List<string> GetPrints(string URL)
        {
            List<string> list = new List<string>();
                        
            // Issues a synchronous GET. GetResponse throws WebException when the server answers
            // with an error status.
            var request = (HttpWebRequest)WebRequest.Create(URL);

            request.Method = "GET";
            request.Accept = "application/json; charset=utf-8";

            var response = (HttpWebResponse)request.GetResponse();
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                reader.ReadToEnd();
            }

            return list;
        }

        /// <summary>
        /// Decides whether an automatic run may start. It answers yes when no job exists yet. When
        /// the last job started today, it answers no regardless of the time. Otherwise it answers
        /// yes once the current time of day reaches StartPrintingTime. Example: with "07:30" and a
        /// job from yesterday, it returns false at 07:00 and true at 07:45.
        /// </summary>
        public bool DoIPrintNow()
        {
            PrintJob printJob = myClientConfig.GetLastPrintJob();
            bool print = false;
            if (printJob != null)
            {
                Setting setting = myClientConfig.GetSetting("StartPrintingTime");
                // StartPrintingTime must be present and parse as a TimeSpan, or this line throws.
                TimeSpan settingTime = TimeSpan.Parse(setting.Value);
                if (printJob.DateStarted.Date == DateTime.Now.Date)
                {
                    myClientConfig.LogIt("We have already started an auto-print job today. Do not print.", "info");
                }
                else if (DateTime.Now.TimeOfDay >= settingTime)
                {
                    myClientConfig.LogIt("It's a new day and past interval time setting. Go for it. Auto-print away!", "info");
                    print = true;
                }
            }
            else
            {
                myClientConfig.LogIt("No previous job found. Go for it. Auto-print away!", "info");
                print = true;
            }
            return print;
        }

        /// <summary>
        /// Loads both files fully into memory. A length mismatch returns false before any byte is
        /// compared.
        /// </summary>
        public bool FileEquals(string path1, string path2)
        {
            byte[] file1Bytes = System.IO.File.ReadAllBytes(path1);
            byte[] file2Bytes = System.IO.File.ReadAllBytes(path2);

            if(file1Bytes.Length != file2Bytes.Length)
            {
                return false;
            }

            for(int i=0; i<file1Bytes.Length; i++)
            {
                if(file1Bytes[i] != file2Bytes[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Collects the paper source names of the current printer, or an empty list when no printer
        /// is set. Tray names must match these for GetPaperSource to find a source.
        /// </summary>
        public void InitializePrinterSources()
        {
            printerSources = new List<string>();
            if (printer != null)
            {
                PrinterSettings settings = new PrinterSettings();

                settings.PrinterName = printer.Name;

                foreach (PaperSource source in settings.PaperSources)
                {
                    printerSources.Add(source.SourceName);
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the source name, returning null when the printer has no
        /// source of that name.
        /// </summary>
        private static PaperSource GetPaperSource(PrinterSettings printerSettings, string paperSourceName)
        {
            foreach (PaperSource paperSource in printerSettings.PaperSources)
            {
                if (paperSource.SourceName == paperSourceName)
                {
                    return paperSource;
                }
            }
            return null;
        }
        #endregion

        #region API server methods

        /// <summary>
        /// POSTs the API key and the ids as JSON. The only failure detected is an "Unauthorized
        /// request" body, which is logged; other failures go unreported.
        /// </summary>
        public void MarkAsPrinted(List<string> fileIds)
        {
            string url = myClientConfig.GetSettingValue("BriteCoreURL");
            string briteCoreAPIKey = myClientConfig.GetSettingValue("BriteCoreAPIKey");

            var client = new RestClient(url);

            var request = new RestRequest("api/v1/printing/markAsPrinted", Method.POST);

            request.RequestFormat = DataFormat.Json;

            request.AddBody(new
            {
                api_key = briteCoreAPIKey,
                file_ids = fileIds
            });

            request.AddHeader("Content-type", "application/json");

            var response = client.Execute(request);

            string content = response.Content;

            if (content.Contains("Unauthorized request"))
            {
                myClientConfig.LogIt("BriteCore responded: Unauthorized request", "error");
            }
        }

        /// <summary>
        /// Asks the API to send its print notification email. It returns false for a malformed URL,
        /// an unauthorized answer or a non-JSON response, and true otherwise. The URL errors also
        /// show a dialog.
        /// </summary>
        public bool SendPrintHawkEmail()
        {
            string url = myClientConfig.GetSettingValue("BriteCoreURL");
            string briteCoreAPIKey = myClientConfig.GetSettingValue("BriteCoreAPIKey");

            RestClient client;
            try
            {
                // The RestClient constructor throws UriFormatException when the configured URL
                // cannot be parsed.
                client = new RestClient(url);
            }
            catch (UriFormatException urlFormatException)
            {
                MessageBox.Show("Invalid BriteCore URL in your configuration. Please update this and try again.");
                myClientConfig.LogIt(urlFormatException.ToString(), "error");
                return false;
            }

            var request = new RestRequest("api/v1/printing/sendPrintHawkEmail", Method.POST);

            request.RequestFormat = DataFormat.Json;

            request.AddBody(new
            {
                api_key = briteCoreAPIKey
            });

            request.AddHeader("Content-type", "application/json");

            var response = client.Execute(request);

            string content = response.Content;
            if (content.Contains("Unauthorized request"))
            {
                myClientConfig.LogIt("BriteCore responded: Unauthorized request", "error");
                return false;
            }
            else if (response.ContentType == null || !response.ContentType.Contains("application/json"))
            {
                myClientConfig.LogIt("URL: " + url + "/" + request.Resource + " - Response type is not JSON.", "error");
                MessageBox.Show("Invalid BriteCore URL in your configuration. Please update this and try again.");
                return false;
            }
            else
            {
                return true;
            }
            
        }

        /// <summary>
        /// One entry of the getToBePrinted response. Property names mirror the JSON keys so
        /// Json.NET can map them directly.
        /// </summary>
        public class File
        {
            public string print_state { get; set; }
            public string file_id { get; set; }
            public string policy_number { get; set; }
            public string title { get; set; }
            public string print_date { get; set; }
            public string label { get; set; }
            public string parent { get; set; }
            public string identifier { get; set; }
            public string batch { get; set; }
            public string revision_id { get; set; }
        }

        /// <summary>
        /// Wrapper for the getToBePrinted response. A processing status of "done" means the list is
        /// final, and the initializer leaves an empty list when the files key is absent.
        /// </summary>
        public class Files
        {
            public string processing { get; set; }
            public List<File> files { get; set;} = new List<File>();
        }

        /// <summary>
        /// POSTs the date range and flags to getToBePrinted and parses the reply into Files. Each
        /// failure branch is logged and returns null, which GetDeliverables reports as a contact
        /// problem.
        /// </summary>
        public Files GetToBePrinted(string FromDate="", string ToDate="", bool reprint=false, bool includeClaims = false)
        {
            string url = myClientConfig.GetSettingValue("BriteCoreURL");
            string briteCoreAPIKey = myClientConfig.GetSettingValue("BriteCoreAPIKey");

            myClientConfig.LogIt(string.Format("GetToBePrinted Called: {0} | {1} - {2} | {3}", url, FromDate, ToDate, reprint), "info");
            
            RestClient client;
            try
            {
                client = new RestClient(url);
            }
            catch (UriFormatException urlFormatException)
            {
                MessageBox.Show("Invalid BriteCore URL in your configuration. Please update this and try again.");
                myClientConfig.LogIt(urlFormatException.ToString(), "error");
                return null;
            }            

            // Missing dates default to today, formatted year-month-day.
            if (FromDate == "")
            {
                FromDate = DateTime.Now.ToString("yyyy-MM-dd");
            }

            if(ToDate == "")
            {
                ToDate = DateTime.Now.ToString("yyyy-MM-dd");
            }

            var request = new RestRequest("api/v1/printing/getToBePrinted", Method.POST);

            request.RequestFormat = DataFormat.Json;

            request.AddBody(new
            {
                api_key = briteCoreAPIKey,
                from_date = FromDate,
                to_date = ToDate,
                reprint = reprint,
                include_claims = includeClaims
            });

            request.AddHeader("Content-type", "application/json");
            var response = client.Execute(request);

            string content = response.Content;
            string responseContentType = response.ContentType;


            myClientConfig.LogIt(content, "info");
            // An unreachable server also triggers an error email through mySendGrid.
            if (response.ErrorMessage == "Unable to connect to the remote server")
            {
                myClientConfig.LogIt(response.ErrorMessage, "error");
                mySendGrid.SendErrorEmail("PRINTING ERROR: Failed to retrieve deliverables.", string.Format("{0} unreachable", url));
            }
            else if (content.Contains("Unauthorized request") || content.Contains("Traceback (most recent call last)"))
            {
                myClientConfig.LogIt("Invalid BriteCore request", "error");
            }
            else if ((responseContentType != null) && !responseContentType.Contains("application/json"))
            {
                myClientConfig.LogIt("URL: " + url + "/" + request.Resource + " - Response type is not JSON.", "error");
                MessageBox.Show("Invalid BriteCore URL in your configuration. Please update this and try again.");
            }
            else if (content != null && content != "internal server error")
            {
                
                    
                Files toBePrintedList = JsonConvert.DeserializeObject<Files>(content);
                // With reprint set, the status is forced to done, so GetDeliverables never waits
                // on a reprint.
                if (reprint)
                {
                    myClientConfig.LogIt("Since this is a reprint, we are marking processing as done.", "info");
                    toBePrintedList.processing = "done";
                }
                return toBePrintedList;
            }
            else
            {
                myClientConfig.LogIt("Internal Server Error contacting the BriteCore servers", "error");
            }
            return null;
        }

        /// <summary>
        /// Downloads one attachment into a temp file and returns its path, or null when nothing was
        /// written. SaveDeliverable treats null as a timeout.
        /// </summary>
        public string GetFile(string fileId)
        {
            string url = myClientConfig.GetSettingValue("BriteCoreURL");
            string briteCoreAPIKey = myClientConfig.GetSettingValue("BriteCoreAPIKey");

            string path = myClientConfig.GetTempFileName();
            
            
            using (FileStream writer = System.IO.File.OpenWrite(path))
            {
                var client = new RestClient(url);
                // The timeout is 90000 ms, which is 90 seconds.
                client.Timeout = 90000;
                var request = new RestRequest("api/v1/printing/getAttachment", Method.POST);
                request.RequestFormat = DataFormat.Json;

                request.AddHeader("Content-type", "application/json");
                request.AddBody(new
                {
                    api_key = briteCoreAPIKey,
                    file_id = fileId
                });

                // The response body is streamed straight into the temp file instead of being
                // buffered, so the data returned by DownloadData is ignored.
                request.ResponseWriter = (responseStream) => responseStream.CopyTo(writer);
                client.DownloadData(request);
            }

            // An empty file means nothing arrived. It is removed so empty temp files do not pile
            // up.
            if (new FileInfo(path).Length == 0)
            {
                System.IO.File.Delete(path);
                return null;
            }
            return path;
        }

        #endregion

        /// <summary>
        /// Linear search over the trays loaded by Print, returning null when no tray has that id.
        /// </summary>
        private Tray FindTrayByID(Guid trayId)
        {
            foreach (Tray tray in trays)
            {
                if (tray.Id == trayId)
                {
                    return tray;
                }
            }
            return null;
        }

        /// <summary>
        /// Also correct for negatives: -3 % 2 is -1, so it returns false.
        /// </summary>
        public static bool IsEven(int value)
        {
            return value % 2 == 0;
        }

        #region Printing
        /// <summary>
        /// Outcome of GetDeliverables. processingFinished mirrors the field of the same name, and
        /// message explains why no files were returned.
        /// </summary>
        public class GetDeliverablesReturn
        {
            public Boolean processingFinished { get; set; }
            public Boolean success { get; set; }
            public string message { get; set; }
            public List<Deliverable> filesToBePrinted { get; set; }
        }

        /// <summary>
        /// Chooses a tray and sends one PDF to the primary printer. Print and trays are reloaded on
        /// every call and overwrite the fields. It returns true on success, when printing is
        /// skipped, or after an Adobe print, and false for any other library status.
        /// </summary>
        public bool Print(string localFile, Deliverable deliverable)
        {
            Logger logger = NLog.LogManager.GetCurrentClassLogger();
                        
            printer = myClientConfig.GetPrimaryPrinter();
            trays = myClientConfig.GetTrays(printer);
            
            string duplexMode = myClientConfig.GetSettingValue("DuplexMode");
            // Placeholder tray so that tray.Name can still be logged when no tray exists. No paper
            // source is set in that case.
            Tray dummyTray = new Tray {
                Name = "Dummy Tray"
            };
            bool noTrayConfigured = false;
            int numTrays = trays.Count();
            if(numTrays == 0)
            {
                myClientConfig.LogIt("WARNING: No tray configured!", "info");
                noTrayConfigured = true;
            }

            // Trays with no deliverable type assigned, used only as the fallback under document
            // type routing.
            List<Tray> blankTrays = myClientConfig.GetTraysWithoutDeliverableTypes(printer);
            int blankTraysCount = blankTrays.Count();
            bool skipPrinting = Convert.ToBoolean(myClientConfig.GetSettingValue("SkipPrinting"));
            bool printWithAdobe = Convert.ToBoolean(myClientConfig.GetSettingValue("PrintWithAdobe"));

            string scale = myClientConfig.GetSettingValue("Scale");

            if (deliverableTypes == null)
            {
                deliverableTypes = myClientConfig.GetDeliverableTypes();
            }

            // The modes are checked in a fixed priority: by policy, then by document type, then by
            // document. With none of them enabled, trays[0] is used.
            if (numTrays > 1)
            {
                tray = trays[0];
                
                if (printer.RoundRobinByPolicy)
                {
						         logger.Info("Round Robin by policy printing configured.");
                    // Advances only when the policy changes, wrapping at the end. Example with 3
                    // trays and policies A, A, B, C, D after a reset: indices 1, 1, 2, 0, 1.
                    if (deliverable.PolicyNumber != lastPolicy)
                    {
                        lastPolicy = deliverable.PolicyNumber;
                        if (trayIndex + 1 < numTrays)
                        {
                            trayIndex++;
                        }
                        else
                        {
                            trayIndex = 0;
                        }
                    }
                    tray = trays[trayIndex];
                }
                else if (printer.UseDocumentTypeRouting)
                {
						         logger.Info("Document type routing configured.");
                    TrayDeliverableType trayDeliverableType;
                    // A lookup failure is treated the same as an unmapped type.
                    try
                    {
                        trayDeliverableType = myClientConfig.GetDeliverableTypeTray(
                            myClientConfig.GetDeliverableTypeByName(deliverable.FileType), printer
                        );
                    }
                    catch
                    {
                        trayDeliverableType = null;
                    }

                    if (trayDeliverableType != null)
                    {
                        tray = FindTrayByID(trayDeliverableType.TrayId); 
                    }
                    else if (blankTraysCount > 0)
                    {
                        // Cycles the blank trays the same way, starting at index 1 after a reset.
                        // With a single blank tray the index stays 0.
                        if (blankTrayIndex + 1 < blankTraysCount)
                        {
                            blankTrayIndex++;
                        }
                        else
                        {
                            blankTrayIndex = 0;
                        }
                        tray = blankTrays[blankTrayIndex];
                    }
                }
                else if (printer.RoundRobinByDocument)
                {
						         logger.Info("Round Robin by document printing configured.");
                    // Advances on every document. With 2 trays after a reset the sequence is 1, 0,
                    // 1, 0.
                    if (trayIndex + 1 < numTrays)
                    {
                        trayIndex++;
                    }
                    else
                    {
                        trayIndex = 0;
                    }
                    tray = trays[trayIndex];
                }
            }
            else if (numTrays == 1)
            {
                tray = trays[0];
            }
            else
            {
                tray = dummyTray;
            }
					  logger.Info($"Printing to tray {tray.Name}.");

            PdfPrint pdfPrint = new PdfPrint("LICENSE_OWNER_PLACEHOLDER", "LICENSE_KEY_PLACEHOLDER");

            // "Actual Size" and "FitToMargins" are matched exactly. Any other value, including a
            // missing setting, shrinks pages to the margins.
            if (scale == "Actual Size")
            {
                pdfPrint.Scale = PdfPrint.ScaleTypes.ActualSize;
            }
            else if (scale == "FitToMargins")
            {
                pdfPrint.Scale = PdfPrint.ScaleTypes.FitToMargins;
            }
            else
            {
                pdfPrint.Scale = PdfPrint.ScaleTypes.ShrinkToMargins;
            }

            pdfPrint.PrinterName = printer.Name;

            PrinterSettings printerSettings = new PrinterSettings();

            // Only the two forced modes change duplex. Any other value leaves both objects at
            // their defaults.
            if (duplexMode == "Force Duplex")
            {
                pdfPrint.DuplexType = Duplex.Vertical;
                printerSettings.Duplex = Duplex.Vertical;
            }
            else if (duplexMode == "Force Simplex")
            {
                pdfPrint.DuplexType = Duplex.Simplex;
                printerSettings.Duplex = Duplex.Simplex;
            }

            // PrinterName must be set before GetPaperSource, because PaperSources lists the
            // sources of the named printer.
            printerSettings.PrinterName = printer.Name;

            if (!noTrayConfigured)
            {
                pdfPrint.PaperSource = GetPaperSource(printerSettings, tray.Name);
            }

            // Counted before the skip and Adobe branches, so this counts attempts rather than
            // completed prints.
            printedCount++;
            if (skipPrinting)
            {
						    logger.Info("Skipped printing " + localFile + " to TRAY: " + tray.Name);
                return true;
            }

            if (printWithAdobe)
            {
						    logger.Info("Printing With Adobe.");
                pdfPrint.PrintWithAdobe(localFile, printerSettings);
                // Returns true once PrintWithAdobe returns, with no status checked.
                return true;
            }

            PdfPrint.Status printResult = pdfPrint.Print(localFile);
            if (printResult == PdfPrint.Status.OK)
            {
				        logger.Info("PRINTED: " + localFile + " to TRAY: " + tray.Name);
                return true;
            }
						
				    string message = printResult.ToString();  
				    logger.Error(message + ": " + localFile + " to TRAY: " + tray.Name + "FAILED to print.");

            // The status name is compared as text. Only an INVALID_PDF status sends the DataDog
            // event email; other failures are only logged.
            if (message == "INVALID_PDF")
            {
                string summary = String.Format("Titanium Blizzard failed to download a valid PDF for {0} ({1}) in policy {2}.", deliverable.Name, deliverable.BriteCoreId, deliverable.PolicyNumber);
                mySendGrid.SendDataDogEventEmail("Print File Failure: Invalid or Missing PDF",summary, priority:EventPriority.normal, type: EventType.error);
            }

				    return false;
        }
        #endregion
    }
}
