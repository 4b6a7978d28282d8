/*
 * Renders CHANGELOG.md from the application's base directory as HTML and shows it in the window's
 * browser control. The constructor does this at once, so each opening of the window writes
 * result.html again.
 */
using CommonMark;
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;

namespace Titanium_Blizzard
{
    /// <summary>
    /// Interaction logic for ChangeLog.xaml
    /// </summary>
    public partial class ChangeLog : Window
    {
        public ChangeLog()
        {
            InitializeComponent();
            ShowChangeNotes();
        }

        public void ShowChangeNotes()
        {
            string currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string FilePath = Path.Combine(currentDirectory, "result.html");
            using (var inputFile = new StreamReader(Path.Combine(currentDirectory, "CHANGELOG.md")))
            {
                // StreamWriter replaces any existing result.html, and the nested using blocks
                // close both files before the browser reads the output.
                using (var outputFile = new StreamWriter(FilePath))
                {
                    CommonMark.CommonMarkConverter.Convert(inputFile, outputFile);
                }
            }

            webBrowser1.Navigate(new Uri("file:///" + FilePath));
        }
    }
}
