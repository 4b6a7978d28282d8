/*
 * Lets a user view and edit client settings and the printer list, reading and writing both through
 * a ClientConfig instance. On load, the BriteCore URL and API key fill their text boxes, every
 * other setting goes into an editable grid, and the printer list is bound. Saving writes each grid
 * row back, then the two text boxes. Adding, editing or removing a printer reloads the list
 * afterwards so it shows what ClientConfig now holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Titanium_Blizzard
{
    /// <summary>
    /// Interaction logic for ConfigurationWindow.xaml
    /// </summary>
    public partial class ConfigurationWindow : Window
    {
        public Printerator myPrinterator = new Printerator();
        public ClientConfig myClientConfig = new ClientConfig();

        public ConfigurationWindow()
        {
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            briteCoreURL.Text = myClientConfig.GetSettingValue("BriteCoreURL");
            briteCoreAPIKey.Text = myClientConfig.GetSettingValue("BriteCoreAPIKey");
            // Only BriteCoreURL is filtered out, so BriteCoreAPIKey shows both in its text box and
            // as a grid row; ToList gives the grid a fixed list to bind.
            settingsGrid.ItemsSource = myClientConfig.GetSettings().Where(s => s.Key != "BriteCoreURL").ToList();
            SetPrinters();
        }

        private void SetPrinters()
        {
            printerListBox.ItemsSource = myClientConfig.GetPrinters();
        }

        private void saveSettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Pushes a cell still being edited into its Setting before the loop reads values, so
            // the last typed change is not lost.
            settingsGrid.CommitEdit();
            foreach (Setting setting in settingsGrid.ItemsSource)
            {
                myClientConfig.SaveSetting(setting.Key, setting.Value, true);
            }
            // These run after the grid loop, so for BriteCoreAPIKey the text box value overwrites
            // whatever the grid row held.
            myClientConfig.SaveSetting("BriteCoreURL", briteCoreURL.Text.Trim(), true);
            myClientConfig.SaveSetting("BriteCoreAPIKey", briteCoreAPIKey.Text.Trim(), true);
            MessageBox.Show("Settings saved.");
        }

        private void addPrinterButton_Click(object sender, RoutedEventArgs e)
        {
            AddEditPrinter addEditPrinter = new AddEditPrinter();
            // ShowDialog blocks until the dialog closes, so the list is reloaded only after any
            // add has finished.
            addEditPrinter.ShowDialog();
            SetPrinters();
        }

        private void editPrinterButton_Click(object sender, RoutedEventArgs e)
        {
            if (printerListBox.SelectedItem == null)
            {
                MessageBox.Show("Please select a printer to edit.");
                return;
            }
            AddEditPrinter addEditPrinter = new AddEditPrinter();
            // The printer is found by the list item's display text, which must match a stored
            // printer name; SetPrinter has to run after this assignment and before ShowDialog.
            addEditPrinter.printer = myClientConfig.GetPrinterByName(printerListBox.SelectedItem.ToString());
            addEditPrinter.SetPrinter();
            addEditPrinter.ShowDialog();
            SetPrinters();
        }

        private void removePrinterButton_Click(object sender, RoutedEventArgs e)
        {
            if (printerListBox.SelectedItem == null)
            {
                MessageBox.Show("Please select a printer to remove.");
                return;
            }
            // Removal uses the same display text as the lookup key.
            myClientConfig.RemovePrinter(printerListBox.SelectedItem.ToString());
            SetPrinters();
        }

        private void getBatchLabelsButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(myClientConfig.GetBatchLabels());
        }
    }
}
