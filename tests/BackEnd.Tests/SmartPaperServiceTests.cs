/*
 * Runs the paper service's timer pass end to end against the test API's JSON files and the local
 * CUPS printers. Each test seeds the licences and the paper queue, runs one pass, then checks the
 * uploaded pages, the licence positions, the files under PrintFiles and the jobs CUPS received.
 * xUnit builds a new instance for each test, so the constructor's registry values, NLog config and
 * cleared folders give every test the same start. Two tests reach private or library members
 * directly.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using SmartPaperService;
using Xunit;

namespace BackEnd.Tests
{
    [Collection("services")]
    public class SmartPaperServiceTests
    {
        private readonly TestEnvironment env;

        public SmartPaperServiceTests(TestEnvironment env)
        {
            this.env = env;
            env.SetRegistry("SmartPaper", "user_name", "paper", "store_code", "S100", "machine_id", "M1");
            // Loads the service's own NLog config, so its file targets write to the paths these
            // tests read.
            LogManager.Configuration = new XmlLoggingConfiguration("SmartPaperService.NLog.config");
            // Removes the output folders of earlier runs; "C:" here is a relative folder that
            // holds the logs.
            foreach (string folder in new[] { "PrintFiles", "C:" })
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            // NLog maps the queue log C:\\logs\queue.log to C:/logs/queue.log, File.Exists and File.Delete take it as one
            // file of that name: the link (as in the README's start) makes them the same file
            Directory.CreateDirectory("C:/logs");
            TestEnvironment.Run("ln", "-sf '../../C:\\\\logs\\queue.log' C:/logs/queue.log");
        }

        /// <summary>
        /// Returns the sample licences with the first licence's last used page set, which fixes
        /// where the next page address starts.
        /// </summary>
        private static JArray Licenses(string lastPageOfL100)
        {
            JArray licenses = JArray.Parse(File.ReadAllText(Path.Combine(TestEnvironment.Data, "licenses.json")));
            licenses[0]["last_page_address"] = lastPageOfL100;
            return licenses;
        }

        /// <summary>
        /// Gives the first sample order under a new id, so each test's pages can be told apart in
        /// papers.json.
        /// </summary>
        private static JObject Order(string id)
        {
            JObject order = (JObject)JArray.Parse(File.ReadAllText(Path.Combine(TestEnvironment.Data, "paper_queue.json")))[0];
            order["id"] = id;
            return order;
        }

        /// <summary>
        /// lpstat -W all lists finished and unfinished jobs, each named after its printer, so the
        /// difference in counts before and after a pass gives the jobs the pass sent.
        /// </summary>
        private static int CupsJobs(string printer)
        {
            ProcessStartInfo start = new ProcessStartInfo("lpstat", "-W all -o " + printer) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
                return process.StandardOutput.ReadToEnd().Split('\n').Count(line => line.StartsWith(printer + "-"));
        }

        private static void Tick()
        {
            SmartPageMgr manager = new SmartPageMgr();
            // OnStart is protected in ServiceBase, so it is called by reflection with no start
            // arguments before the timer pass runs.
            typeof(SmartPageMgr).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(manager, new object[] { new string[0] });
            TestEnvironment.Tick(manager);
        }

        /// <summary>
        /// Returns the page addresses uploaded for one order, of one kind ("paper" or "meta"), in
        /// upload order.
        /// </summary>
        private string[] Pages(string kind, string queue_id)
        {
            return env.Queue("papers.json").Where(p => (string)p["kind"] == kind && (string)p["queue_id"] == queue_id)
                .Select(p => (string)p["page_address"]).ToArray();
        }

        [Fact]
        public void TimerPrintsTheResidentsFormsOnConsecutivePages()
        {
            env.SetQueue("licenses.json", Licenses("71.0.12.3"));
            env.SetQueue("paper_queue.json", new JArray(Order("21")));
            int patternJobs = CupsJobs("Pattern"), slipJobs = CupsJobs("PDF");
            File.WriteAllText("C:/logs/queue.log", "an earlier order\n");   // where NLog writes
            // what an earlier pass of this order left: its log and its first form
            File.WriteAllText("C:/logs/Queue-21.log", "an earlier order\n");
            Directory.CreateDirectory("PrintFiles");
            File.WriteAllText("PrintFiles/Paper-21-1-MAR2-P101.pdf", "an earlier order");
            Tick();

            string[] addresses = { "71.0.12.4", "71.0.12.5", "71.0.12.6", "71.0.12.7" };
            Assert.Equal(addresses, Pages("paper", "21"));
            Assert.Equal(addresses, Pages("meta", "21"));
            JObject[] metas = env.Queue("papers.json").Where(p => (string)p["kind"] == "meta" && (string)p["queue_id"] == "21").Cast<JObject>().ToArray();
            Assert.Equal(new[] { "Alice", "Alice", "Henry", "Henry" }, metas.Select(m => (string)JArray.Parse((string)m["meta_data"])[0]["patient_fname"]));
            Assert.All(env.Queue("papers.json").Where(p => (string)p["kind"] == "paper"), p => Assert.StartsWith("iVBORw0KGgo", (string)p["bg_file"]));
            Assert.Equal("71.0.12.7", (string)env.Queue("licenses.json")[0]["last_page_address"]);
            Assert.Contains("last_page=\"71.0.12.6\"", File.ReadAllText("PaperLicense/F1/control.xml"));
            // One pattern PDF is expected for each of the four pages.
            Assert.Equal(4, Directory.GetFiles("PrintFiles", "*-PS.pdf").Length);
            // the background image of the filled form shows the resident's fields that the blank form's lacks
            Assert.NotEqual(File.ReadAllBytes("PrintFiles/Paper-21-1-MAR2-P101.png"), File.ReadAllBytes("PrintFiles/Paper-21-1-MAR2-P101-mt.png"));
            // The four pages are expected to go to the Pattern printer and one packing slip to the
            // PDF printer.
            Assert.Equal(patternJobs + 4, CupsJobs("Pattern"));
            Assert.Equal(slipJobs + 1, CupsJobs("PDF"));
            Assert.True(File.Exists("PrintFiles/Paper-21-B7.pdf"));

            JObject order = (JObject)env.Queue("paper_queue.json")[0];
            Assert.Equal("done", (string)order["status"]);
            Assert.Contains("Queue # 21", (string)order["log"]);
            // Although queue.log and Queue-21.log held text from an earlier run, the log sent with
            // the order is expected to hold only this pass.
            Assert.DoesNotContain("an earlier order", (string)order["log"]);
            // QosMode ON: the printer's supply levels went with the queue request
            JObject request = env.Calls().Split('\n').Where(line => line.Contains("\"GetPaperQueue\"")).Select(line => (JObject)JObject.Parse(line)["body"]).Last();
            Assert.Equal("127.0.0.1", (string)request["printer_ip"]);
            Assert.Matches("^[0-9]+$", (string)request["toner"]);
        }

        [Fact]
        public void UsedUpLicenseIsClosedAndTheNextPageComesFromTheNextLicense()
        {
            env.SetQueue("licenses.json", Licenses("71.0.12.8"));
            env.SetQueue("paper_queue.json", new JArray(Order("22")));
            Tick();

            JArray licenses = env.Queue("licenses.json");
            Assert.Equal("closed", (string)licenses[0]["status"]);
            Assert.Equal(new[] { "71.0.12.9", "71.0.13.0", "71.0.13.1" }, Pages("paper", "22"));
            Assert.Equal("71.0.13.1", (string)licenses[1]["last_page_address"]);
        }

        [Fact]
        public void MissingLicenseFileGivesNoPageAddress()
        {
            // No licence file lies under PaperLicense/none, so the returned text is expected to
            // hold no dot and cannot be a page address such as 71.0.12.4.
            string page = new SmartLicenseLib.PaperLicenseMgr().GeneratePatternFile("PaperLicense/none", "L9.oal", "L9", "T1", "0", 1, "F1", "", "", "M1", null, 0, 0);
            Assert.DoesNotContain(".", page);
        }

        [Fact]
        public void FilesInsideTheFolderPassWithEitherSeparator()
        {
            // IsInsideFolder is private and static, so it is reached by reflection.
            MethodInfo inside = typeof(SmartPageMgr).GetMethod("IsInsideFolder", BindingFlags.Static | BindingFlags.NonPublic);
            string folder = Directory.GetCurrentDirectory() + "\\FormPDF";
            // Both separators are expected to work: a backslash path and a folder with a trailing
            // slash both count as inside.
            Assert.True((bool)inside.Invoke(null, new object[] { folder, folder + "\\MAR-2.pdf" }));
            Assert.True((bool)inside.Invoke(null, new object[] { folder + "/", folder + "/MAR-2.pdf" }));
            // A path that climbs out through ".." is expected to count as outside, even though it
            // starts with the folder's text.
            Assert.False((bool)inside.Invoke(null, new object[] { folder, folder + "\\..\\SmartPaperService.exe.config" }));
            // A sibling folder whose name only begins with the folder's name (FormPDFOld) is
            // expected to count as outside.
            Assert.False((bool)inside.Invoke(null, new object[] { folder, folder + "Old\\MAR-2.pdf" }));
        }
    }
}
