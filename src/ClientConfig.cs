/*
 * Stores the print client's configuration and work-tracking records in a SQLite file under the
 * user's roaming application data folder, and collects machine details for diagnostics. Almost
 * every data method opens its own connection to configFile, runs one query or write, and closes
 * it, so no connection is shared between calls. CreateDB must run before the other data methods so
 * that the tables exist. Settings are key/value rows read through GetSetting and GetSettingValue,
 * and the REST helpers use them to find the remote API's base URL and token. Printers own trays,
 * trays map to deliverable types, and print jobs group deliverables; other helpers build file
 * paths, delete old files and render HTML tables.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using SQLite;
using System.Xml.Serialization;
using System.IO.IsolatedStorage;
using System.Reflection;
using NLog;
using System.Management;
using NLog.Targets;
using RestSharp;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Linq.Expressions;
using System.Text;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading;
using CommonMark;
using System.Reflection.Emit;
using Microsoft.Win32;
using DataFormat = RestSharp.DataFormat;

namespace Titanium_Blizzard
{
    /// <summary>
    /// Each data method reads configFile when it is called, so changing the field on one instance
    /// redirects only that instance's later queries.
    /// </summary>
    public class ClientConfig
    {
        /// <summary>
        /// The database file path used by every connection in this class, resolved once per
        /// instance from the current user's roaming application data folder.
        /// </summary>
        public string configFile = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "titanium_blizzard.db3");
        /// <summary>
        /// Creates any missing table, then seeds the ten system deliverable types and the default
        /// client settings. Seeding goes through SaveDeliverableType, which skips names that
        /// already exist, and SaveSetting with overwriteIfExists false. Because of this, running
        /// CreateDB on every start keeps values the user has changed and only fills in missing
        /// rows.
        /// </summary>
        public void CreateDB()
        {
            // This connection is used only to create tables and is closed before seeding, because
            // each Save method opens its own connection.
            SQLiteConnection db = new SQLiteConnection(this.configFile);

            // create tables if they don't exist
            db.CreateTable<Setting>();
            db.CreateTable<Printer>();
            db.CreateTable<Tray>();
            db.CreateTable<DeliverableType>();
            db.CreateTable<TrayDeliverableType>();
            db.CreateTable<PrinterDeliverableTypeSort>();
            db.CreateTable<Deliverable>();
            db.CreateTable<PrintJob>();
            db.CreateTable<LocalFile>();
            db.Close();

            //System Doc Types
            this.SaveDeliverableType("Declaration", 0, true);
            // Sort orders follow on from the first entry, so the ten system types hold SortOrder 0
            // through 9. The true argument marks each of them as a system type.
            this.SaveDeliverableType("Amended Billing Statement", 1, true);
            this.SaveDeliverableType("Combined Billing Statement", 2, true);
            this.SaveDeliverableType("Initial Billing Statement", 3, true);
            this.SaveDeliverableType("Installment Billing Statement", 4, true);
            this.SaveDeliverableType("Renewal Billing Statement", 5, true);
            this.SaveDeliverableType("Notice of Reinstatement", 6, true);
            this.SaveDeliverableType("Notice of Cancellation Non-Payment of Premium", 7, true);
            this.SaveDeliverableType("Pre-Authorized Payment Schedule", 8, true);
            this.SaveDeliverableType("Form", 9, true);

            //Client Settings
            this.SaveSetting("StartPrintingTime", "3:00", false);
            // Every default is stored as text, and booleans are written as True or False. The
            // false argument means an existing row keeps its current value.
            this.SaveSetting("WaitForProcessing", "True", false);
            // The default is a negative day count stored as text.
            this.SaveSetting("DaysToCheckForAutoJobDocuments", "-365", false);
            this.SaveSetting("DuplexMode", "Use Printer Setting", false);
            this.SaveSetting("PdfEngine", "PDFPrinting.net", false);
            this.SaveSetting("SendPrintEmailsTo", "", false);
            this.SaveSetting("AutoPrint", "True", false);
            this.SaveSetting("RunOnLogin", "False", false);
            this.SaveSetting("LockOnRun", "False", false);

            this.SaveSetting("Scale", "Shrink", false);
            this.SaveSetting("UseBatchPrinting", "False", false);
            this.SaveSetting("includeClaimsInPrinting", "False", false);
            this.SaveSetting("deleteAppRoamingFilesAfterPrinting", "False", false);
            this.SaveSetting("SkipDownloading", "False", false);
            this.SaveSetting("SkipPrinting", "False", false);
            this.SaveSetting("RePrint", "False", false);
            this.SaveSetting("MarkAsPrinted", "True", false);
            this.SaveSetting("PrintWithAdobe", "False", false);
            this.SaveSetting("SendPrintEmails", "True", false);
            this.SaveSetting("SendPrintHawk", "True", false);
        }

        /// <summary>
        /// Writes the message to the console and then to NLog. A logType of "error" logs at Error
        /// level; any other value, including a misspelled one, is logged at Info level.
        /// </summary>
        public void LogIt(string toLog, string logType = "info")
        {
            // The logger is looked up again on every call and is named after the current class.
            Logger logger = LogManager.GetCurrentClassLogger();
            Console.WriteLine(toLog);

            if (logType == "info")
            {
                logger.Info(toLog);
            }
            else if (logType == "error")
            {
                logger.Error(toLog);
            }
            else
            {
                logger.Info(toLog);
            }
        }

        /// <summary>
        /// Builds the PDF path under the roaming files folder in the form policy__name__id.pdf.
        /// Only the middle name part is shortened, so that the full path stays near a 230-character
        /// budget.
        /// </summary>
        public string GetPDFName(string policyNumber, string bcFileName, string briteCoreId)
        {
            // Get the AppRoming Directory for temp files
            string tempPath = Path.GetDirectoryName(Path.GetFullPath(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Titanium Blizzard\\files\\")));
            // Get the length of the file name allowed for the full path
            int fileLength = 230 - (policyNumber.Length + briteCoreId.Length + tempPath.Length);
            // tempPath is the files folder without its trailing separator, because
            // GetDirectoryName drops the empty last segment. Worked example: with a 60-character
            // folder path, a 10-character policy number and an 8-character id, fileLength is 230 -
            // 78 = 152, so bcFileName is passed to Truncate with 152. The separators and the
            // extension are not counted in this budget.
            string fullPdfName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), string.Format("Titanium Blizzard\\files\\{0}__{1}__{2}.pdf", policyNumber, bcFileName.Truncate(fileLength), briteCoreId));
            return fullPdfName;
        }

        /// <summary>
        /// Returns the rendered file name of the named NLog target. It returns an empty string when
        /// there is no configuration, when no named targets exist, or when no target has that name.
        /// </summary>
        public string GetLogFileName(string targetName)
        {
            string returnValue = string.Empty;

            if (LogManager.Configuration != null && LogManager.Configuration.ConfiguredNamedTargets.Count != 0)
            {
                Target target = LogManager.Configuration.FindTargetByName(targetName);
                if (target != null)
                {
                    // Callers must name a file target. The as cast gives null for any other target
                    // type, and the next line reads FileName from the result without a check.
                    var fileTarget = target as NLog.Targets.FileTarget;
                    var filename = fileTarget.FileName;
                    // Rendering with a null event evaluates the file-name layout without a real
                    // log entry. CleanupFiles takes its log folder from this result.
                    returnValue = filename.Render(LogEventInfo.CreateNullEvent());
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Runs a WMI SELECT * over the class name passed in value and flattens every property of
        /// every returned object into "Name:- Value" strings, in enumeration order. The value text
        /// is inserted directly into the query as the class name.
        /// </summary>
        public List<string> GetSystemInformationItems(string value)
        {
            List<string> returnList = new List<string>();
            ManagementObjectSearcher mos = new ManagementObjectSearcher("SELECT * FROM " + value);
            ManagementObjectCollection moc = mos.Get();

            // Any exception raised while enumerating the results is caught and discarded. A
            // failing class therefore returns only the items collected before the failure, which
            // may be none.
            try
            {
                foreach (ManagementObject mo in moc)
                {
                    foreach (PropertyData property in mo.Properties)
                    {
                        // Example: a property Caption with value X becomes "Caption:- X". A null
                        // value formats as empty text after the separator.
                        returnList.Add(String.Format("{0}:- {1}", property.Name, property.Value));
                    }
                }
            }
            catch
            {
            }
            
            return returnList;
        }

        
        // useing for the dead man snitch
        public class SnitchType
        {
            public string interval { get; set; }
        }

        /// <summary>
        /// Data shape with snake_case property names matching JSON keys. Members whose structure is
        /// not known are typed object, so any JSON value can bind to them.
        /// </summary>
        public class Snitch
        {
            public string token { get; set; }
            public string href { get; set; }
            public string name { get; set; }
            public List<object> tags { get; set; }
            public string status { get; set; }
            public object checked_in_at { get; set; }
            public SnitchType type { get; set; }
            public string check_in_url { get; set; }
            public string created_at { get; set; }
            public object notes { get; set; }
        }

        /// <summary>
        /// One entry in the data list of APIResponse. Only name is read, by GetBatchLabels, to
        /// create deliverable types.
        /// </summary>
        public class Batch
        {
            public string name { get; set; }
            public string condition { get; set; }
            public string comment { get; set; }
        }

        /// <summary>
        /// Deserialization target for the batch-list response in GetBatchLabels. The success member
        /// is kept as text rather than bool.
        /// </summary>
        public class APIResponse
        {
            public string success { get; set; }
            public List<string> messages { get; set; }
            public List<Batch> data { get; set; }
        }

        public string GetBaseName()
        {
            string briteCoreAPIURL = this.GetSettingValue("BriteCoreURL");
            if (briteCoreAPIURL != null && briteCoreAPIURL != "")
            {
                return briteCoreAPIURL.Replace("https://", "").Replace(".britecorepro.com", "").Replace("/", "");
            }
            return null;
        }

        /// <summary>
        /// Collects WMI property dumps for six OS and hardware classes, keyed by a short label. Any
        /// of the lists can be empty, because GetSystemInformationItems swallows errors raised
        /// during enumeration.
        /// </summary>
        public IDictionary<string, List<string>> GetLocalSystemInfo()
        {
            var d = new Dictionary<string, List<string>>();
            d["OperatingSystem"] = GetSystemInformationItems("Win32_OperatingSystem");
            d["DiskDrive"] = GetSystemInformationItems("Win32_DiskDrive");
            d["MotherboardDevice"] = GetSystemInformationItems("Win32_MotherboardDevice");
            d["Processor"] = GetSystemInformationItems("Win32_Processor");
            d["Printer"] = GetSystemInformationItems("Win32_Printer");
            d["ComputerSystem"] = GetSystemInformationItems("Win32_ComputerSystem");
            return d;
        }

        /// <summary>
        /// Renders list as an HTML table with one column per selector. Header text comes from
        /// GetName, which uses a Description attribute or the member name. Each cell is the
        /// selector's result applied to one item and concatenated as a string, so a null result
        /// becomes an empty cell.
        /// </summary>
        public string GetMyTable<T>(IEnumerable<T> list, params Expression<Func<T, object>>[] fxns)
        {
            StringBuilder sb = new StringBuilder();

            // open table tag; add table header rows
            sb.Append("<table>");
            // The header row has no inline style, while every body cell gets a black border and
            // padding, so only the data cells are boxed.
            sb.Append("<thead><tr>\n");
            foreach (var fxn in fxns)
            {
                sb.Append("<th>" + GetName(fxn) + "</th>");
            }
            sb.Append("</tr></thead>");

            // add table body rows
            sb.Append("<tbody>\n");
            foreach (var item in list)
            {
                sb.Append("<tr>\n");
                foreach (var fxn in fxns)
                {
                    // Compile runs inside the row loop, once for each row and column pair.
                    sb.Append("<td style=\"border: 1px solid black; padding: 4px;\" nowrap>" + fxn.Compile().Invoke(item) + "</td>");
                }
                sb.Append("</tr>\n");
            }
            sb.Append("</tbody>");

            // close table tag
            sb.Append("</table>");

            return sb.ToString();
        }

        /// <summary>
        /// Derives the column header from the selector's body. A direct member access is used as it
        /// is. A Convert wrapper, which the compiler adds when a value-type member is boxed to
        /// object, is unwrapped first. Any other body shape yields the placeholder "?+?".
        /// </summary>
        static string GetName<T>(Expression<Func<T, object>> expr)
        {
            var body = expr.Body as MemberExpression;
            if (body != null)
                return GetMemberName(body);

            var ubody = expr.Body as UnaryExpression;
            if (ubody != null)
                return GetMemberName((MemberExpression)ubody.Operand);

            return "?+?";
        }
        /// <summary>
        /// For both fields and properties, the text of a DescriptionAttribute is preferred over the
        /// raw member name. Any other member kind yields "?-?".
        /// </summary>
        static string GetMemberName(MemberExpression member)
        {
            var fieldInfo = member.Member as FieldInfo;
            if (fieldInfo != null)
            {
                var descAttrs = fieldInfo.GetCustomAttribute(typeof(DescriptionAttribute))
                    as DescriptionAttribute;
                if (descAttrs != null) return descAttrs.Description;

                return fieldInfo.Name;
            }

            var propInfo = member.Member as PropertyInfo;
            if (propInfo != null)
            {
                var descAttrs = propInfo.GetCustomAttribute(typeof(DescriptionAttribute))
                    as DescriptionAttribute;
                if (descAttrs != null) return descAttrs.Description;

                return propInfo.Name;
            }

            return "?-?";
        }
        
        /// <summary>
        /// Scans the machine-wide uninstall registry entries for one whose DisplayName equals
        /// nameToSearch exactly, and returns that entry's DisplayVersion. When no entry matches,
        /// the fixed label set on the first line is returned. Registry exceptions are not caught
        /// here; GetRunningVersion catches them.
        /// </summary>
        private static string GetRegistrySoftwareVersion(string nameToSearch)
        {
            string returnValue = "Visual Studio Debugger";
            RegistryKey rk = Registry.LocalMachine;
            string sSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            RegistryKey rkSubKey = rk.OpenSubKey(sSubKey);

            foreach (String strSubKeyName in rkSubKey.GetSubKeyNames())
            {
                RegistryKey skey = rk.OpenSubKey(sSubKey + "\\" + strSubKeyName);
                // Entries without a DisplayName give null, which simply fails the comparison.
                string SubKeyvalue = (string)skey.GetValue("DisplayName");
                if (SubKeyvalue == nameToSearch)
                {
                    // A matching entry that has no DisplayVersion returns null rather than the
                    // fallback label.
                    returnValue = (string)skey.GetValue("DisplayVersion");
                    skey.Close();
                    break;
                }
                skey.Close();
            }
            rkSubKey.Close();
            return returnValue;
        }

        /// <summary>
        /// Returns the ClickOnce deployment version when the app was network-deployed. Otherwise it
        /// returns the installed version read from the registry. Any exception on the registry path
        /// returns the same fallback label that GetRegistrySoftwareVersion uses.
        /// </summary>
        public string GetRunningVersion()
        {
            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
            {
                return System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
            }
            else
            {
                try
                {
                    return GetRegistrySoftwareVersion("Titanium Blizzard");
                }
                catch
                {
                    return "Visual Studio Debugger";
                }
            }
        }

        /// <summary>
        /// Fetches a plain HTML page from a public IP-echo service and cuts out the text between
        /// "Address: " and the closing body tag. Any network or parsing failure returns a fixed
        /// error string instead of throwing.
        /// </summary>
        public string GetPublicIP()
        {
            try
            {
                string address = "";
                WebRequest request = WebRequest.Create("http://checkip.dyndns.org/");
                using (WebResponse response = request.GetResponse())
                using (StreamReader stream = new StreamReader(response.GetResponseStream()))
                {
                    address = stream.ReadToEnd();
                }

                //Search for the ip in the html
                int first = address.IndexOf("Address: ") + 9;
                // Example: for a body ending in "Address: X</body>", first lands just past the
                // nine characters of the marker and last lands on the tag, so Substring returns X.
                // If the marker is missing, IndexOf gives -1, so first becomes 8. If the tag is
                // missing, the negative length makes Substring throw, and the catch handles it.
                int last = address.LastIndexOf("</body>");
                address = address.Substring(first, last - first);
                return address;
            }
            catch
            {
                return "Error Obtaining IP";
            }
        }
        /// <summary>
        /// Maps HostName to the machine name, then adds one "IP #n" entry for each address the DNS
        /// lookup returns, in list order.
        /// </summary>
        public IDictionary<string, string> GetLocalIPInfo()
        {
            Dictionary<string, string> returnDictionary = new Dictionary<string, string>();
            returnDictionary["HostName"] = Dns.GetHostName();
            IPHostEntry ipHostEntry = Dns.GetHostEntry(returnDictionary["HostName"]);
            int count = 0;
            foreach (IPAddress ipAddress in ipHostEntry.AddressList)
            {
                // The prefix increment makes the first key "IP #1".
                returnDictionary["IP #" + ++count] = ipAddress.ToString();
            }
            return returnDictionary;
        }

        /// <summary>
        /// Returns the Caption of the first Win32_OperatingSystem instance, or an empty string when
        /// the query returns none.
        /// </summary>
        public string GetOSFriendlyName()
        {
            string result = string.Empty;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
            foreach (ManagementObject os in searcher.Get())
            {
                result = os["Caption"].ToString();
                break;
            }
            return result;
        }

        /// <summary>
        /// Shows the change log at most once per version. The stored last-shown version is compared
        /// with the running version, and the setting is updated as soon as the dialog thread
        /// starts.
        /// </summary>
        public void DisplayChangeLogIfUpdated()
        {
            if (this.GetRunningVersion() != this.GetSettingValue("VersionChangeLogShown"))
            {
                //this is done this way with a thread in an attempt to solve a freak exception
                Thread t = new Thread(
                    () =>
                    {
                        ChangeLog changeLog = new ChangeLog();
                        changeLog.ShowDialog();
                    });
                // UI windows need a single-threaded apartment, so the dialog gets its own STA
                // thread. ShowDialog blocks only that thread and not the caller.
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
                
                // The version is saved without waiting for the dialog, so the log will not show on
                // the next start even if this dialog is closed at once or throws.
                this.SaveSetting("VersionChangeLogShown", this.GetRunningVersion(), true);
            }
        }

        /// <summary>
        /// Inserts a deliverable type with a new Guid unless a row with the same name already
        /// exists. In that case nothing changes, including the existing row's sort order and flags.
        /// </summary>
        public void SaveDeliverableType(string name, int sortOrder, bool system = false, bool regex = false)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            TableQuery<DeliverableType> results = db.Table<DeliverableType>().Where(s => s.Name.Equals(name));
            if (results.Count() == 0)
            {
                this.LogIt("DeliverableType: " + name + " doesn't exist. Creating.", "info");
                DeliverableType doc = new DeliverableType()
                {
                    Id = Guid.NewGuid(),
                    Name = name,
                    SortOrder = sortOrder,
                    DateAdded = DateTime.Now,
                    System = system,
                    RegEx = regex
                };
                db.Insert(doc);
            }
            db.Close();
        }

        /// <summary>
        /// Returns the deliverables of the given job that are not yet printed. Both Where filters
        /// combine into one SQL condition, and an unknown job id gives an empty list.
        /// </summary>
        public List<Deliverable> GetUnprintedDeliverablesByJob(Guid printJobId)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            TableQuery<Deliverable> results = db.Table<Deliverable>().Where(s => s.Printed.Equals(false)).Where(s => s.PrintJobId.Equals(printJobId));
            List<Deliverable> returnValues = results.ToList();
            db.Close();
            return returnValues;
        }

        /// <summary>
        /// Returns all deliverables of a job whatever their printed state. An unknown id gives an
        /// empty list.
        /// </summary>
        public List<Deliverable> GetDeliverablesByJob(Guid printJobId)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            TableQuery<Deliverable> results = db.Table<Deliverable>().Where(s => s.PrintJobId.Equals(printJobId));
            List<Deliverable> returnValues = results.ToList();
            db.Close();
            return returnValues;
        }

        /// <summary>
        /// Picks the newest job by DateAdded with LIMIT 1, and returns null when the table is
        /// empty.
        /// </summary>
        public PrintJob GetLastPrintJob()
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            PrintJob returnValue;
            List<PrintJob> lastPrintJobList = db.Query<PrintJob>("SELECT * FROM PrintJob ORDER BY DateAdded DESC LIMIT 1");
            if (lastPrintJobList.Count() > 0)
            {
                returnValue = lastPrintJobList[0];
            }
            else
            {
                returnValue = null;
            }
            db.Close();
            return returnValue;
        }

        /// <summary>
        /// Overwrites the job's NumberOfFiles with the given value rather than adding to it, so
        /// calling with the default resets the count to 0. Get throws InvalidOperationException
        /// when no row has that id, and this method reports that as false.
        /// </summary>
        public bool UpdatePrintCount(Guid printJobId, int numberOfFiles = 0)
        {
            SQLiteConnection conn = new SQLiteConnection(this.configFile);
            try
            {
                PrintJob pj = conn.Get<PrintJob>(printJobId);
                pj.NumberOfFiles = numberOfFiles;
                conn.Update(pj);
                conn.Close();
                return true;
            }
            catch (InvalidOperationException e)
            {
                conn.Close();
                return false;
            }
        }
        /// <summary>
        /// Sets Finished and DateFinished, saves the job, and returns the updated object. It
        /// returns null when no job has that id.
        /// </summary>
        public PrintJob MarkPrintJobComplete(Guid printJobId)
        {
            SQLiteConnection conn = new SQLiteConnection(this.configFile);
            try
            {
                PrintJob pj = conn.Get<PrintJob>(printJobId);
                pj.Finished = true;
                pj.DateFinished = DateTime.Now;
                conn.Update(pj);
                conn.Close();
                return pj;
            }
            catch (InvalidOperationException e)
            {
                conn.Close();
                return null;
            }
        }

        /// <summary>
        /// Find returns null for a missing id, so this method reports false instead of throwing.
        /// When the row exists, both flags are written, so leaving printed at its default sets it
        /// back to false.
        /// </summary>
        public bool MarkDeliverableAs(Guid id, bool downloaded = true, bool printed = false)
        {
            using (SQLiteConnection conn = new SQLiteConnection(this.configFile))
            {
                Deliverable d = conn.Find<Deliverable>(id);
                if (d == null)
                {
                    return false;
                }
                d.Downloaded = downloaded;
                d.Printed = printed;
                conn.Update(d);
                return true;
            }
        }

        /// <summary>
        /// Creates an unfinished job whose DateAdded and DateStarted come from two separate clock
        /// reads and can differ slightly. GetLastPrintJob later orders jobs by DateAdded.
        /// </summary>
        public PrintJob SavePrintJob(bool manual)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            Guid guid = Guid.NewGuid();
            PrintJob printJob = new PrintJob()
            {
                Id = guid,
                Finished = false,
                Manual = manual,
                DateAdded = DateTime.Now,
                DateStarted = DateTime.Now
            };
            db.Insert(printJob);
            db.Close();
            return printJob;
        }

        /// <summary>
        /// Upserts by id. An existing row has its name, file type and both flags replaced and keeps
        /// its DateAdded. A new row is inserted with the caller's id and the current time. The
        /// returned object is the in-memory instance, not a row read back from the database.
        /// </summary>
        public Deliverable SaveDeliverable(Guid id, string name, string fileType, bool downloaded = true, bool printed = false)
        {
            using (SQLiteConnection conn = new SQLiteConnection(this.configFile))
            {
                Deliverable d = conn.Find<Deliverable>(id);
                if (d != null)
                {
                    d.Downloaded = downloaded;
                    d.Printed = printed;
                    d.Name = name;
                    d.FileType = fileType;
                    conn.Update(d);
                }
                else
                {
                    this.LogIt($"Deliverable '{name}' doesn't exist. Creating.", "info");
                    // insert the deliverable and get the id
                    d = new Deliverable()
                    {
                        Id = id,
                        Name = name,
                        Downloaded = downloaded,
                        Printed = printed,
                        FileType = fileType,
                        DateAdded = DateTime.Now
                    };
                    conn.Insert(d);
                    // Reading the row back only confirms the insert for the log. If the row is not
                    // found, nothing is logged and d is still returned.
                    Deliverable added = conn.Find<Deliverable>(id);
                    if (added != null)
                    {
                        this.LogIt($"Deliverable '{name}' successfully added to db.", "info");
                    }
                }
                return d;
            }
        }

        /// <summary>
        /// Prefers the row flagged as default. Otherwise it falls back to the first row the
        /// unordered Table query yields, and returns null only when there are no printers at all.
        /// </summary>
        public Printer GetPrimaryPrinter()
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            TableQuery<Printer> results = db.Table<Printer>().Where(s => s.DefaultPrinter.Equals(true));
            Printer selectedPrinter = results.FirstOrDefault();
            if (selectedPrinter != null)
            {
                db.Close();
                return selectedPrinter;
            }
            else
            {
                // get the first printer
                TableQuery<Printer> firstRow = db.Table<Printer>();
                Printer firstPrinter = firstRow.FirstOrDefault();
                if (firstPrinter != null)
                {
                    db.Close();
                    return firstPrinter;
                }
                else
                {
                    db.Close();
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns true when the tray has at least one enabled deliverable-type mapping; disabled
        /// mappings are ignored.
        /// </summary>
        public bool SpecificDeliverableType(Tray tray)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            TableQuery<TrayDeliverableType> results = db.Table<TrayDeliverableType>().Where(s => s.TrayId.Equals(tray.Id)).Where(s => s.Enabled.Equals(true));
            if (results.Count() >= 1)
            {
                db.Close();
                return true;
            }
            else
            {
                db.Close();
                return false;
            }
            
        }

        /// <summary>
        /// Narrows the printer's enabled trays, the default of GetTrays, to those with no enabled
        /// type mapping. Each tray checked opens one more database connection.
        /// </summary>
        public List<Tray> GetTraysWithoutDeliverableTypes(Printer printer)
        {
            List<Tray> traysToReturn = new List<Tray>();
            List<Tray> trays = new List<Tray>();
            trays = this.GetTrays(printer);
            bool trayHasDocumentType;
            foreach (Tray tray in trays)
            {
                trayHasDocumentType = this.SpecificDeliverableType(tray);
                if (trayHasDocumentType == false)
                {
                    traysToReturn.Add(tray);
                }
            }
            return traysToReturn;
        }

        /// <summary>
        /// Returns the printer's trays, only the enabled ones unless getAllTrays is true. The Guid
        /// is bound as text, the same form the ORM uses to store Guid columns.
        /// </summary>
        public List<Tray> GetTrays(Printer printer, bool getAllTrays = false)
        {
            List<Tray> returnList = new List<Tray>();
            string sql;
            SQLiteConnection db = new SQLiteConnection(this.configFile);

            if(getAllTrays)
            {
                sql = "SELECT * FROM Tray WHERE PrinterId = ?";
            }
            else
            {
                sql = "SELECT * FROM Tray WHERE Enabled = 1 AND PrinterId = ?";
            }

            LogIt(sql, "info");
            List<Tray> results = db.Query<Tray>(sql, printer.Id.ToString());
            db.Close();
            foreach (var tray in results)
            {
                returnList.Add(tray);
            }
            return returnList;
        }

        /// <summary>
        /// Returns the printer only when exactly one row has that name. Zero matches and duplicate
        /// matches both give null.
        /// </summary>
        public Printer GetPrinterByName(string name)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            // first check to see if this printer is already in the database
            TableQuery<Printer> results = db.Table<Printer>().Where(s => s.Name.Equals(name));
            if (results.Count() == 1)
            {
                Printer returnPrinter = results.First();
                db.Close();
                return returnPrinter;
            }
            else
            {
                db.Close();
                return null;
            }
        }

        /// <summary>
        /// Returns the local file only when exactly one row has that name, and null otherwise.
        /// </summary>
        public LocalFile GetLocalFileByName(string name)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            TableQuery<LocalFile> results = db.Table<LocalFile>().Where(s => s.Name.Equals(name));
            if (results.Count() == 1)
            {
                LocalFile returnLocalFile = results.First();
                db.Close();
                return returnLocalFile;
            }
            else
            {
                db.Close();
                return null;
            }
        }

        /// <summary>
        /// Inserts a local file record unless the name is already taken. A duplicate name returns
        /// null so callers can tell that nothing was added. The existence check opens a second
        /// connection while this one is still open.
        /// </summary>
        public LocalFile SaveLocalFile(string name, string path)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            LocalFile doesExist = this.GetLocalFileByName(name);
            if(doesExist != null)
            {
                db.Close();
                return null;
            }
            else
            { 
                LocalFile localFile = new LocalFile()
                {
                    Id = Guid.NewGuid(),
                    Name = name,
                    Path = path,
                    DateAdded = DateTime.Now
                };
                db.Insert(localFile);
                db.Close();
                return localFile;
            }
        }

        /// <summary>
        /// Matches on name and printer together, so two printers can each have a tray with the same
        /// name. The result is null unless exactly one row matches.
        /// </summary>
        public Tray GetTrayByName(string name, Printer printer)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            TableQuery<Tray> results = db.Table<Tray>().Where(s => s.Name.Equals(name)).Where(s => s.PrinterId.Equals(printer.Id));
            if (results.Count() == 1)
            {
                Tray returnTray = results.First();
                db.Close();
                return returnTray;
            }
            else
            {
                db.Close();
                return null;
            }
        }

        /// <summary>
        /// Finds the enabled mapping of a type to any tray of the given printer through a subquery
        /// on Tray. The result is null when no tray, or more than one tray, of that printer is
        /// mapped to the type.
        /// </summary>
        public TrayDeliverableType GetDeliverableTypeTray(DeliverableType deliverableType, Printer printer)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            string sql = "SELECT * FROM TrayDeliverableType WHERE DeliverableTypeId = ? AND Enabled = 1 AND TrayId IN (SELECT Id FROM Tray WHERE PrinterId = ?)";
            List<TrayDeliverableType> results = db.Query<TrayDeliverableType>(sql, deliverableType.Id.ToString(), printer.Id.ToString());
            if (results.Count() == 1)
            {
                TrayDeliverableType returnTray = results.First();
                db.Close();
                return returnTray;
            }
            else
            {
                db.Close();
                return null;
            }
        }

        /// <summary>
        /// Returns the mapping between one tray and one type whatever its Enabled state, or null
        /// when there is not exactly one.
        /// </summary>
        public TrayDeliverableType GetTrayDeliverableType(Tray tray, DeliverableType deliverableType)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            TableQuery<TrayDeliverableType> results = db.Table<TrayDeliverableType>().Where(s => s.TrayId.Equals(tray.Id)).Where(s => s.DeliverableTypeId.Equals(deliverableType.Id));
            if (results.Count() == 1)
            {
                TrayDeliverableType returnTray = results.First();
                db.Close();
                return returnTray;
            }
            else
            {
                db.Close();
                return null;
            }
        }

        /// <summary>
        /// Returns the enabled mappings across all printers and trays.
        /// </summary>
        public List<TrayDeliverableType> GetEnabledTrayDeliverables()
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            TableQuery<TrayDeliverableType> results = db.Table<TrayDeliverableType>().Where(s => s.Enabled == true);
            List<TrayDeliverableType> returnValues = results.ToList();
            db.Close();
            return returnValues;
        }

        /// <summary>
        /// Upserts a printer by name. When defaultPrinter is true, every existing row is cleared
        /// first, so at most one printer remains the default after this call. Passing false for the
        /// current default leaves no default, and GetPrimaryPrinter then falls back to the first
        /// row.
        /// </summary>
        public Printer SavePrinter(string name, bool sortByPolicy, bool roundRobinByPolicy, bool defaultPrinter, bool useDocumentTypeSorting)
        {
            using (SQLiteConnection db = new SQLiteConnection(this.configFile))
            {
                if (defaultPrinter)
                {
                    // all other printers need to be set to false
                    db.Execute("UPDATE Printer SET DefaultPrinter = 0");
                }
                // first check to see if this printer is already in the database
                TableQuery<Printer> results = db.Table<Printer>().Where(s => s.Name.Equals(name));
                Printer printer;
                if (results.Count() == 0)
                {
                    this.LogIt("Printer: " + name + " doesn't exist. Creating.", "info");
                    // insert the printer and get the id
                    printer = new Printer()
                    {
                        Id = Guid.NewGuid(),
                        Name = name,
                        DefaultPrinter = defaultPrinter,
                        RoundRobinByPolicy = roundRobinByPolicy,
                        SortByPolicy = sortByPolicy,
                        UseDocumentTypeSorting = useDocumentTypeSorting,
                        UseDocumentTypeRouting = false,
                        DateAdded = DateTime.Now
                    };
                    // A new printer starts with document-type routing switched off.
                    db.Insert(printer);
                }
                else
                {
                    // An existing row keeps its Id, name, routing flag and DateAdded; only the
                    // four settings passed in change.
                    printer = results.First();
                    printer.DefaultPrinter = defaultPrinter;
                    printer.RoundRobinByPolicy = roundRobinByPolicy;
                    printer.SortByPolicy = sortByPolicy;
                    printer.UseDocumentTypeSorting = useDocumentTypeSorting;
                    db.Update(printer);
                    this.LogIt("Printer: " + printer.Name + " already exists.", "info");
                }
                return printer;
            }
        }

        /// <summary>
        /// Upserts a tray keyed by name and printer. With overwriteIfExists false, an existing tray
        /// is returned unchanged. Otherwise its Enabled flag is replaced with the new value.
        /// </summary>
        public Tray SaveTray(string name, Guid printerId, bool enabled, bool overwriteIfExists = true)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            TableQuery<Tray> results = db.Table<Tray>().Where(s => s.Name.Equals(name)).Where(s => s.PrinterId.Equals(printerId));
            Tray tray;
            if (results.Count() == 0)
            {
                this.LogIt("Printer: " + name + " doesn't exist. Creating.", "info");
                tray = new Tray()
                {
                    Id = Guid.NewGuid(),
                    PrinterId = printerId,
                    Name = name,
                    Enabled = enabled,
                    DateAdded = DateTime.Now,
                };
                db.Insert(tray);
            }
            else
            {
                tray = results.First();
                if(overwriteIfExists)
                {
                    this.LogIt("Tray: " + tray.Name + " already exists. Updating.", "info");
                    // Name and PrinterId already equal the lookup values, so Enabled is the only
                    // field that actually changes.
                    tray.Name = name;
                    tray.Enabled = enabled;
                    tray.PrinterId = printerId;
                    db.Update(tray);
                }
                else
                {
                    this.LogIt("Tray: " + tray.Name + " already exists. NOT updating because overwriteIfExists is false.", "info");
                }
            }
            db.Close();
            return tray;
        }

        /// <summary>
        /// Returns the printer's deliverable-type sort rows in ascending SortOrder. An unknown
        /// printer gives an empty list.
        /// </summary>
        public List<PrinterDeliverableTypeSort> GetPrinterDeliverableTypeSort(Printer printer)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            string sql = "SELECT * FROM PrinterDeliverableTypeSort WHERE PrinterId = ? ORDER BY SortOrder ASC";

            this.LogIt(sql, "info");

            var pdts = db.Query<PrinterDeliverableTypeSort>(sql, printer.Id.ToString());
            db.Close();
            return pdts;
        }

        /// <summary>
        /// Returns all deliverable types ordered by SortOrder. The system types seeded by CreateDB
        /// hold 0 to 9, and batch labels added by GetBatchLabels take the type count at the moment
        /// they are inserted.
        /// </summary>
        public List<DeliverableType> GetDeliverableTypes()
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            List<DeliverableType> returnList = new List<DeliverableType>();
            List<DeliverableType> results = new List<DeliverableType>();
            string sql = "SELECT * FROM DeliverableType ORDER BY SortOrder ASC";
            this.LogIt(sql, "info");
            results = db.Query<DeliverableType>(sql);
            foreach (var type in results)
            {
                returnList.Add(type);
            }
            db.Close();
            return returnList;
        }

        /// <summary>
        /// Inserts the object as it is, without the duplicate-name check that SaveDeliverableType
        /// makes. GetBatchLabels checks names itself before calling this.
        /// </summary>
        public void InsertNewDeliverableType(DeliverableType theDoc)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            db.Insert(theDoc);
            db.Close();
        }

        /// <summary>
        /// Five credential keys are excluded by name in the SQL, so the returned list never carries
        /// those values. Any new secret setting has to be added to this list to stay out of the
        /// result.
        /// </summary>
        public List<Setting> GetSettings()
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            List<Setting> returnList = new List<Setting>();
            List<Setting> results = new List<Setting>();
            string sql = "SELECT * FROM Setting WHERE Key NOT IN ('BriteCoreAPIKey', 'DeadManSnitchPassword', 'SendGridUser', 'SendGridPassword', 'SendGridApiKey')";
            this.LogIt(sql, "info");
            results = db.Query<Setting>(sql);
            foreach (var setting in results)
            {
                returnList.Add(setting);
            }
            db.Close();
            return returnList;
        }

        /// <summary>
        /// Returns the first type with exactly that name, or null when there is none.
        /// </summary>
        public DeliverableType GetDeliverableTypeByName(string deliverableTypeName)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            DeliverableType deliverableType;
            string sql = "SELECT * FROM DeliverableType WHERE Name = ?";
            this.LogIt(sql, "info");
            deliverableType = db.Query<DeliverableType>(sql, deliverableTypeName).FirstOrDefault();
            db.Close();
            return deliverableType;
        }

        /// <summary>
        /// Returns printer names only, with the default printer first. Rows that tie on the flag
        /// come in no fixed order.
        /// </summary>
        public List<string> GetPrinters()
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            List<string> returnList = new List<string>();
            string sql = "SELECT * FROM Printer ORDER BY DefaultPrinter DESC";
            this.LogIt(sql, "info");
            List<Printer> results = db.Query<Printer>(sql);
            foreach (var printer in results)
            {
                returnList.Add(printer.Name);
            }
            db.Close();
            return returnList;
        }

        /// <summary>
        /// Ordered by name. The lowercase column name still matches because SQLite treats column
        /// names case-insensitively.
        /// </summary>
        public List<LocalFile> GetLocalFiles()
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            List<LocalFile> returnList = new List<LocalFile>();
            string sql = "SELECT * FROM LocalFile ORDER BY name ASC";
            this.LogIt(sql, "info");
            List<LocalFile> results = db.Query<LocalFile>(sql);
            foreach (var file in results)
            {
                returnList.Add(file);
            }
            db.Close();
            return returnList;
        }

        /// <summary>
        /// Deletes by id. An unknown id removes nothing and raises no error.
        /// </summary>
        public void DeleteLocalFile(Guid localFileId)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            db.Execute("DELETE FROM LocalFile WHERE Id = ?", localFileId.ToString());
            this.LogIt(String.Format("DELETE FROM LocalFile WHERE Id = {0}", localFileId.ToString()), "info");
            db.Close();
        }

        /// <summary>
        /// Deletes the printer and its trays only when exactly one row has that name. Zero or
        /// duplicate matches are logged as errors and nothing is removed. Tray rows are deleted
        /// first so that none are left pointing at the removed printer id.
        /// </summary>
        public void RemovePrinter(string printerName)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            // first check to see if this printer is already in the database
            TableQuery<Printer> results = db.Table<Printer>().Where(s => s.Name.Equals(printerName));
            if (results.Count() == 1)
            {
                Printer printer = results.First();
                this.LogIt("Printer: " + printerName + " exists. Deleting.", "info");

                db.Execute("DELETE FROM Tray WHERE PrinterId = ?", printer.Id);
                db.Delete<Printer>(printer.Id);
            }
            else
            {
                this.LogIt("Printer: " + printerName + " has a row count of: " + results.Count().ToString() + " Cannot delete.", "error");
            }
            db.Close();
        }

        /// <summary>
        /// Removes only the job row; its deliverables stay in the Deliverable table.
        /// </summary>
        public void DeletePrintJob(Guid printJobId)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            db.Execute("DELETE FROM PrintJob WHERE Id = ?", printJobId.ToString());
            this.LogIt(String.Format("DELETE FROM PrintJob WHERE Id = {0}", printJobId.ToString()), "info");
            db.Close();
        }


        /// <summary>
        /// Upserts by key through GetSetting. For a missing key, GetSetting returns an empty
        /// Setting whose Key is null, and that null Key signals an insert. The method returns the
        /// row's Id, whether newly created or existing.
        /// </summary>
        public Guid SaveSetting(string key, string value, bool overwriteIfExists = true)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);
            Setting setting = this.GetSetting(key);
            if (setting.Key == null)
            {
                this.LogIt("Setting: " + key + " doesn't exist. Creating.", "info");
                // The empty object from GetSetting is filled in and inserted as the new row.
                setting.Id = Guid.NewGuid();
                setting.Key = key;
                setting.Value = value;
                setting.DateAdded = DateTime.Now;
                db.Insert(setting);
            }
            else
            {
                if(overwriteIfExists)
                {
                    this.LogIt("Setting: " + setting.Key + " already exists. Updating.", "info");
                    setting.Key = key;
                    setting.Value = value;
                    db.Update(setting);
                }
                else
                {
                    this.LogIt("Setting: " + setting.Key + " already exists. Not updating because overwriteIfExists is false.", "info");
                }
                
            }
            db.Close();
            return setting.Id;
        }

        /// <summary>
        /// Never returns null. A missing key gives a fresh Setting with every property unset, so
        /// callers test Key or Value for null instead of testing the object.
        /// </summary>
        public Setting GetSetting(string key)
        {
            SQLiteConnection db = new SQLiteConnection(this.configFile);

            // first check to see if this setting is already in the database
            TableQuery<Setting> results = db.Table<Setting>().Where(s => s.Key.Equals(key));

            Setting setting;
            if (results.Count() > 0)
            {
                setting = results.First();
            }
            else {
                setting = new Setting();
            }
            db.Close();
            return setting;
        }

        /// <summary>
        /// A missing key or a null value becomes an empty string, so callers only need to test for
        /// "".
        /// </summary>
        public string GetSettingValue(string key)
        {
            Setting setting = this.GetSetting(key);
            if (setting.Value != null)
            {
                return setting.Value;
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Deletes log and PDF files older than four days and temp files older than one day, judged
        /// by creation time in UTC. One try block wraps all three passes, so an exception in an
        /// earlier pass, such as a missing folder, skips the later passes and is only logged.
        /// </summary>
        public void CleanupFiles()
        {
            try
            {
                this.LogIt("Trying to clean up old files.");
                DateTime currentTime = DateTime.UtcNow;
                TimeSpan maxAge = TimeSpan.FromDays(4); //max age 4 days
                //get the log folder for cleanup
                string logDirectory = Path.GetDirectoryName(this.GetLogFileName("f"));

                // The log folder comes from the NLog target named "f". If that target is missing,
                // GetLogFileName returns "", GetDirectoryName throws, and the catch logs the
                // error.
                FileInfo[] logFiles = new DirectoryInfo(logDirectory).GetFiles("*.log");
                foreach (FileInfo file in logFiles)
                {
                    // Example: a file created five days ago is older than four days and is
                    // deleted; a file created exactly four days ago is kept, because the
                    // comparison is strictly greater.
                    if (currentTime - file.CreationTimeUtc > maxAge)
                    {
                        LogIt(string.Format("Deleting {0} because of age.", file.FullName));
                        System.IO.File.Delete(file.FullName);
                    }
                }

                //get the files folder for cleanup
                string filesDirectory = GetFilesDirectoryPath();

                FileInfo[] pdfFiles = new DirectoryInfo(filesDirectory).GetFiles("*.pdf");
                foreach (FileInfo file in pdfFiles)
                {
                    if (currentTime - file.CreationTimeUtc > maxAge)
                    {
                        LogIt(string.Format("Deleting {0} because of age.", file.FullName));
                        System.IO.File.Delete(file.FullName);
                    }
                }

                //get the temp folder for cleanup
                TimeSpan maxTempFileAge = TimeSpan.FromDays(1); //max age 1 days

                string tempDirectory = GetTempDirectoryPath();

                // Every file in the temp folder is a candidate, whatever its extension, which fits
                // the extensionless Guid names that GetTempFileName builds.
                FileInfo[] tempFiles = new DirectoryInfo(tempDirectory).GetFiles("*");
                int i = 0;
                foreach (FileInfo file in tempFiles)
                {
                    if (currentTime - file.CreationTimeUtc > maxTempFileAge)
                    {
                        System.IO.File.Delete(file.FullName);
                        i++;
                    }
                }
                // The count covers only temp-folder deletions; log and PDF deletions are logged
                // one by one above.
                this.LogIt(string.Format("Deleted {0} files from {1}", i.ToString(), tempDirectory));
            }
            catch(Exception e)
            {
                this.LogIt(string.Format("Error cleaning up files.{0}{1}{2}{3}", Environment.NewLine, e.Message, Environment.NewLine, e.StackTrace), "error");
            }
        }

        public string GetTempDirectoryPath()
        {
            // Builds the same temp folder path on every call. Nothing here creates the folder.
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Titanium Blizzard", "temp");
        }

        public string GetFilesDirectoryPath()
        {
            // Builds the folder path that GetPDFName writes into and CleanupFiles scans for PDFs.
            return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Titanium Blizzard", "files");
        }

        /// <summary>
        /// Only builds a unique path under the temp folder. It creates no file and does not make
        /// sure the folder exists.
        /// </summary>
        public string GetTempFileName()
        {
            string tempPath = GetTempDirectoryPath();
            Guid guid = Guid.NewGuid();
            string tempFilePath = System.IO.Path.Combine(tempPath, guid.ToString());
            return tempFilePath;
        }

        /// <summary>
        /// Requests the batch list from the printing section of the remote settings API, using the
        /// stored base URL and token. It adds a system deliverable type for each returned batch
        /// name that is not already present, and returns a status text for the user in every
        /// handled case.
        /// </summary>
        public string GetBatchLabels()
        {
            string BriteCoreURL = GetSettingValue("BriteCoreURL");
            string BriteCoreAPIKey = GetSettingValue("BriteCoreAPIKey");
            var client = new RestClient(BriteCoreURL);
            var request = new RestRequest("api/v2/settings/get_setting_value", Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(new { 
                token = BriteCoreAPIKey,
                section = "printing",
                option = "batches"
            });
            request.AddHeader("Content-type", "application/json");
            var queryResult = client.Execute(request);
            string result = queryResult.Content;
            // An unauthorized token is detected by a text match on the raw body, before any JSON
            // parsing.
            if (result.Contains("Unauthorized request"))
            {
                this.LogIt("BriteCore responded: Unauthorized request", "error");
                return "Failed to contact BriteCore.";
            }

            // If the body is not JSON of this shape, DeserializeObject throws and the exception
            // leaves this method uncaught.
            APIResponse httpResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<APIResponse>(result);
            if (httpResponse.data == null || httpResponse.data.Count == 0) return "No batch data found.";
            int insertedCount = 0;
            foreach (var item in httpResponse.data)
            {
                bool alreadyExists = false;
                // The type list is reloaded for each item, so a name inserted earlier in this loop
                // counts as existing and SortOrder keeps growing. Example: with 10 types stored,
                // the first new batch gets SortOrder 10 and the next gets 11.
                List<DeliverableType> deliverableTypes = this.GetDeliverableTypes();
                foreach (var type in deliverableTypes)
                {
                    if (type.Name.Equals(item.name)) alreadyExists = true;
                }

                if (!alreadyExists)
                { 
                    DeliverableType newBatch = new DeliverableType()
                    {
                        Id = Guid.NewGuid(),
                        Name = item.name,
                        DateAdded = DateTime.Now,
                        SortOrder = deliverableTypes.Count(),
                        RegEx = false,
                        System = true
                    };
                    this.InsertNewDeliverableType(newBatch);
                    insertedCount++;
                }
            }
            if (insertedCount == 0) return "Success. No new batch labels found.";
            return "Success.  Inserted " + insertedCount.ToString() + " new batch labels.  Please reconfigure Sorting & Routing of your printer.";
        }

        /// <summary>
        /// Uses the cached mail API key setting unless forceRetrieve is set or no key is stored; in
        /// those cases it fetches the key from the remote settings. When that fetch fails, the
        /// result can be null or have an empty key.
        /// </summary>
        public Credentials GetSendGridCredentials(bool forceRetrieve)
        {

            string apiKey = GetSettingValue("SendGridApiKey");
            Credentials credentials = null;
            if (forceRetrieve || String.IsNullOrEmpty(apiKey))
            {
                credentials =  this.GetSendGridCredentialsFromBriteCore();
            } else
            {
                credentials = new Credentials();
                credentials.apiKey = apiKey;
            }
            return credentials;
        }

        /// <summary>
        /// Fetches the credentials setting, reads its data member, and caches the key only when one
        /// is found. If the request was unauthorized, the body passed on is null, DeserializeObject
        /// throws, and the catch turns that into a logged failure with a null result.
        /// </summary>
        private Credentials GetSendGridCredentialsFromBriteCore()
        {
            string json = this.GetBriteCoreSetting("vendors", "sendgrid-data-titanium-blizzard");
            Credentials credentials = null;
            try
            {
                GenericAPIResponse<Credentials> httpResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<GenericAPIResponse<Credentials>>(json);
                credentials = httpResponse.data;
               
            }
            catch (Exception e)
            {
                LogIt("Failed Retriving sendgrid credentials: " + e.Message, "error");
            }

            if (credentials == null || String.IsNullOrEmpty(credentials.apiKey))
            {
                this.LogIt("Retrieving SendGrid User/Password from BriteCore failed.", "error");
            }
            else
            {
                SaveSendGridCredentials(credentials.apiKey);
            }
            return credentials;
        }
        /// <summary>
        /// Always overwrites, so a freshly fetched key replaces any cached one.
        /// </summary>
        private void SaveSendGridCredentials(string apiKey)
        {
            this.SaveSetting("SendGridApiKey", apiKey, true);
        }

        /// <summary>
        /// Posts the section and option with the stored token as a JSON body, and returns the raw
        /// response text. It returns null when the body reports an unauthorized request. Any other
        /// error response is returned as text for the caller to parse.
        /// </summary>
        public string GetBriteCoreSetting(string section, string option)
        {
            string BriteCoreURL = GetSettingValue("BriteCoreURL");
            string BriteCoreAPIKey = GetSettingValue("BriteCoreAPIKey");
            var client = new RestClient(BriteCoreURL);
            var request = new RestRequest("api/v2/settings/get_setting_value", Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.AddBody(new
            {
                token = BriteCoreAPIKey,
                section = section,
                option = option
            });
            request.AddHeader("Content-type", "application/json");
            var queryResult = client.Execute(request);
            string result = queryResult.Content;
            if (result.Contains("Unauthorized request"))
            {
                this.LogIt("BriteCore responded: Unauthorized request", "error");
                return null;
            }
            return result;
        }

        /// <summary>
        /// Same envelope as APIResponse but with a typed data member; it is used to pull
        /// credentials out of a settings response.
        /// </summary>
        public class GenericAPIResponse<T>
        {
            public string success { get; set; }
            public List<string> messages { get; set; }
            public T data { get; set; }
        }

        

        /// <summary>
        /// Holds only the API key, which binds from the data member of the credentials settings
        /// response.
        /// </summary>
        public class Credentials
        {
            public string apiKey { get; set; }
        }
    }

}
