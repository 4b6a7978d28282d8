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
            string currentDirectory = System.IO.Directory.GetCurrentDirectory();
            string FilePath = string.Format("{0}/result.html",currentDirectory);
            using (var inputFile = new StreamReader("CHANGELOG.md"))
            {
                using (var outputFile = new StreamWriter(FilePath))
                {
                    CommonMark.CommonMarkConverter.Convert(inputFile, outputFile);
                }
            }

            webBrowser1.Navigate(new Uri("file:///" + FilePath));
        }
    }
}
