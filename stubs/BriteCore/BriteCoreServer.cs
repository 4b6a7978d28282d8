// Stand-in for the BriteCore API (the insurer's server): the requests Titanium Blizzard makes, answered
// from a data folder (britecore.json: the API key, whether processing is done, the settings and the
// documents, each with its PDF beside it). markAsPrinted marks documents printed for as long as it runs.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BriteCore
{
    public class BriteCoreServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFolder;
        private readonly JObject data;
        private Thread thread;

        public BriteCoreServer(string address, string dataFolder)
        {
            this.dataFolder = dataFolder;
            data = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "britecore.json")));
            listener.Prefixes.Add(string.Format("http://{0}/", address));
        }

        public void Start()
        {
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    Reply(context, 500, "text/plain", Encoding.UTF8.GetBytes("internal server error"));
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.Trim('/');
            Console.WriteLine("{0} {1}", context.Request.HttpMethod, context.Request.Url.PathAndQuery);
            if (context.Request.HttpMethod == "GET" && path == "gateway" && context.Request.QueryString["method"] == "getAttachment")
            {
                SendDocument(context, context.Request.QueryString["id"]);
                return;
            }
            JObject body;
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
            {
                body = JObject.Parse(reader.ReadToEnd());
            }
            string key = (string)(body["api_key"] ?? body["token"]);
            if (key != (string)data["apiKey"])
            {
                Reply(context, 401, "text/plain", Encoding.UTF8.GetBytes("Unauthorized request"));
                return;
            }
            JArray documents = (JArray)data["documents"];
            switch (path)
            {
                case "api/v1/printing/getToBePrinted":
                    DateTime from = DateTime.Parse((string)body["from_date"]).Date;
                    DateTime to = DateTime.Parse((string)body["to_date"]).Date;
                    bool reprint = (bool)body["reprint"];
                    bool includeClaims = (bool)body["include_claims"];
                    JArray files = new JArray();
                    foreach (JObject document in documents)
                    {
                        DateTime printDate = DateTime.Parse((string)document["print_date"]).Date;
                        if (printDate < from || printDate > to
                            || (!reprint && (string)document["print_state"] == "printed")
                            || (!includeClaims && (bool)document["claim"]))
                        {
                            continue;
                        }
                        JObject file = (JObject)document.DeepClone();
                        file.Remove("claim");
                        file.Remove("pdf");
                        files.Add(file);
                    }
                    SendJson(context, new JObject { ["processing"] = data["processing"], ["files"] = files });
                    break;
                case "api/v1/printing/getAttachment":
                    SendDocument(context, (string)body["file_id"]);
                    break;
                case "api/v1/printing/markAsPrinted":
                    string[] fileIds = body["file_ids"].Select(id => (string)id).ToArray();
                    foreach (JObject document in documents.Where(d => fileIds.Contains((string)d["file_id"])))
                    {
                        document["print_state"] = "printed";
                    }
                    SendJson(context, new JObject { ["success"] = true, ["messages"] = new JArray(), ["data"] = fileIds.Length });
                    break;
                case "api/v1/printing/sendPrintHawkEmail":
                    SendJson(context, new JObject { ["success"] = true, ["messages"] = new JArray("Print Hawk email sent.") });
                    break;
                case "api/v2/settings/get_setting_value":
                    JToken value = data["settings"][(string)body["section"]]?[(string)body["option"]];
                    SendJson(context, new JObject { ["success"] = value != null, ["messages"] = value != null ? new JArray() : new JArray("No such setting."), ["data"] = value });
                    break;
                default:
                    Reply(context, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                    break;
            }
        }

        private void SendDocument(HttpListenerContext context, string fileId)
        {
            JToken document = data["documents"].FirstOrDefault(d => (string)d["file_id"] == fileId);
            if (document == null)
            {
                Reply(context, 404, "text/plain", new byte[0]);
                return;
            }
            Reply(context, 200, "application/pdf", File.ReadAllBytes(Path.Combine(dataFolder, (string)document["pdf"])));
        }

        private static void SendJson(HttpListenerContext context, JObject answer)
        {
            Reply(context, 200, "application/json", Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)));
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, byte[] content)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
            context.Response.OutputStream.Close();
        }
    }
}
