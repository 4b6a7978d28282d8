/*
 * Lists local files stored under a deliverable name and lets the user add or delete them through
 * ClientConfig. The grid is rebound from GetLocalFiles on load and after each add or delete.
 * Adding needs a non-blank name and a file picked in an open dialog; a null result from
 * SaveLocalFile is reported as the name already existing.
 */
using System;
using System.Windows;
using Microsoft.Win32;

namespace Titanium_Blizzard
{
    /// <summary>
    /// Interaction logic for LocalFileWindow.xaml
    /// </summary>
    public partial class LocalFileWindow : Window
    {
        public ClientConfig myClientConfig = new ClientConfig();

        public LocalFileWindow()
        {
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SetLocalFiles();
        }

        private void SetLocalFiles()
        {
            localFilesGrid.ItemsSource = myClientConfig.GetLocalFiles();
        }

        private void addLocalFileButton_Click(object sender, RoutedEventArgs e)
        {
            string name = localFileName.Text.Trim();
            // Trimming first means a name made only of spaces counts as empty.
            if (name == "")
            {
                MessageBox.Show("Please enter the name of the deliverable this file stands in for.");
                return;
            }
            OpenFileDialog openFileDialog = new OpenFileDialog()
            {
                Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*"
            };
            // ShowDialog returns a nullable bool, so a cancelled or null result saves nothing.
            if (openFileDialog.ShowDialog() == true)
            {
                LocalFile localFile = myClientConfig.SaveLocalFile(name, openFileDialog.FileName);
                if (localFile == null)
                {
                    MessageBox.Show("A local file named " + name + " already exists.");
                }
                // The name box is cleared and the grid refreshed even when the save was refused.
                localFileName.Clear();
                SetLocalFiles();
            }
        }

        private void deleteLocalFileButton_Click(object sender, RoutedEventArgs e)
        {
            // The cast gives null when nothing is selected, and the click then does nothing;
            // deletion goes by Id, not by name.
            LocalFile localFile = localFilesGrid.SelectedItem as LocalFile;
            if (localFile != null)
            {
                myClientConfig.DeleteLocalFile(localFile.Id);
                SetLocalFiles();
            }
        }
    }
}
