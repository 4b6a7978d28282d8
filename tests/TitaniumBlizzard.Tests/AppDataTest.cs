using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BriteCore;
using Newtonsoft.Json.Linq;

namespace Titanium_Blizzard.Tests
{
    // Each test gets a fresh ApplicationData ($XDG_CONFIG_HOME under Mono) and mail outbox, with the
    // folders and the database the program's start creates, and NLog's file target in that ApplicationData. xunit.runner.json runs the tests one at a time.
    public abstract class AppDataTest : IDisposable
    {
        public const string Queue = "TitaniumBlizzard";
        public const string ApiKey = "stand-in-api-key";
        protected readonly string appData = Path.Combine(Path.GetTempPath(), "titanium-blizzard-tests", Guid.NewGuid().ToString());
        protected readonly ClientConfig config;
        private BriteCoreServer briteCore;

        protected AppDataTest()
        {
            // These variables must be set before new ClientConfig, which picks its database
            // location when it is built (JobTests asserts the file lands under XDG_CONFIG_HOME).
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            Environment.SetEnvironmentVariable("SENDGRID_OUTBOX", Path.Combine(appData, "outbox"));
            NLog.LogManager.LoadConfiguration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NLog.config"));
            config = new ClientConfig();
            Directory.CreateDirectory(config.GetFilesDirectoryPath());
            Directory.CreateDirectory(config.GetTempDirectoryPath());
            config.CreateDB();
        }

        // Starts the BriteCore stand-in on a free loopback port with its shipped data, and points the
        // program's settings at it.
        protected string StartBriteCore(string apiKey = ApiKey)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string address = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            briteCore = new BriteCoreServer(address, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
            briteCore.Start();
            config.SaveSetting("BriteCoreURL", "http://" + address);
            config.SaveSetting("BriteCoreAPIKey", apiKey);
            return "http://" + address;
        }

        protected string[] FileIdsToBePrinted()
        {
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // The request covers all of 2026 with reprint and include_claims off, so the
                // answer lists only non-claim documents not yet marked printed.
                string answer = client.UploadString(config.GetSettingValue("BriteCoreURL") + "/api/v1/printing/getToBePrinted",
                    "{\"api_key\": \"" + ApiKey + "\", \"from_date\": \"2026-01-01\", \"to_date\": \"2026-12-31\", \"reprint\": false, \"include_claims\": false}");
                return JObject.Parse(answer)["files"].Select(f => (string)f["file_id"]).ToArray();
            }
        }

        protected static int CupsJobCount()
        {
            // With "-W all", lpstat lists completed jobs as well as pending ones, so a job
            // submitted during a test is counted even after it has finished.
            ProcessStartInfo startInfo = new ProcessStartInfo("lpstat", "-W all -o " + Queue) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process lpstat = Process.Start(startInfo))
            {
                string output = lpstat.StandardOutput.ReadToEnd();
                lpstat.WaitForExit();
                // Each job is one line. Empty entries are dropped, so the trailing newline adds
                // nothing and an empty queue gives 0.
                return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
            }
        }

        public void Dispose()
        {
            briteCore?.Stop();
            Directory.Delete(appData, true);
        }
    }
}
