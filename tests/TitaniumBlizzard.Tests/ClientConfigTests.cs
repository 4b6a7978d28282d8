/*
 * Tests ClientConfig's own database work: seeding and seeding again, adding, editing and removing
 * printers with their trays and the primary-printer rule, and local-file records kept by name. The
 * printer test reads the CUPS queue through Printerator, so that queue must exist with Cassette
 * and Manual Feed paper sources.
 */
using System.Linq;
using Xunit;

namespace Titanium_Blizzard.Tests
{
    public class ClientConfigTests : AppDataTest
    {
        [Fact]
        public void CreateDBSeedsTypesAndSettingsAndKeepsSavedSettingsWhenRunAgain()
        {
            // The ten seeded types, in the order GetDeliverableTypes returns them.
            Assert.Equal(new[] { "Declaration", "Amended Billing Statement", "Combined Billing Statement", "Initial Billing Statement",
                "Installment Billing Statement", "Renewal Billing Statement", "Notice of Reinstatement",
                "Notice of Cancellation Non-Payment of Premium", "Pre-Authorized Payment Schedule", "Form" },
                config.GetDeliverableTypes().Select(t => t.Name));
            Assert.Equal(20, config.GetSettings().Count);
            Assert.Equal("3:00", config.GetSettingValue("StartPrintingTime"));

            config.SaveSetting("StartPrintingTime", "5:30");
            // The second CreateDB restores this setting (AutoPrint reads True again) but keeps
            // StartPrintingTime at 5:30, which was saved without the third argument. Neither run
            // adds types or settings: the counts stay at 10 and 20.
            config.SaveSetting("AutoPrint", "False", false);
            config.CreateDB();

            Assert.Equal("5:30", config.GetSettingValue("StartPrintingTime"));
            Assert.Equal("True", config.GetSettingValue("AutoPrint"));
            Assert.Equal(10, config.GetDeliverableTypes().Count);
            Assert.Equal(20, config.GetSettings().Count);
        }

        [Fact]
        public void PrintersAreAddedEditedAndRemovedWithTheirTrays()
        {
            // Add Printer, as AddEditPrinter saves it: the printer, then a tray for each of its paper sources.
            Printerator printerator = new Printerator();
            printerator.InitializePrinters();
            Assert.Contains(Queue, printerator.printers);
            Printer first = config.SavePrinter(Queue, false, false, true, false);
            printerator.printer = first;
            printerator.InitializePrinterSources();
            Assert.Contains("Cassette", printerator.printerSources);
            Assert.Contains("Manual Feed", printerator.printerSources);
            foreach (string source in printerator.printerSources)
            {
                config.SaveTray(source, first.Id, false, false);
            }
            Printer second = config.SavePrinter("Second", true, true, true, false);
            config.SaveTray("Tray 1", second.Id, true);

            // Second comes first although it was added later, so the list is not in insertion
            // order.
            Assert.Equal(new[] { "Second", Queue }, config.GetPrinters());
            Assert.Equal(second.Id, config.GetPrimaryPrinter().Id);

            // Saving under an existing name edits that printer and keeps its Id. Here the edit
            // also moves the primary role from Second to the queue.
            Printer edited = config.SavePrinter(Queue, false, false, true, true);
            Assert.Equal(first.Id, edited.Id);
            Assert.True(config.GetPrinterByName(Queue).UseDocumentTypeSorting);
            Assert.False(config.GetPrinterByName("Second").DefaultPrinter);
            Assert.Equal(Queue, config.GetPrimaryPrinter().Name);

            // Removing a printer also removes its trays and leaves the other printer's tray alone.
            // The primary role falls back to the remaining printer, and with no printers left
            // GetPrimaryPrinter gives null.
            config.RemovePrinter(Queue);
            Assert.Empty(config.GetTrays(first, true));
            Assert.Single(config.GetTrays(second, true));
            Assert.Equal("Second", config.GetPrimaryPrinter().Name);

            config.RemovePrinter("Second");
            Assert.Empty(config.GetTrays(second, true));
            Assert.Null(config.GetPrimaryPrinter());
        }

        [Fact]
        public void LocalFileIsAddedRefusedUnderTheSameNameFoundAndDeleted()
        {
            LocalFile saved = config.SaveLocalFile("Declaration 10-2026-001", "/tmp/declaration.pdf");

            // A second file under the same name is refused with null, and the first path stays
            // stored.
            Assert.Null(config.SaveLocalFile("Declaration 10-2026-001", "/tmp/other.pdf"));
            Assert.Equal("/tmp/declaration.pdf", config.GetLocalFileByName("Declaration 10-2026-001").Path);
            Assert.Single(config.GetLocalFiles());

            config.DeleteLocalFile(saved.Id);
            Assert.Null(config.GetLocalFileByName("Declaration 10-2026-001"));
            Assert.Empty(config.GetLocalFiles());
        }
    }
}
