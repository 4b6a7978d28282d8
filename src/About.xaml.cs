/*
 * A WPF window that shows the running version and has buttons to email the config file or the log,
 * send a Print Hawk email, and open the change log. Each send handler calls one helper and reports
 * its boolean result in a message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Titanium_Blizzard
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        /// <summary>
        /// Field initializers run for each window, so every About window gets its own config and
        /// mail helper instances.
        /// </summary>
        public ClientConfig myClientConfig = new ClientConfig();
        public SendGrid mySendGrid = new SendGrid();
        public About()
        {
            InitializeComponent();
            VersionLabel.Content = string.Format("Version: {0}", myClientConfig.GetRunningVersion());
        }

        private void SendConfigFile_Click(object sender, RoutedEventArgs e)
        {
            bool configSent = mySendGrid.SendConfigEmail();

            if (configSent)
            {
                MessageBox.Show("Config file sent!");
            }
            else
            {
                MessageBox.Show("Config file NOT sent!");
            }
        }

        private void SendLogFile_Click(object sender, RoutedEventArgs e)
        {
            bool logSent = mySendGrid.SendLogEmail();

            if (logSent)
            {
                MessageBox.Show("Log file sent!");
            }
            else
            {
                MessageBox.Show("Log file NOT sent!");
            }
        }

        private void SendPrintHawk_Click(object sender, RoutedEventArgs e)
        {
            Printerator myPrinterator = new Printerator();
            myClientConfig.LogIt("Sending BriteCore Print Hawk email","info");
            // Only success is reported; when the send returns false, the user sees no message.
            if (myPrinterator.SendPrintHawkEmail())
            {
                MessageBox.Show("Print Hawk sent!");
            }
        }

        private void showChangeLogButton_Click(object sender, RoutedEventArgs e)
        {
            ChangeLog ChangeLogWindow = new ChangeLog();
            // ShowDialog blocks this handler until the change log window is closed.
            ChangeLogWindow.ShowDialog();
        }
    }
}
