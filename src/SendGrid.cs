/*
 * Builds and sends notification emails through SendGrid for print jobs, errors, log and config
 * files, and DataDog events. Every public method builds a SendGridMessage and ends in Send, which
 * reads the API key from ClientConfig and blocks until delivery finishes. Print job and error
 * emails first send a matching DataDog event email, then return the result of sending their own
 * message. Most body parts are assembled twice, as HTML with tables from GetMyTable and as plain
 * text. Failures are logged through ClientConfig and reported as false, with no exception reaching
 * the caller.
 */
using System;
using System.Net.Mail;
using Newtonsoft.Json;
using SendGrid;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.IO;

namespace Titanium_Blizzard
{
    /// <summary>
    /// The unqualified name SendGrid inside this class means the class itself, which is why the
    /// library types are written with global::.
    /// </summary>
    public class SendGrid
    {
        public ClientConfig myClientConfig;

        public SendGrid()
        {
            myClientConfig = new ClientConfig();
        }

        /// <summary>
        /// Waits synchronously on the async delivery, so the caller is blocked until SendGrid
        /// answers; a failed delivery surfaces as an exception from Wait, and true is returned only
        /// when none was thrown.
        /// </summary>
        public bool Send(global::SendGrid.SendGridMessage message)
        {
            ClientConfig.Credentials credentials = myClientConfig.GetSendGridCredentials(false);
            var transportWeb = new global::SendGrid.Web(credentials.apiKey);
            System.Threading.Tasks.Task.Run(() => transportWeb.DeliverAsync(message)).Wait();
            myClientConfig.LogIt("DEBUG: Message has been sent to SendGrid", "info");
            return true;
        }

        /// <summary>
        /// Mutates the caller's tags list: four tags for environment, client name, version and OS
        /// are appended to any list passed in. The body is the DataDog event serialized as JSON,
        /// and a failure anywhere yields false.
        /// </summary>
        public bool SendDataDogEventEmail(string title, string text, List<string> tags = null, DataDog.EventPriority priority = DataDog.EventPriority.normal, DataDog.EventType type = DataDog.EventType.info)
        {
            try
            {
                var email = new SendGridMessage();
                email.AddTo("event-your-key-1@dtdg.co");
                email.From = new MailAddress("devops@company.example", "Titanium Blizzard");
                email.Subject = title;
                if (tags == null)
                {
                    tags = new List<string>();
                }
                tags.Add("environment:titaniumblizzard");
                tags.Add(string.Format("client_name:{0}", myClientConfig.GetBaseName()));
                tags.Add(string.Format("titaniumblizzard_version:{0}", myClientConfig.GetRunningVersion()));
                tags.Add(string.Format("titaniumblizzard_os:{0}", myClientConfig.GetOSFriendlyName()));
                email.Text = DataDog.EventPayload.Create(title, text, tags, priority, type).ToJson();
                return (Send(email));
            }
            catch
            {
                myClientConfig.LogIt("COULD NOT SEND DATADOG EVENT EMAIL", "error");
                return false;
            }
        }

        public bool SendPrintJobEmail(PrintJob printJob, List<Deliverable> deliverables, List<Deliverable> notPrintedDeliverables = null, string emailAddresses = "event-your-key-2@dtdg.co", bool devOps = true)
        {
            myClientConfig.LogIt("DEBUG: Attempting to send print job email to: " + emailAddresses, "info");
            try
            {
                // Addresses are split on commas without trimming, so "a, b" produces a second
                // address that starts with a space.
                var toAddyList = emailAddresses.Split(',').ToList();
                if (notPrintedDeliverables == null)
                {
                    notPrintedDeliverables = new List<Deliverable>();
                }
                var email = new SendGridMessage();
                foreach (string toAddy in toAddyList)
                {
                    email.AddTo(toAddy);
                }
                email.From = new MailAddress("admin@company.example", "Titanium Blizzard");
                // Example: 3 printed and 1 unprinted deliverable give a "Partially Complete"
                // subject, HTML headers of 3 and 1, a warning DataDog event, and the log attached
                // when devOps is true; with none unprinted it is "Complete" with a success event.
                if (notPrintedDeliverables.Count > 0) // partial failure
                {
                    email.Subject = "Print Job Partially Complete For: " + myClientConfig.GetSettingValue("BriteCoreURL");
                }
                else
                {
                    email.Subject = "Print Job Complete For: " + myClientConfig.GetSettingValue("BriteCoreURL");
                }
                string friendlyOSName = myClientConfig.GetOSFriendlyName();
                string publicIP = myClientConfig.GetPublicIP();
                if (notPrintedDeliverables.Count > 0)
                {
                    email.Html = string.Format("<h4>Number of Printed Files: {0}</h4>", deliverables.Count);
                    email.Html += string.Format("<h4>Number of Un-Printed Files: {0}</h4>", notPrintedDeliverables.Count);
                }
                else
                {
                    email.Html = string.Format("<h4>Number of Files: {0}</h4>", deliverables.Count);
                }
                // devOps controls the diagnostic sections (job times, OS, public IP, version, the
                // full settings table) and the log attachment; the counts and file tables are sent
                // either way.
                if (devOps)
                {
                    email.Html += "<hr />";
                    email.Html += string.Format("<h4>Started: {0}</h4>", printJob.DateStarted);
                    email.Html += string.Format("<h4>Completed: {0}</h4>", printJob.DateFinished);
                    email.Html += "<hr />";
                    email.Html += string.Format("<h4>Friendly OS Name</strong>: {0}</h4>", friendlyOSName);
                    email.Html += string.Format("<h4>Public IP: {0}</h4>", publicIP);
                    email.Html += string.Format("<h4>Titanium Blizzard Version: {0}</h4>", myClientConfig.GetRunningVersion());
                }
                if (printJob.Manual == true)
                {
                    email.Html += "<h4>*** Manual Print Job ***</h4>";
                }
                if (devOps)
                {
                    var settings = myClientConfig.GetSettings();
                    email.Html += myClientConfig.GetMyTable<Setting>(
                        settings,
                        x => x.Key,
                        x => x.Value
                    );
                }
                email.Html += string.Format("<h4>Printed Files:</h4>");
                email.Html += myClientConfig.GetMyTable<Deliverable>(
                    deliverables,
                    x => x.PrintDate,
                    x => x.PolicyNumber,
                    x => x.Name,
                    x => x.FileType
                );
                if (notPrintedDeliverables.Count > 0)
                {
                    email.Html += string.Format("<h4>NOT Printed Files:</h4>");
                    email.Html += myClientConfig.GetMyTable<Deliverable>(
                        notPrintedDeliverables,
                        x => x.PrintDate,
                        x => x.PolicyNumber,
                        x => x.Name,
                        x => x.FileType
                    );
                }
                // The plain text part carries only the printed count and diagnostics, not the file
                // tables.
                email.Text = string.Format("Number of Files: {0}\n\n", deliverables.Count);
                if (devOps)
                {
                    email.Text += string.Format("Friendly OS Name: {0}\n\n", friendlyOSName);
                    email.Text += string.Format("Public IP: {0}\n\n", publicIP);
                    email.Text += string.Format("Titanium Blizzard Version: {0}\n\n", myClientConfig.GetRunningVersion());
                }
                if (printJob.Manual == true)
                {
                    email.Text += "*** Manual Print Job ***\n\n";
                }
                if ((notPrintedDeliverables.Count > 0) && (devOps == true))
                {
                    email.AddAttachment(myClientConfig.GetLogFileName("f") ?? "");
                }
                // The event result is ignored, so a failed DataDog email does not stop the main
                // email from being sent.
                SendDataDogEventEmail(email.Subject, email.Text, new List<string> { "titaniumblizzard:printjob" }, DataDog.EventPriority.normal, (notPrintedDeliverables.Count > 0) ? DataDog.EventType.warning : DataDog.EventType.success);
                return (Send(email));
            }
            catch (Exception e)
            {
                myClientConfig.LogIt("COULD NOT SEND PRINT JOB EMAIL: " + e.ToString(), "error");
                return false;
            }
        }

        /// <summary>
        /// Only "Log" and "Config" add an attachment; any other fileType sends the diagnostics body
        /// alone.
        /// </summary>
        public bool SendFileEmail(string fileType)
        {
            try
            {
                var email = new SendGridMessage();
                email.AddTo("devops@company.example");
                email.From = new MailAddress("devops@company.example", "Titanium Blizzard");
                email.Subject = string.Format("{0} File For: {1}", fileType, myClientConfig.GetSettingValue("BriteCoreURL"));
                string friendlyOSName = myClientConfig.GetOSFriendlyName();
                string publicIP = myClientConfig.GetPublicIP();
                email.Html = string.Format("<h4>Friendly OS Name</strong>: {0}</h4>", friendlyOSName);
                email.Html += string.Format("<h4>Public IP: {0}</h4>", publicIP);
                email.Html += string.Format("<h4>Titanium Blizzard Version: {0}</h4>", myClientConfig.GetRunningVersion());
                email.Text = string.Format("Friendly OS Name: {0}\n\n", friendlyOSName);
                email.Text += string.Format("Public IP: {0}\n\n", publicIP);
                email.Text += string.Format("Titanium Blizzard Version: {0}\n\n", myClientConfig.GetRunningVersion());
                if (fileType == "Log")
                {
                    email.AddAttachment(myClientConfig.GetLogFileName("f") ?? "");
                }
                else if (fileType == "Config")
                {
                    // The config file is copied to a backup in the application data folder,
                    // overwriting any earlier copy, and the copy is attached rather than the live
                    // file.
                    string backUpPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "titanium_blizzard.backup.db3");
                    File.Copy(myClientConfig.configFile, backUpPath, true);
                    email.AddAttachment(backUpPath ?? "");
                }
                return (Send(email));
            }
            catch (Exception e)
            {
                myClientConfig.LogIt("COULD NOT SEND LOG EMAIL: " + e.ToString(), "error");
                return false;
            }
        }

        public bool SendErrorEmail(string subject, string error)
        {
            // Logged before the try so the error is recorded even when building or sending the
            // email fails.
            myClientConfig.LogIt(error, "error");
            try
            {
                var email = new SendGridMessage();
                email.AddTo("event-your-key-2@dtdg.co");
                email.From = new MailAddress("devops@company.example", "Titanium Blizzard");
                email.Subject = subject;
                string friendlyOSName = myClientConfig.GetOSFriendlyName();
                string publicIP = myClientConfig.GetPublicIP();
                var localSystemInfo = myClientConfig.GetLocalSystemInfo();
                var localIPInfo = myClientConfig.GetLocalIPInfo();
                email.Html = string.Format("<h2>Error:</h2><pre>{0}</pre><h3>DEBUG INFORMATION</h3>", error);
                email.Html += string.Format("<h4>Friendly OS Name</strong>: {0}</h4>", friendlyOSName);
                email.Html += string.Format("<h4>Public IP: {0}</h4>", publicIP);
                email.Html += string.Format("<h4>Titanium Blizzard Version: {0}</h4>", myClientConfig.GetRunningVersion());
                var settings = myClientConfig.GetSettings();
                email.Html += myClientConfig.GetMyTable<Setting>(
                    settings,
                    x => x.Key,
                    x => x.Value
                );
                email.Text = string.Format("{0}\n\nDEBUG INFORMATION:\n\n", error);
                email.Text += string.Format("Friendly OS Name: {0}\n\n", friendlyOSName);
                email.Text += string.Format("Public IP: {0}\n\n", publicIP);
                email.Text += string.Format("Titanium Blizzard Version: {0}\n\n", myClientConfig.GetRunningVersion());
                // Each system info value is expected to look like "Name:- Value", which splits
                // into the two table cells "Name" and "Value".
                string[] delimiters = { ":- " };
                foreach (KeyValuePair<string, List<string>> NameAndValues in localSystemInfo)
                {
                    email.Html += string.Format("<h3>{0}</h3><table>", NameAndValues.Key);
                    email.Text += string.Format("{0}\n\n", NameAndValues.Key);
                    foreach (var value in NameAndValues.Value)
                    {
                        email.Text += string.Format("{0}\n\n", value);
                        var valueArray = value.Split(delimiters, StringSplitOptions.None);
                        // A value without the ":- " separator makes valueArray[1] throw; the catch
                        // then logs and returns false, and no email is sent.
                        email.Html += string.Format("<tr><td><strong>{0}</strong></td><td>{1}</td></tr>", valueArray[0], valueArray[1]);
                    }
                    email.Html += string.Format("</table>");
                }
                email.Text += "NETWORK INFORMATION\n\n";
                email.Html += "<h3>NETWORK INFORMATION</h3><table>";
                foreach (var pair in localIPInfo)
                {
                    email.Text += string.Format("{0}: {1}\n\n", pair.Key, pair.Value);
                    email.Html += string.Format("<tr><td><strong>{0}</strong></td><td>{1}</td></tr>", pair.Key, pair.Value);
                }
                email.Html += string.Format("</table>");
                // The DataDog copy gets only the subject and error text, not the system or network
                // details.
                SendDataDogEventEmail(subject, error, null, DataDog.EventPriority.normal, DataDog.EventType.error);
                return (Send(email));
            }
            catch
            {
                myClientConfig.LogIt("COULD NOT SEND ERROR EMAIL", "error");
                return false;
            }
        }

        public bool SendLogEmail()
        {
            return (SendFileEmail("Log"));
        }

        public bool SendConfigEmail()
        {
            return (SendFileEmail("Config"));
        }
    }
}
