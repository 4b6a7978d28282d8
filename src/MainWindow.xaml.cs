/*
 * Runs a tray-resident WPF window that fetches a list of deliverable documents, shows them in the
 * FilesToBePrinted grid, and saves and prints the checked ones on a background thread. The
 * constructor allows only one running instance, creates the application data folders, builds the
 * tray icon and its menu, reads settings and starts a Quartz scheduler that runs AutoPrint every 5
 * minutes and CleanUp every 6 hours. The Retrieve, Retrieve-and-Print and Print buttons each start
 * a worker thread that runs ProcessPrinting with different flags, and that method changes controls
 * only through Dispatcher.Invoke. The `thread` field, the shared `myPrinterator` (its deliverables
 * list and current print job) and the grid's ItemsSource are the state these handlers share.
 * Closing the window only minimizes it, so the process ends only through ExitTitaniumBlizzard.
 */
using CommonMark;
using NLog;
using PdfPrintingNet;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Quartz;
using Quartz.Impl;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.ServiceProcess;

namespace Titanium_Blizzard
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tray icon shown for the whole life of the process. Its balloon tips announce startup,
        /// that the app is still running after a close, and finished print jobs.
        /// </summary>
        private System.Windows.Forms.NotifyIcon MyNotifyIcon;
        System.Windows.Forms.ContextMenu contextMenu;
        System.Windows.Forms.MenuItem aboutMenuItem;
        System.Windows.Forms.MenuItem configureMenuItem;
        System.Windows.Forms.MenuItem localFilesMenuItem;
        System.Windows.Forms.MenuItem closeMenuItem;
        /// <summary>
        /// Worker thread that runs ProcessPrinting. It stays null until the first job starts. The
        /// three start handlers check IsAlive to refuse a second job while one is running, and
        /// Cancel and exit abort it.
        /// </summary>
        Thread thread;
        public ObservableCollection<Deliverable> Deliverables { get; set; }
        /// <summary>
        /// Holds the deliverables list and current print job that ProcessPrinting works on. The
        /// same instance is passed to ConfigurationWindow, so changes made there are seen here.
        /// </summary>
        public Printerator myPrinterator = new Printerator();
        /// <summary>
        /// Settings and database helper. The same instance is handed to every child window this
        /// class opens.
        /// </summary>
        public ClientConfig myClientConfig = new ClientConfig();
        /// <summary>
        /// Set to this instance in the constructor, so other code can reach the window through a
        /// static reference.
        /// </summary>
        public static MainWindow AppWindow;
        /// <summary>
        /// Kept so that ExitTitaniumBlizzard can shut the scheduler down.
        /// </summary>
        private IScheduler scheduler;
        
        /// <summary>
        /// Set from GetPrimaryPrinter by the retrieve handlers. A null result means no default
        /// printer is configured, and the job is refused.
        /// </summary>
        private Printer printer;

        public MainWindow()
        {
            // Single-instance check: the process name is the entry assembly's file name without
            // its extension, so "App.exe" gives "App". A count above one includes this process,
            // which means another copy is already running, so this one shows a message and kills
            // itself.
            String pname = System.IO.Path.GetFileNameWithoutExtension(
            System.Reflection.Assembly.GetEntryAssembly().Location);
            Process[] p = System.Diagnostics.Process.GetProcessesByName(pname);
            if (p.Count() > 1)
            {
                MessageBox.Show(Titanium_Blizzard.Properties.Settings.Default.ApplicationName + " is already running. Closing this instance.");
                Process.GetCurrentProcess().Kill();
            }

            myClientConfig.LogIt(Titanium_Blizzard.Properties.Settings.Default.ApplicationName + " is starting.", "info");
            AppWindow = this;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Creates the application folder under the roaming AppData path, then its "files"
            // subfolder and the temp folder. Directory.CreateDirectory does nothing when a folder
            // already exists, so this is harmless on later runs.
            System.IO.Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Titanium Blizzard"));
            string filesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Titanium Blizzard", "files");
            Directory.CreateDirectory(filesPath);
            string tempPath = myClientConfig.GetTempDirectoryPath();
            Directory.CreateDirectory(tempPath);
            // The icon file is loaded from the application's base directory, not from the working
            // directory.
            MyNotifyIcon = new System.Windows.Forms.NotifyIcon
            {
                Icon = new System.Drawing.Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "weather_snow.ico")),
                Visible = true
            };
            
            MyNotifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(MyNotifyIcon_MouseDoubleClick);

            // The window starts minimized. Double-clicking the tray icon maximizes it.
            WindowState = System.Windows.WindowState.Minimized;
            ShowInTaskbar = true;

            // Create the tray menu.
            contextMenu = new System.Windows.Forms.ContextMenu();
            // Tray menu items. Their Index values below fix the order: About, Configure, Manage
            // Local Files, Exit.
            aboutMenuItem = new System.Windows.Forms.MenuItem();
            configureMenuItem = new System.Windows.Forms.MenuItem();
            localFilesMenuItem = new System.Windows.Forms.MenuItem();
            closeMenuItem = new System.Windows.Forms.MenuItem();

            // Initialize contextMenu.
            contextMenu.MenuItems.AddRange(
                        new System.Windows.Forms.MenuItem[] { aboutMenuItem, configureMenuItem, localFilesMenuItem, closeMenuItem });

            // Initialize aboutMenuItem.
            aboutMenuItem.Index = 0;
            // The ampersand marks the keyboard access letter for the Windows Forms menu item.
            aboutMenuItem.Text = "A&bout Titanium Blizzard";
            aboutMenuItem.Click += new System.EventHandler(this.AboutMenuItem_Click);

            // Initialize configureMenuItem.
            configureMenuItem.Index = 1;
            configureMenuItem.Text = "C&onfigure Titanium Blizzard";
            configureMenuItem.Click += new System.EventHandler(this.ConfigureMenuItem_Click);

            // Initialize localFilesMenuItem.
            localFilesMenuItem.Index = 2;
            localFilesMenuItem.Text = "M&anage Local Files";
            localFilesMenuItem.Click += new System.EventHandler(this.LocalFileMenuItem_Click);

            // Initialize closeMenuItem.
            closeMenuItem.Index = 3;
            closeMenuItem.Text = "E&xit Titanium Blizzard";
            closeMenuItem.Click += new System.EventHandler(this.CloseMenuItem_Click);
            // The Windows Forms ContextMenu appears when the tray icon is right-clicked, which the
            // balloon text below also tells the user.
            MyNotifyIcon.ContextMenu = contextMenu;

            MyNotifyIcon.BalloonTipTitle = Titanium_Blizzard.Properties.Settings.Default.ApplicationName;
            MyNotifyIcon.BalloonTipText = Titanium_Blizzard.Properties.Settings.Default.ApplicationName + " is running in the background. To view, please double click this icon.";
            // The argument is the balloon timeout in milliseconds.
            MyNotifyIcon.ShowBalloonTip(400);

            // CreateDB runs before InitializeComponent and before the settings lookups further
            // down.
            myClientConfig.CreateDB();
            InitializeComponent();
            myClientConfig.DisplayChangeLogIfUpdated();
            // The from-date defaults to yesterday. The to-date is not set here.
            FromDate.SelectedDate = DateTime.Now.AddDays(-1);
            FilesToBePrinted.CanUserAddRows = false;
            // SendGrid credentials are fetched only when the API key setting is neither null nor
            // empty.
            String briteCoreAPIKey = myClientConfig.GetSettingValue("BriteCoreAPIKey");
            
            if (briteCoreAPIKey != null && !briteCoreAPIKey.Equals(""))
            {
                myClientConfig.GetSendGridCredentials(true);
            }

            // PreviewKeyDown tunnels from the window down to the focused control, so F12 reaches
            // HandleF12 and exits the app whichever control has focus.
            PreviewKeyDown += new KeyEventHandler(HandleF12);
            // Convert.ToBoolean on a string gives false for null, parses "True" or "False" in any
            // letter case, and throws FormatException for any other text.
            bool LockOnRun = Convert.ToBoolean(myClientConfig.GetSettingValue("LockOnRun"));
            if (LockOnRun)
            {
                // Locks the Windows session through rundll32 calling user32's LockWorkStation. The
                // application keeps running behind the lock screen.
                System.Diagnostics.Process.Start("C:\\WINDOWS\\system32\\rundll32.exe", "user32.dll,LockWorkStation");
            }

            try
            {
                myClientConfig.LogIt("Trying to start scheduler.", "info");
                // The Quartz API is asynchronous. Here each call is blocked on with
                // GetAwaiter().GetResult(), so the constructor finishes only after the scheduler
                // is running and both jobs are scheduled.
                scheduler = StdSchedulerFactory.GetDefaultScheduler().GetAwaiter().GetResult();
                // and start it off
                scheduler.Start().GetAwaiter().GetResult();
                // define the job and tie it to our AutoPrint class
                IJobDetail autoPrintJob = JobBuilder.Create<AutoPrint>()
                   .WithIdentity("autoPrint", "group1")
                    .Build();
                // define the job and tie it to our CleanUp class
                IJobDetail cleanUpJob = JobBuilder.Create<CleanUp>()
                    .WithIdentity("cleanUp", "group2")
                 .Build();
                // Trigger the job to run now, and then every 5 minutes
                ITrigger fiveMinTrigger = TriggerBuilder.Create()
                   .WithIdentity("fiveMinTrigger", "group1")
                   .StartNow()
                   .WithSimpleSchedule(x => x
                        .WithIntervalInMinutes(5)
                       .RepeatForever())
                   .Build();
                // Trigger the job to run now, and then every 6 hours
                ITrigger sixHourTrigger = TriggerBuilder.Create()
                   .WithIdentity("sixHourTrigger", "group2")
                   .StartNow()
                   .WithSimpleSchedule(x => x
                        .WithIntervalInHours(6)
                       .RepeatForever())
                   .Build();
                // Tell quartz to schedule the jobs using their triggers
                scheduler.ScheduleJob(autoPrintJob, fiveMinTrigger).GetAwaiter().GetResult();
                // Both triggers use StartNow, so the auto-print job and the cleanup job each run
                // once right after scheduling, then repeat every 5 minutes and every 6 hours for
                // as long as the scheduler runs.
                scheduler.ScheduleJob(cleanUpJob, sixHourTrigger).GetAwaiter().GetResult();
            }
            catch (SchedulerException se)
            {
                // Only SchedulerException is caught. The window still opens, but without scheduled
                // jobs, and the error goes to the log.
                myClientConfig.LogIt("ERROR starting scheduler", "error");
                myClientConfig.LogIt(se.ToString(), "error");
            }
        }

        /// <summary>
        /// Aborts any running worker, shuts the scheduler down and kills the process. A normal
        /// window close would not end the app, because MainWindow_Closing cancels every close.
        /// </summary>
        private void ExitTitaniumBlizzard()
        {
            if (thread != null)
            {
                thread.Abort();
            }
            scheduler.Shutdown();
            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Opens the configuration window modally with the same Printerator and ClientConfig
        /// instances, so settings changed there apply to this window's next job. ShowDialog returns
        /// only after the dialog has closed.
        /// </summary>
        private void ConfigureTitaniumBlizzard()
        {
            ConfigurationWindow cw = new ConfigurationWindow()
            {
                myPrinterator = myPrinterator,
                myClientConfig = myClientConfig
            };
           cw.ShowDialog();
            while (cw.IsVisible)
                ;
        }

        /// <summary>
        /// Opens the local file window modally, sharing this window's ClientConfig instance.
        /// </summary>
        private void LocalFileManager()
        {
            LocalFileWindow lfw = new LocalFileWindow()
            {

                myClientConfig = myClientConfig
            };
            lfw.ShowDialog();
            while (lfw.IsVisible)
                ;
        }
        /// <summary>
        /// Opens the About window modally, sharing this window's ClientConfig instance.
        /// </summary>
        private void AboutTitaniumBlizzard()
        {
            About aboutWindow = new About()
            {
                myClientConfig = myClientConfig
            };
           aboutWindow.ShowDialog();
            while (aboutWindow.IsVisible)
                ;
        }

        /// <summary>
        /// The tray menu handlers and the window's button handlers call the same helper methods, so
        /// both entry points behave alike.
        /// </summary>
        private void AboutMenuItem_Click(Object Sender, EventArgs e)
        {
            AboutTitaniumBlizzard();
        }

        private void ConfigureMenuItem_Click(Object Sender, EventArgs e)
        {
            ConfigureTitaniumBlizzard();
        }

        private void LocalFileMenuItem_Click(Object Sender, EventArgs e)
        {
           LocalFileManager();
        }

        private void CloseMenuItem_Click(Object Sender, EventArgs e)
        {
            ExitTitaniumBlizzard();
        }

        /// <summary>
        /// Cancels every close request. The window is minimized instead and a balloon tip points to
        /// the tray icon. The only ways out are the tray Exit item, the Exit button and F12.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MyNotifyIcon.BalloonTipTitle = Titanium_Blizzard.Properties.Settings.Default.ApplicationName;
            MyNotifyIcon.BalloonTipText = Titanium_Blizzard.Properties.Settings.Default.ApplicationName + " is still running. Right click this icon if you wish to exit the application.";
            MyNotifyIcon.ShowBalloonTip(400);
            WindowState = System.Windows.WindowState.Minimized;
            ShowInTaskbar = true;
            e.Cancel = true;
        }

        /// <summary>
        /// Double-clicking the tray icon restores the window to full size.
        /// </summary>
        private void MyNotifyIcon_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            WindowState = System.Windows.WindowState.Maximized;
            ShowInTaskbar = true;
        }

        /// <summary>
        /// Resets the progress bar, its label, the include-printed box and the policy number field
        /// after a job. It touches controls directly, so ProcessPrinting calls it through
        /// Dispatcher.Invoke. Any exception from the grid refresh is discarded.
        /// </summary>
        public void NotifyFinishedPrintJob()
        {
            MyNotifyIcon.BalloonTipText = "Print job finished!";
            MyNotifyIcon.ShowBalloonTip(400);
            PrintProgressBar.Value = 0;
            PrintProgressLabel.Content = "Printing Progress";
            IncludePrinted.IsChecked = false;
            PolicyNumber.Clear();
            try
            {
                FilesToBePrinted.Items.Refresh();
            }
            catch { }
            
        }

        /// <summary>
        /// Runs on the worker thread. Each control change is sent through Dispatcher.Invoke, which
        /// waits until the UI thread has run it. A non-null existingDeliverables skips fetching
        /// (the Print button). Otherwise the list is fetched for the date range, policy number and
        /// include-printed flag. With onlyRetrieve the list is only shown. Otherwise each checked
        /// deliverable is saved, then printed, then marked as printed (if the setting allows), and
        /// emails are sent.
        /// </summary>
        public void ProcessPrinting(PrintJob printJob, String fromDate, String toDate, Boolean reprint = false, List<Deliverable> existingDeliverables = null, Boolean onlyRetrieve = false, String policyNumber = null, Boolean includePrinted = false)
        {
            // Both settings are read again for every job, so configuration changes take effect on
            // the next run.
            bool skipDownloading = Convert.ToBoolean(myClientConfig.GetSettingValue("SkipDownloading"));
            bool markAsPrinted = Convert.ToBoolean(myClientConfig.GetSettingValue("MarkAsPrinted"));
            int fileCount = 0;
            myPrinterator.printJob = printJob;

            Dispatcher.Invoke(() => PrintProgressBar.Value = 5);
            if (existingDeliverables != null)
            {
                myPrinterator.deliverables = existingDeliverables;
            }
            else
            {
                Dispatcher.Invoke(() => PrintProgressLabel.Content = "Contacting the BriteCore server to get a document list.");
                myPrinterator.GetDeliverables(fromDate, toDate, includePrinted, policyNumber);
            }
            // fileCount is the number the Printerator reports as to-print. It can be smaller than
            // the list length and sets the progress bar ranges below.
            fileCount = myPrinterator.NumberOfDeliverablesToPrint();
            // RemoveColumns runs before and after the ItemsSource change, so the columns present
            // for the new source are hidden by header name again.
            Dispatcher.Invoke(new Action(() => RemoveColumns()));
            Dispatcher.Invoke(new Action(() => FilesToBePrinted.ItemsSource = myPrinterator.deliverables));
            Dispatcher.Invoke(new Action(() => RemoveColumns()));
            Dispatcher.Invoke(new Action(() => FilesToBePrinted.Items.Refresh()));
            Dispatcher.Invoke(() => filesChecked.Content = String.Format("Files: {0}", fileCount));

            // With nothing returned, the print job record is deleted when the Printerator reports
            // processing unfinished, and marked complete otherwise. The UI is then reset.
            if (myPrinterator.deliverables.Count == 0)
            {
                if (!myPrinterator.processingFinished)
                {
                    myClientConfig.LogIt("Processing not complete. Deleting Print Job.", "info");
                    myClientConfig.DeletePrintJob(printJob.Id);
                }
                else
                {
                    myClientConfig.LogIt("Processing complete. Marking Print Job Completed.", "info");
                    myPrinterator.printJob = myClientConfig.MarkPrintJobComplete(printJob.Id);
                }
                Dispatcher.Invoke(new Action(() => NotifyFinishedPrintJob()));
            }
            else
            {
                // Only a freshly fetched list is sorted. A list passed in from the Print button
                // keeps the order the grid showed.
                if(existingDeliverables == null)
                {
                    Dispatcher.Invoke(new Action(() => DefaultSort()));
                }
                // Retrieve-only mode: the list stays in the grid and the form is reset. Nothing is
                // downloaded, printed or marked.
                if (onlyRetrieve)
                {
                    Dispatcher.Invoke(() => PrintProgressBar.Value = 0);
                    Dispatcher.Invoke(() => PrintProgressLabel.Content = "Printing Progress");
                    Dispatcher.Invoke(new Action(() => RemoveColumns()));
                    Dispatcher.Invoke(() => IncludePrinted.IsChecked = false);
                    Dispatcher.Invoke(new Action(() => PolicyNumber.Clear()));
                }
                else
                {
                    // The save phase uses a range of 15 to 15 + fileCount. With 4 files the range
                    // is 15–19, and after the third save starts the bar reads 18.
                    Dispatcher.Invoke(() => PrintProgressBar.Value = 15);
                    Dispatcher.Invoke(() => PrintProgressLabel.Content = "Downloading documents and saving them to print folder.");
                    myClientConfig.UpdatePrintCount(myPrinterator.printJob.Id, fileCount);
                    Dispatcher.Invoke(() => PrintProgressBar.Minimum = 15);
                    Dispatcher.Invoke(() => PrintProgressBar.Maximum = 15 + fileCount);
                    if (skipDownloading)
                    {
                        myClientConfig.LogIt("DEBUG: skipDownloading set to true.", "info");
                    }
                    int currentFile = 0;
                    // An index loop is used because SaveDeliverable takes the list position rather
                    // than the item.
                    for (int i = 0; i < myPrinterator.deliverables.Count; i++)
                    {
                        if (myPrinterator.deliverables[i].ToPrint)
                        {
                            currentFile++;
                            String realFileName = myPrinterator.GetDeliverableFileName(myPrinterator.deliverables[i]);
                            String localFileName = myClientConfig.GetPDFName(myPrinterator.deliverables[i].PolicyNumber, realFileName, myPrinterator.deliverables[i].BriteCoreId.ToString());
                            Dispatcher.Invoke(new Action(() => FilesToBePrinted.Items.Refresh()));
                            Dispatcher.Invoke(() => PrintProgressLabel.Content = "Saving " + localFileName);
                            Dispatcher.Invoke(() => PrintProgressBar.Value = 15 + currentFile);
                            // A failed save is logged and the loop moves on to the next
                            // deliverable. The print phase below still tries every checked item.
                            try
                            {
                                myPrinterator.SaveDeliverable(i);
                            }
                            catch (Exception se)
                            {
                                myClientConfig.LogIt(se.ToString(), "error");
                            }
                            Dispatcher.Invoke(new Action(() => FilesToBePrinted.Items.Refresh()));
                            Dispatcher.Invoke(new Action(() => RemoveColumns()));
                        }
                    }
                    // For the print phase the bar is rescaled to 0..fileCount, and its value is
                    // the count of files handed to the printer so far.
                    Dispatcher.Invoke(() => PrintProgressBar.Minimum = 0);
                    Dispatcher.Invoke(() => PrintProgressBar.Maximum = fileCount);
                    Dispatcher.Invoke(() => PrintProgressBar.Value = 0);
                    Dispatcher.Invoke(() => PrintProgressLabel.Content = "Printing documents.");
                    // printSuccess turns false if any checked deliverable's PrintFile returns
                    // false or throws. successBool starts false, so an exception counts as a
                    // failure. The result is passed to SendPrintEmails.
                    bool printSuccess = true;
                    int currentPrintFile = 0;
                    foreach (Deliverable currentDeliverable in myPrinterator.deliverables)
                    {
                        bool successBool = false;
                        if (currentDeliverable.ToPrint)
                        {
                            currentPrintFile++;
                            String realFileName = myPrinterator.GetDeliverableFileName(currentDeliverable);
                            String localFileName = myClientConfig.GetPDFName(currentDeliverable.PolicyNumber, realFileName, currentDeliverable.BriteCoreId.ToString());
                            Dispatcher.Invoke(() => PrintProgressBar.Value = currentPrintFile);
                            Dispatcher.Invoke(() => PrintProgressLabel.Content = "Printing " + localFileName);
                            try
                            {
                                successBool = myPrinterator.PrintFile(currentDeliverable);
                            }
                            catch (Exception e)
                            {
                                myClientConfig.LogIt(e.ToString(), "error");
                            }
                            Dispatcher.Invoke(new Action(() => FilesToBePrinted.Items.Refresh()));
                            Dispatcher.Invoke(new Action(() => RemoveColumns()));
                            if (!successBool)
                            {
                                printSuccess = false;
                            }
                        }

                    }
                    // Only the ids the Printerator collected in printedFileIds during this job are
                    // sent to be marked.
                    if (markAsPrinted)
                    {
                        Dispatcher.Invoke(() => PrintProgressLabel.Content = "Marking files as printed in BriteCore.");
                        myClientConfig.LogIt("Marking files as printed in BriteCore", "info");
                        //Mark as Printed
                        myPrinterator.MarkAsPrinted(myPrinterator.printedFileIds);
                    }
                    else
                    {
                        myClientConfig.LogIt("DEBUG: MarkAsPrinted set to false.", "info");
                    }
                    Dispatcher.Invoke(() => PrintProgressLabel.Content = "Sending print emails.");
                    //Send Email
                    myPrinterator.SendPrintEmails(printSuccess);

                    // Runs after marking and emailing, once the job's collected lists have been
                    // used, and before the UI is reset.
                    myPrinterator.ResetPrinteratorLists();
                    Dispatcher.Invoke(new Action(() => NotifyFinishedPrintJob()));
                }
            }
        }
       
        /// <summary>
        /// Builds the grid sort keys: SortOrder and FileType, with PolicyNumber put first or last
        /// depending on the primary printer's SortByPolicy, then Name. With SortByPolicy true the
        /// order is PolicyNumber, SortOrder, FileType, Name. With it false the order is SortOrder,
        /// FileType, PolicyNumber, Name.
        /// </summary>
        private void DefaultSort()
        {
            Printer p = myClientConfig.GetPrimaryPrinter();
            List <string> sortOptions = new List<String>() { "SortOrder", "FileType" };
            if (p.SortByPolicy)
            {
                sortOptions.Insert(0, "PolicyNumber");
            }
            else
            {
                sortOptions.Add("PolicyNumber");
            }
            // Inserting at Count appends, so Name is always the last tiebreaker.
            sortOptions.Insert(sortOptions.Count, "Name");
            // The Printerator list is replaced by SortedDeliverables, while the grid's ordering
            // below comes from sort descriptions on the default view of whatever ItemsSource is
            // bound now.
            myPrinterator.deliverables = myPrinterator.SortedDeliverables().ToList();
            ICollectionView view = CollectionViewSource.GetDefaultView(FilesToBePrinted.ItemsSource);
            view.SortDescriptions.Clear();
            foreach (String sortOption in sortOptions)
            {
                view.SortDescriptions.Add(new SortDescription(sortOption, ListSortDirection.Ascending));
            }            
        }


        /// <summary>
        /// Returns true as soon as one row in the grid source has a non-null, non-empty Batch. It
        /// returns false for an unbound grid or when no row has a batch.
        /// </summary>
        private Boolean CheckIfBatchIsUsed()
        {
            if(FilesToBePrinted.ItemsSource == null)
            {
                return false;
            }
            Boolean found = false;
            foreach (Deliverable currentDeliverable in FilesToBePrinted.ItemsSource)
            {
                if ((currentDeliverable.Batch != null && currentDeliverable.Batch != ""))
                {
                    found = true;
                    break;
                }
            }
            return found;
        }
        /// <summary>
        /// Hides columns whose header text exactly matches one of the internal field names. The
        /// Batch column is hidden only when no row has a batch, so it appears as soon as one does.
        /// </summary>
        private void RemoveColumns()
        {
            List<String> columnsToRemove = new List<string>() { "Id", "BriteCoreId", "PrintJobId", "DateAdded" };
            if(!CheckIfBatchIsUsed())
            {
                columnsToRemove.Add("Batch");
            }
            for (int i = 0; i < FilesToBePrinted.Columns.Count; i++)
            {
                foreach (String column in columnsToRemove)
                {
                    if (FilesToBePrinted.Columns[i].Header.ToString() == column)
                    {
                        FilesToBePrinted.Columns[i].Visibility = Visibility.Hidden;
                    }
                }
            }
        }

        /// <summary>
        /// Guards in order: a running job first, then a missing default printer. The form values
        /// are read here on the UI thread because the worker may not touch controls. The print job
        /// record is created before the grid is emptied and the worker starts.
        /// </summary>
        private void RetrieveAndPrint_Click(object sender, RoutedEventArgs e)
        {
            
            printer = myClientConfig.GetPrimaryPrinter();
            if (thread != null && thread.IsAlive)
            {
                MessageBox.Show("A print job is still running. Wait for it to finish or cancel it.");
            }
            else if (printer != null)
            {
                String policyNumber = PolicyNumber.Text;
                // Dates are passed as "yyyy-MM-dd" text. For example, the fifth of March 2024
                // becomes "2024-03-05".
                String fromDate = FromDate.SelectedDate.Value.ToString("yyyy-MM-dd");
                String toDate = ToDate.SelectedDate.Value.ToString("yyyy-MM-dd");
                Boolean includePrinted = IncludePrinted.IsChecked.Value;
                PrintJob printJob = myClientConfig.SavePrintJob(true);
                EmptyTable();
                // No existing list and onlyRetrieve false: the worker fetches, saves, prints and
                // marks in one run.
                thread = new Thread(() => ProcessPrinting(printJob, fromDate, toDate, false, null, false, policyNumber, includePrinted));
                thread.Start();
            }
            else
            {
                MessageBox.Show("You must configure a default printer to use.");
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            AboutTitaniumBlizzard();
        }

        private void Configuration_Click(object sender, RoutedEventArgs e)
        {
            ConfigureTitaniumBlizzard();
        }

        private void LocalFileButton_Click(object sender, RoutedEventArgs e)
        {
            LocalFileManager();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            ExitTitaniumBlizzard();
        }
        /// <summary>
        /// Aborts the worker inside a try with an empty catch, so pressing Cancel with no thread
        /// started does not throw. It then resets the progress display and unbinds the grid.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                thread.Abort();
            }
            catch
            { }
            PrintProgressBar.Value = 0;
            PrintProgressLabel.Content = "Printing Progress";
            FilesToBePrinted.ItemsSource = null;
        }

        /// <summary>
        /// Same as RetrieveAndPrint_Click, except the worker runs with onlyRetrieve true and the
        /// grid is not emptied first.
        /// </summary>
        private void Retrieve_Click(object sender, RoutedEventArgs e)
        {
            
            printer = myClientConfig.GetPrimaryPrinter();
            if (thread != null && thread.IsAlive)
            {
                MessageBox.Show("A print job is still running. Wait for it to finish or cancel it.");
            }
            else if (printer != null)
            {
                String policyNumber = PolicyNumber.Text;
                String fromDate = FromDate.SelectedDate.Value.ToString("yyyy-MM-dd");
                String toDate = ToDate.SelectedDate.Value.ToString("yyyy-MM-dd");
                Boolean includePrinted = IncludePrinted.IsChecked.Value;
                PrintJob printJob = myClientConfig.SavePrintJob(true);
                thread = new Thread(() => ProcessPrinting(printJob, fromDate, toDate, false, null, true, policyNumber, includePrinted));
                thread.Start();
            }
            else
            {
                MessageBox.Show("You must configure a default printer to use.");
            }
        }

        /// <summary>
        /// Binds an empty list so the previous results disappear before a new fetch fills the grid.
        /// </summary>
        private void EmptyTable()
        {
            List<Deliverable> emptyDeliverables = new List<Deliverable>();
            FilesToBePrinted.ItemsSource = emptyDeliverables;
            FilesToBePrinted.Items.Refresh();
            RemoveColumns();
        }

        /// <summary>
        /// Prints what the grid already holds. Items gives the rows in their displayed sort order,
        /// and they are copied into a new list that is passed as existingDeliverables, so the
        /// worker neither fetches nor re-sorts. includePrinted is left at its default of false.
        /// </summary>
        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (FilesToBePrinted.Items.Count == 0)
            {
                MessageBox.Show("There are no files to be printed. Perhaps you meant to retrieve them instead?");
            }
            else if (thread != null && thread.IsAlive)
            {
                MessageBox.Show("A print job is still running. Wait for it to finish or cancel it.");
            }
            else
            {
                Printer primaryPrinter = myClientConfig.GetPrimaryPrinter();
                if (primaryPrinter != null)
                {
                    List<Deliverable> deliverables = new List<Deliverable>();
                    foreach (Deliverable deliverable in FilesToBePrinted.Items)
                    {
                        deliverables.Add(deliverable);
                    }
                    
                    String policyNumber = PolicyNumber.Text;
                    String fromDate = FromDate.SelectedDate.Value.ToString("yyyy-MM-dd");
                    String toDate = ToDate.SelectedDate.Value.ToString("yyyy-MM-dd");
                    PrintJob printJob = myClientConfig.SavePrintJob(true);
                    thread = new Thread(() => ProcessPrinting(printJob, fromDate, toDate, false, deliverables, false, policyNumber));
                    thread.Start();
                }
                else
                {
                    MessageBox.Show("You must configure a default printer to use.");
                }
            }
        }

        /// <summary>
        /// The check handlers set ToPrint on every row and then rebind to a new list in the current
        /// view order, so the grid redraws the checkboxes. The new list gets its own default view
        /// without the earlier sort descriptions, but the copied order matches what was shown.
        /// </summary>
        private void UnCheckAll_Click(object sender, RoutedEventArgs e)
        {
            List<Deliverable> newList = new List<Deliverable>();
            foreach (Deliverable deliverable in FilesToBePrinted.Items)
            {
                deliverable.ToPrint = false;
                newList.Add(deliverable);
            }
            FilesToBePrinted.ItemsSource = newList;
            RemoveColumns();
        }

        private void CheckAll_Click(object sender, RoutedEventArgs e)
        {
            List<Deliverable> newList = new List<Deliverable>();
            foreach (Deliverable deliverable in FilesToBePrinted.Items)
            {
                deliverable.ToPrint = true;
                newList.Add(deliverable);
            }
            FilesToBePrinted.ItemsSource = newList;
            RemoveColumns();
        }

        /// <summary>
        /// Flips ToPrint on every row, so checked rows become unchecked and unchecked rows become
        /// checked.
        /// </summary>
        private void ToggleAll_Click(object sender, RoutedEventArgs e)
        {
            List<Deliverable> newList = new List<Deliverable>();
            foreach (Deliverable deliverable in FilesToBePrinted.Items)
            {
                deliverable.ToPrint = !deliverable.ToPrint;
                newList.Add(deliverable);
            }
            FilesToBePrinted.ItemsSource = newList;
            RemoveColumns();
        }

        /// <summary>
        /// Flips ToPrint only for rows in the grid's current selection. All rows are still copied
        /// so the rebinding keeps the full list.
        /// </summary>
        private void ToggleSelected_Click(object sender, RoutedEventArgs e)
        {
            List<Deliverable> newList = new List<Deliverable>();
            foreach (Deliverable deliverable in FilesToBePrinted.Items)
            {
                
                if (FilesToBePrinted.SelectedItems.Contains(deliverable))
                {
                    deliverable.ToPrint = !deliverable.ToPrint;
                }
                newList.Add(deliverable);
            }
            FilesToBePrinted.ItemsSource = newList;
            RemoveColumns();
        }

        /// <summary>
        /// The grid row comes from the context menu's PlacementTarget and its CurrentItem. If the
        /// row's FileType is not yet a stored type name, a new type is inserted with SortOrder
        /// equal to the number of existing types, so 7 stored types give SortOrder 7. The name
        /// check uses List.Contains, which is an exact, case-sensitive match. A duplicate only
        /// shows a warning.
        /// </summary>
        private void AddFileType_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            ContextMenu itmContextMenu = (ContextMenu)item.Parent;
            DataGrid dataGrid = (DataGrid)itmContextMenu.PlacementTarget;
            Deliverable deliverable = dataGrid.CurrentItem as Deliverable;
            
            if (deliverable != null)
            {
                List<DeliverableType> deliverableTypes = myClientConfig.GetDeliverableTypes();
              
                List<String> typeNames = new List<String>();
                foreach (DeliverableType type in deliverableTypes)
                {
                    typeNames.Add(type.Name);
                }
                if (typeNames.Contains(deliverable.FileType))
                {
                    MessageBox.Show("Warning: " + deliverable.FileType + " is already saved in the database.");
                }
                else
                {
                    DeliverableType newDeliverableType = new DeliverableType()
                    {
                        Id = Guid.NewGuid(),
                        Name = deliverable.FileType,
                        DateAdded = DateTime.Now,
                        SortOrder = typeNames.Count(),
                        RegEx = false,
                        System = true
                    };
                    myClientConfig.InsertNewDeliverableType(newDeliverableType);
                    MessageBox.Show("Successfully saved new document: " + deliverable.FileType);
                }
            }
        }

        /// <summary>
        /// F12 anywhere in the window exits the whole application, not just the window.
        /// </summary>
        private void HandleF12(Object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F12)
            {
                ExitTitaniumBlizzard();
            }
        }

        /// <summary>
        /// Builds the address from the "BriteCoreURL" setting followed by the "/gateway" path, with
        /// the row's BriteCoreId as the id parameter, so an id of 42 ends in "id=42". Process.Start
        /// opens it with the system's default handler. Nothing happens when no row is current.
        /// </summary>
        private void ViewInBriteCore_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            ContextMenu itmContextMenu = (ContextMenu)item.Parent;
            DataGrid dataGrid = (DataGrid)itmContextMenu.PlacementTarget;
            Deliverable deliverable = dataGrid.CurrentItem as Deliverable;

            String briteCoreURL = myClientConfig.GetSettingValue("BriteCoreURL");
            if (deliverable != null)
            {
                System.Diagnostics.Process.Start(String.Format("{0}/gateway?file=core.uploads&method=getAttachment&id={1}", briteCoreURL, deliverable.BriteCoreId.ToString()));
            }
        }
    }
}
