using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SQLite;
using Xunit;

namespace Titanium_Blizzard.Tests
{
    public class PrintingTests : AppDataTest
    {
        private const string Declaration = "00000000-0000-0000-0000-000000000001";
        private const string Billing = "00000000-0000-0000-0000-000000000002";
        private const string Notice = "00000000-0000-0000-0000-000000000003";
        private readonly Printerator printerator;

        public PrintingTests()
        {
            StartBriteCore();
            printerator = new Printerator();
            // Every deliverable built below refers to this job's Id.
            printerator.printJob = config.SavePrintJob(true);
        }

        // The printer as Add Printer and Sorting & Routing leave it: a tray for each paper source, the named ones enabled.
        private Printer SetUpPrinter(params string[] enabledTrays)
        {
            Printer printer = config.SavePrinter(Queue, false, false, true, false);
            printerator.printer = printer;
            printerator.InitializePrinterSources();
            foreach (string source in printerator.printerSources)
            {
                // Each paper source gets a tray, but only the named ones are enabled.
                // SetUpPrinter() with no names leaves every tray disabled.
                config.SaveTray(source, printer.Id, enabledTrays.Contains(source));
            }
            return printer;
        }

        // A deliverable as GetDeliverables makes it from one of the stand-in's documents.
        private Deliverable AddDeliverable(string fileId, string policyNumber, string name, string fileType)
        {
            Deliverable deliverable = new Deliverable
            {
                ToPrint = true,
                Id = Guid.NewGuid(),
                BriteCoreId = new Guid(fileId),
                PrintJobId = printerator.printJob.Id,
                DateAdded = DateTime.Now,
                Name = name,
                PolicyNumber = policyNumber,
                FileType = fileType,
                SortOrder = printerator.deliverables.Count
            };
            printerator.deliverables.Add(deliverable);
            return deliverable;
        }

        // A tray's document type, as Sorting & Routing saves it.
        private void RouteTo(Tray tray, string deliverableType)
        {
            using (SQLiteConnection db = new SQLiteConnection(config.configFile))
            {
                // Inserts the routing row directly, enabled, for the named type's Id.
                db.Insert(new TrayDeliverableType { Id = Guid.NewGuid(), TrayId = tray.Id,
                    DeliverableTypeId = config.GetDeliverableTypeByName(deliverableType).Id, Enabled = true, DateAdded = DateTime.Now });
            }
        }

        private Deliverable StoredDeliverable(Deliverable deliverable)
        {
            using (SQLiteConnection db = new SQLiteConnection(config.configFile))
            {
                return db.Find<Deliverable>(deliverable.Id);
            }
        }

        private string PdfOf(Deliverable deliverable)
        {
            // The path where the downloaded PDF is expected, built from the policy number, the
            // deliverable's file name and its BriteCore id.
            return config.GetPDFName(deliverable.PolicyNumber, printerator.GetDeliverableFileName(deliverable), deliverable.BriteCoreId.ToString());
        }

        [Fact]
        public void DownloadedDeliverablesPrintOnTheQueueAndAreMarkedPrintedHereAndInBriteCore()
        {
            SetUpPrinter("Cassette");
            Deliverable declaration = AddDeliverable(Declaration, "10-2026-001", "Declaration 10-2026-001", "Declaration");
            Deliverable billing = AddDeliverable(Billing, "10-2026-001", "Renewal Billing Statement 10-2026-001", "Billing");
            Deliverable notice = AddDeliverable(Notice, "10-2026-002", "Notice of Cancellation 10-2026-002", "Form");
            notice.ToPrint = false;
            int jobsBefore = CupsJobCount();

            printerator.SaveDeliverables();
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "billing.pdf")), File.ReadAllBytes(PdfOf(billing)));
            Assert.True(File.Exists(PdfOf(declaration)));
            Assert.False(File.Exists(PdfOf(notice)));
            Assert.True(StoredDeliverable(billing).Downloaded);

            Assert.True(printerator.PrintFiles());
            // Two jobs are expected, the declaration and the billing statement, and printedFileIds
            // holds their ids in print order.
            Assert.Equal(jobsBefore + 2, CupsJobCount());
            Assert.Equal("Cassette", printerator.tray.Name);
            Assert.True(StoredDeliverable(declaration).Printed);
            Assert.Equal(new[] { Declaration, Billing }, printerator.printedFileIds);

            printerator.MarkAsPrinted(printerator.printedFileIds);
            // After marking, getToBePrinted (with reprint off) returns only the notice.
            Assert.Equal(new[] { Notice }, FileIdsToBePrinted());
        }

        [Fact]
        public void LocalFileStandsInForTheDeliverableOfItsName()
        {
            SetUpPrinter("Cassette");
            string localPdf = Path.Combine(appData, "local.pdf");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "notice.pdf"), localPdf);
            Deliverable deliverable = AddDeliverable(Guid.NewGuid().ToString(), "10-2026-009", "Local Notice", "Form");
            // The local file is registered under the same name GetDeliverableFileName gives the
            // deliverable.
            config.SaveLocalFile(printerator.GetDeliverableFileName(deliverable), localPdf);
            // Even with deleting after printing turned on, the test expects the user's local file
            // to remain.
            config.SaveSetting("deleteAppRoamingFilesAfterPrinting", "True");
            int jobsBefore = CupsJobCount();

            printerator.SaveDeliverable(0);
            // SaveDeliverable(0) finds the local file and leaves nothing at the download path.
            Assert.False(File.Exists(PdfOf(deliverable)));
            Assert.True(printerator.PrintFile(deliverable));
            Assert.Equal(jobsBefore + 1, CupsJobCount());
            Assert.True(File.Exists(localPdf));
        }

        [Fact]
        public void FileThatIsNotAPdfFailsAndStopsPrinting()
        {
            SetUpPrinter("Cassette");
            Deliverable broken = AddDeliverable(Guid.NewGuid().ToString(), "10-2026-001", "Broken", "Declaration");
            // The next deliverable could be downloaded and printed, so its untouched ToPrint and
            // the empty actuallyPrinted show that printing stopped at the first failure.
            Deliverable next = AddDeliverable(Declaration, "10-2026-002", "Declaration 10-2026-001", "Declaration");
            string notPdf = Path.Combine(appData, "broken.pdf");
            // HTML saved under a .pdf name fails the header check in PdfPrint, so no CUPS job is
            // made.
            File.WriteAllText(notPdf, "<html>Internal Server Error</html>");
            config.SaveLocalFile("Broken", notPdf);
            printerator.SaveDeliverables();
            int jobsBefore = CupsJobCount();

            Assert.False(printerator.PrintFiles());
            Assert.Equal(jobsBefore, CupsJobCount());
            Assert.Equal(new[] { broken }, printerator.didNotPrint);
            Assert.True(next.ToPrint);
            Assert.Empty(printerator.actuallyPrinted);
        }

        [Fact]
        public void SkipPrintingMarksPrintedWithoutAJob()
        {
            SetUpPrinter("Cassette");
            // With both skips on, the missing notice is never downloaded yet is still marked
            // printed, no job reaches CUPS, and both deliverables count as actually printed.
            config.SaveSetting("SkipPrinting", "True");
            config.SaveSetting("SkipDownloading", "True");
            Deliverable missing = AddDeliverable(Notice, "10-2026-002", "Notice of Cancellation 10-2026-002", "Form");
            Deliverable downloaded = AddDeliverable(Declaration, "10-2026-001", "Declaration 10-2026-001", "Declaration");
            // The copy stands in for a file downloaded earlier.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "declaration.pdf"), PdfOf(downloaded));
            printerator.SaveDeliverables();
            int jobsBefore = CupsJobCount();

            Assert.True(printerator.PrintFiles());
            Assert.Equal(jobsBefore, CupsJobCount());
            Assert.True(StoredDeliverable(missing).Printed);
            Assert.Equal(2, printerator.actuallyPrinted.Count);
        }

        /// <summary>
        /// Trays by mode, for a Declaration, a Form, an unknown type and a Declaration of a third
        /// policy. By policy, the same policy keeps its tray and the next policy moves on. By
        /// document, every print moves on to the next tray, wrapping after three. With routing, the
        /// Declarations go to Manual Feed; in the first routing case the Form and the unknown type
        /// take Cassette and then Printer Default, and in the second, with Printer Default
        /// disabled, both take Cassette. With no enabled tray, each print reports Dummy Tray.
        /// </summary>
        [Theory]
        [InlineData("policy", "Cassette,Cassette,Manual Feed,Printer Default")]
        [InlineData("document", "Cassette,Manual Feed,Printer Default,Cassette")]
        [InlineData("routing", "Manual Feed,Cassette,Printer Default,Manual Feed")]
        [InlineData("routing, every tray routed", "Manual Feed,Cassette,Cassette,Manual Feed")]
        [InlineData("one tray", "Cassette,Cassette,Cassette,Cassette")]
        [InlineData("no tray", "Dummy Tray,Dummy Tray,Dummy Tray,Dummy Tray")]
        public void PrintPicksTheTray(string routing, string expectedTrays)
        {
            Printer printer = routing == "one tray" ? SetUpPrinter("Cassette")
                : routing == "no tray" ? SetUpPrinter()
                : routing == "routing, every tray routed" ? SetUpPrinter("Cassette", "Manual Feed")
                : SetUpPrinter("Printer Default", "Cassette", "Manual Feed");
            // SkipPrinting lets Print choose a tray without making a CUPS job, so "unused.pdf" is
            // never read.
            config.SaveSetting("SkipPrinting", "True");
            using (SQLiteConnection db = new SQLiteConnection(config.configFile))
            {
                // Only one mode is switched on per case. StartsWith("routing") covers both routing
                // cases, and the Id is passed as a string.
                db.Execute("UPDATE Printer SET RoundRobinByPolicy = ?, RoundRobinByDocument = ?, UseDocumentTypeRouting = ? WHERE Id = ?",
                    routing == "policy", routing == "document", routing.StartsWith("routing"), printer.Id.ToString());
            }
            RouteTo(config.GetTrayByName("Manual Feed", printer), "Declaration");
            if (routing == "routing, every tray routed")
            {
                RouteTo(config.GetTrayByName("Cassette", printer), "Form");
            }
            // Another printer's routing, which this printer doesn't follow.
            RouteTo(config.SaveTray("Tray 1", config.SavePrinter("Other", false, false, false, false).Id, true), "Form");
            List<Deliverable> deliverables = new List<Deliverable>
            {
                AddDeliverable(Declaration, "10-2026-001", "Declaration", "Declaration"),
                AddDeliverable(Billing, "10-2026-001", "Billing", "Form"),
                AddDeliverable(Notice, "10-2026-002", "Notice", "No Such Type"),
                AddDeliverable(Declaration, "10-2026-003", "Declaration", "Declaration")
            };

            List<string> trays = new List<string>();
            foreach (Deliverable deliverable in deliverables)
            {
                Assert.True(printerator.Print("unused.pdf", deliverable));
                trays.Add(printerator.tray.Name);
            }
            Assert.Equal(expectedTrays, string.Join(",", trays));
        }
    }
}
