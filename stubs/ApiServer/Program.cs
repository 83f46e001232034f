// Stand-in for the company's web API (company_api_url), which can't be had here.
// Usage: mono ApiServer.exe PORT DATA_FOLDER
// The queues are JSON files in DATA_FOLDER (kroll_queue.json, print_queue.json, paper_queue.json, licenses.json, ...), each row with "status": "pending" until
// it is answered; answers are written back into the row and every call's body is appended to calls.log.
// Uploaded pages go to papers.json; DATA_FOLDER/files holds the forms and licence files that /files/NAME serves.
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
        private int turn;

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
                { "GetPaperQueue", PaperOrder },
                { "GetCurrentLicense", body => new JArray(Load("licenses.json").Where(l => (string)l["status"] == "open"
                    && (string)l["facility_code"] == (string)body["facility_code"] && (string)l["paper_template_code"] == (string)body["paper_template_code"]).Take(1)) },
                { "ReserveLicense", body => Update("licenses.json", "licence_code", body, "last_page_address", body["page_address"]) },
                { "CloseLicense", body => Update("licenses.json", "licence_code", body, "status", "closed") },
                { "CreatePaperInfo", body => Record("papers.json", "paper", body) },
                { "CreateMetaInfo", body => Record("papers.json", "meta", body) },
                { "GetPackingSlip", PackingSlip },
                { "UpdatePaperQueueStatus", body => Update("paper_queue.json", "id", new JObject { { "id", (string)body["queue_id"] } }, "log", body["log"], "done") },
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
                if (action.StartsWith("files/"))
                {
                    // the blank forms and licence files that the *_url values name
                    byte[] file = File.ReadAllBytes(Path.Combine(folder, "files", Path.GetFileName(action)));
                    context.Response.OutputStream.Write(file, 0, file.Length);
                    context.Response.Close();
                    return;
                }
                string text = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                JObject body = text.Length == 0 ? new JObject() : JObject.Parse(text);
                lock (sync)
                {
                    File.AppendAllText(Path.Combine(folder, "calls.log"),
                        new JObject { { "action", action }, { "body", body } }.ToString(Formatting.None) + "\n");
                    if (!actions.ContainsKey(action))
                        throw new InvalidOperationException("unknown action " + action);
                    JToken data = actions[action](body);
                    foreach (JValue url in data == null ? new JValue[0] : data.SelectTokens("$..*").OfType<JValue>()
                        .Where(v => v.Path.EndsWith("_url") && ((string)v ?? "").StartsWith("/")).ToArray())
                        url.Value = context.Request.Url.GetLeftPart(UriPartial.Authority) + (string)url;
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
        /// The pending rows of one shape (the same keys): the API sends pages of one kind (pen or keyboard) per answer,
        /// and answers take turns among the kinds still pending
        /// </summary>
        private JToken SameShape(JToken rows)
        {
            Func<JToken, string> shape = row => string.Join(",", ((JObject)row).Properties().Select(p => p.Name).OrderBy(n => n));
            List<string> shapes = rows.Select(shape).Distinct().OrderBy(s => s).ToList();
            string next = shapes.Count == 0 ? null : shapes[turn++ % shapes.Count];
            return new JArray(rows.Where(row => shape(row) == next));
        }

        /// <summary>
        /// A pending order of the store, the pending orders taking turns (one that fails stays pending): the order,
        /// its residents and its form's fields
        /// </summary>
        private JToken PaperOrder(JObject body)
        {
            JArray pending = (JArray)Pending("paper_queue.json", body);
            if (pending.Count == 0)
                return new JObject();
            JObject order = (JObject)pending[turn++ % pending.Count];
            JObject orderData = (JObject)order.DeepClone();
            orderData.Remove("patients");
            orderData.Remove("fields");
            orderData.Remove("log");
            return new JObject { { "patternOrderData", new JArray(orderData) }, { "patientData", order["patients"] }, { "paperTypeFieldsData", order["fields"] } };
        }

        /// <summary>Sets one value of the row whose key matches (and its status, when given)</summary>
        private JToken Update(string file, string key, JObject body, string name, JToken value, string status = null)
        {
            JArray rows = Load(file);
            JObject row = rows.OfType<JObject>().FirstOrDefault(r => (string)r[key] == (string)body[key]);
            if (row == null)
                return null;
            row[name] = value;
            if (status != null)
                row["status"] = status;
            Save(file, rows);
            return row;
        }

        /// <summary>Keeps what was sent, as one more row</summary>
        private JToken Record(string file, string kind, JObject body)
        {
            JArray rows = Load(file);
            JObject row = new JObject(body.Properties().Where(p => !p.Name.StartsWith("company_")));
            row["kind"] = kind;
            rows.Add(row);
            Save(file, rows);
            return new JObject { { "page_address", body["page_address"] } };
        }

        /// <summary>The order's packing slip as a PDF (base64): the order, then each page printed with its resident</summary>
        private JToken PackingSlip(JObject body)
        {
            JObject order = Load("paper_queue.json").OfType<JObject>().FirstOrDefault(o => (string)o["id"] == (string)body["queue_id"]);
            if (order == null)
                return null;
            List<string> lines = new List<string> { "Packing slip - order " + order["id"] + ", batch " + order["batch_code"],
                order["facility_name"] + ", " + order["unit_name"] + " - " + order["paper_type_code"], "" };
            foreach (JObject meta in Load("papers.json").OfType<JObject>().Where(p => (string)p["kind"] == "meta" && (string)p["queue_id"] == (string)body["queue_id"]))
            {
                JToken resident = JArray.Parse((string)meta["meta_data"]).FirstOrDefault();
                lines.Add("Page " + meta["page_count"] + "  " + meta["page_address"] + "  " + (resident == null ? "blank form" : resident["patient_fname"] + " " + resident["patient_lname"]));
            }
            using (PdfSharpCore.Pdf.PdfDocument document = new PdfSharpCore.Pdf.PdfDocument())
            using (MemoryStream pdf = new MemoryStream())
            {
                using (PdfSharpCore.Drawing.XGraphics graphics = PdfSharpCore.Drawing.XGraphics.FromPdfPage(document.AddPage()))
                {
                    PdfSharpCore.Drawing.XFont font = new PdfSharpCore.Drawing.XFont("Arial", 11);
                    for (int i = 0; i < lines.Count; i++)
                        graphics.DrawString(lines[i], font, PdfSharpCore.Drawing.XBrushes.Black, 50, 60 + 16 * i);
                }
                document.Save(pdf);
                return Convert.ToBase64String(pdf.ToArray());
            }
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
