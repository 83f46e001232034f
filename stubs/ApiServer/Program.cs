// Stand-in for the company's web API (company_api_url), which can't be had here.
// Usage: mono ApiServer.exe PORT DATA_FOLDER
// The queues are JSON files in DATA_FOLDER (kroll_queue.json, print_queue.json, ...), each row with "status": "pending" until
// it is answered; answers are written back into the row and every call's body is appended to calls.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiServer
{
    public class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private readonly Dictionary<string, Func<JObject, JToken>> actions;
        private readonly object sync = new object();

        public Server(int port, string folder)
        {
            this.folder = folder;
            listener.Prefixes.Add("http://localhost:" + port + "/");
            actions = new Dictionary<string, Func<JObject, JToken>>
            {
                { "GetKrollQueue", body => Pending("kroll_queue.json", body) },
                { "UpdateKrollQueue", body => Answer("kroll_queue.json", "id", body) },
                { "GetPrintQueue", body => SameShape(Pending("print_queue.json", body)) },
                { "UpdatePrintQueue", body => Answer("print_queue.json", "print_queue_id", body) },
            };
        }

        public static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("API stand-in listening on port " + args[0] + ", data in " + args[1]);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public void Stop()
        {
            listener.Close();
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = listener.EndGetContext(result); listener.BeginGetContext(OnRequest, null); }
            catch (Exception) { return; }

            JObject answer;
            try
            {
                string action = context.Request.Url.AbsolutePath.Trim('/');
                string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                JObject body = text.Length == 0 ? new JObject() : JObject.Parse(text);
                lock (sync)
                {
                    File.AppendAllText(Path.Combine(folder, "calls.log"),
                        new JObject { { "action", action }, { "body", body } }.ToString(Formatting.None) + "\n");
                    if (!actions.ContainsKey(action))
                        throw new InvalidOperationException("unknown action " + action);
                    JToken data = actions[action](body);
                    answer = data == null
                        ? new JObject { { "status", "fail" }, { "message", "not found" } }
                        : new JObject { { "status", "success" }, { "data", data } };
                }
            }
            catch (Exception ex)
            {
                answer = new JObject { { "status", "fail" }, { "message", ex.Message } };
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private JArray Load(string file)
        {
            string path = Path.Combine(folder, file);
            return File.Exists(path) ? JArray.Parse(File.ReadAllText(path)) : new JArray();
        }

        private void Save(string file, JArray rows)
        {
            File.WriteAllText(Path.Combine(folder, file), rows.ToString());
        }

        /// <summary>The pending rows of the caller's store</summary>
        private JToken Pending(string file, JObject body)
        {
            return new JArray(Load(file).Where(row => (string)row["status"] == "pending"
                && (string)row["store_code"] == (string)body["store_code"]));
        }

        /// <summary>
        /// The pending rows with the same keys as the first: the API sends pages of one kind (pen or keyboard) per answer
        /// </summary>
        private JToken SameShape(JToken rows)
        {
            Func<JToken, string> shape = row => string.Join(",", ((JObject)row).Properties().Select(p => p.Name).OrderBy(n => n));
            return new JArray(rows.Where(row => shape(row) == shape(rows.First())));
        }

        /// <summary>Marks the row whose key matches as done and keeps what was sent in it</summary>
        private JToken Answer(string file, string key, JObject body)
        {
            JArray rows = Load(file);
            JObject row = rows.OfType<JObject>().FirstOrDefault(r => (string)r[key] == (string)body[key]);
            if (row == null)
                return null;
            foreach (JProperty sent in body.Properties().Where(p => !p.Name.StartsWith("company_")))
                row[sent.Name] = sent.Value;
            row["status"] = "done";
            Save(file, rows);
            return row;
        }
    }
}
