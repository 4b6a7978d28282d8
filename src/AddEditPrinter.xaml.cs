/*
 * Backs a dialog for choosing an installed printer and storing its sorting options, then creating
 * its trays. The constructor loads the stored primary printer into the printer field and fills the
 * printer list from Printerator. Saving writes the printer through ClientConfig, then points
 * Printerator at the saved record and stores one tray per paper source it reports. The sorting
 * checkboxes are kept consistent by their Checked handlers, and Escape closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NLog;
using NLog.Config;
using NLog.Targets;
using Microsoft.Win32;
using System.Linq;
using System.Collections.Generic;
using Titanium_Blizzard.Sorting_Routing;
using System.Windows.Input;

namespace Titanium_Blizzard
{
    /// <summary>
    /// Interaction logic for AddEditPrinter.xaml
    /// </summary>
    public partial class AddEditPrinter : Window
    {
        /// <summary>
        /// Stored primary printer read in the constructor; null when none is configured, which
        /// SetPrinter and SetBriteCoreDocumentTypes both check.
        /// </summary>
        public Printer printer;
        public List<DeliverableType> deliverableTypes = new List<DeliverableType>();
        /// <summary>
        /// Shared with the tray window opened from configureTrays_Click, so the paper sources it
        /// loaded carry over.
        /// </summary>
        public Printerator myPrinterator = new Printerator();
        public List<Tray> trayList = new List<Tray>();
        public ClientConfig myClientConfig = new ClientConfig();

        public AddEditPrinter()
        {
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            InitializeComponent();
            this.PreviewKeyDown += HandleEsc;
            // Read before the list is filled so SetPrinter can later select this printer's name
            // among the entries SetPrinters adds.
            printer = myClientConfig.GetPrimaryPrinter();
            SetPrinters();
        }
        
        /// <summary>
        /// Refills the list from scratch so repeated calls do not duplicate names; with exactly one
        /// printer installed it is selected and its paper sources are loaded, so the user need not
        /// pick it.
        /// </summary>
        private void SetPrinters()
        {
            myPrinterator.InitializePrinters();
            printerList.Items.Clear();
            foreach (String printer in myPrinterator.printers)
            {
                printerList.Items.Add(printer);
            }
            if (printerList.Items.Count == 1)
            {
                printerList.SelectedIndex = 0;
                SetPaperSources();
            }
        }

        private void SetPaperSources()
        {
            // Reads the selected entry by index, so it only works once a row is selected;
            // SetPrinters calls it only after setting index 0.
            myPrinterator.printer = myClientConfig.GetPrinterByName(printerList.Items[printerList.SelectedIndex].ToString());
            myPrinterator.InitializePrinterSources();
        }

        private void printerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string selectedPrinterName = printerList.Items[printerList.SelectedIndex].ToString();
        }

        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        /// <summary>
        /// Uses this dialog's ClientConfig when a primary printer exists and it returns at least
        /// one type, and otherwise falls back to the types from Printerator's own ClientConfig.
        /// </summary>
        private void SetBriteCoreDocumentTypes()
        {
            if (printer != null)
            {
                deliverableTypes = myClientConfig.GetDeliverableTypes();
                if (deliverableTypes.Count() == 0)
                {
                    deliverableTypes = myPrinterator.myClientConfig.GetDeliverableTypes();
                }
            }            
            else
            {
                deliverableTypes = myPrinterator.myClientConfig.GetDeliverableTypes();
            }
        }

        /// <summary>
        /// Copies the stored printer's name and flags into the controls; does nothing when no
        /// primary printer was found.
        /// </summary>
        public void SetPrinter()
        {
            if (printer != null) {
                printerList.SelectedValue = printer.Name;
                defaultPrinter.IsChecked = printer.DefaultPrinter;
                sortByPolicyCheckbox.IsChecked = printer.SortByPolicy;
                roundRobin.IsChecked = printer.RoundRobinByPolicy;
                useDocumentTypeSorting.IsChecked = printer.UseDocumentTypeSorting;
		    }
        }

        /// <summary>
        /// With nothing selected SelectedIndex is -1 and the indexer fails before anything is
        /// written; savePrinterButton_Click catches that case as ArgumentOutOfRangeException.
        /// </summary>
        private Printer savePrinter()
        {
            string printerName = printerList.Items[printerList.SelectedIndex].ToString();
            var newPrinter = myClientConfig.SavePrinter(
                printerName,
                (bool)sortByPolicyCheckbox.IsChecked,
                (bool)roundRobin.IsChecked,
                (bool)defaultPrinter.IsChecked,
                (bool)useDocumentTypeSorting.IsChecked
            );
            // Printerator must point at the saved record before loading sources, because each tray
            // is stored under newPrinter.Id.
            myPrinterator.printer = newPrinter;
            myPrinterator.InitializePrinterSources();
            foreach (string source in myPrinterator.printerSources)
            {
                // Every source starts with both tray flags false; the tray window is where they
                // get configured.
                myClientConfig.SaveTray(source, newPrinter.Id, false, false);
            }
            return newPrinter;
        }

        private void savePrinterButton_Click(object sender, RoutedEventArgs e)
        {
            var logger = LogManager.GetCurrentClassLogger();
            try
            {
                var newPrinter = savePrinter();
                MessageBox.Show("Saved printer: " + newPrinter.Name);
                this.Close();
            }
            catch (ArgumentOutOfRangeException aoor)
            {
                logger.Error(aoor + " Probably no printer selected?");
                MessageBox.Show("There was an error just now. Did you forget to select a printer?");
            }
        }

        /// <summary>
        /// Saves the printer first so the tray window receives a stored record with an Id, instead
        /// of form values that have not been saved.
        /// </summary>
        private void configureTrays_Click(object sender, RoutedEventArgs e)
        {
            if (printerList.SelectedIndex == -1)
            {
                MessageBox.Show("Please select a printer to configure its trays.");
                return;
            }
            var newPrinter = savePrinter();
            var sortingRoutingWindow = new SortingRouting(newPrinter);
            sortingRoutingWindow.myPrinterator = myPrinterator;
            sortingRoutingWindow.ShowDialog();
        }

        /// <summary>
        /// Document type sorting excludes the other two modes, so checking it clears both policy
        /// sorting and round robin.
        /// </summary>
        private void useDocumentTypeSorting_Checked(object sender, RoutedEventArgs e)
        {
            if ((bool)useDocumentTypeSorting.IsChecked)
            {
                sortByPolicyCheckbox.IsChecked = false;
                roundRobin.IsChecked = false;
            }
        }

        private void sortByPolicyCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            if ((bool)sortByPolicyCheckbox.IsChecked)
            {
                // Guards against the checkbox field not being assigned yet when this handler runs.
                if (useDocumentTypeSorting != null)
                {
                    useDocumentTypeSorting.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Round robin works through policy sorting, so checking it also checks policy sorting,
        /// which in turn clears document type sorting.
        /// </summary>
        private void roundRobin_Checked(object sender, RoutedEventArgs e)
        {
            if ((bool)roundRobin.IsChecked) {
                if (useDocumentTypeSorting != null)
                {
                    useDocumentTypeSorting.IsChecked = false;
                }
                sortByPolicyCheckbox.IsChecked = true;
            }
        }
    }
}
