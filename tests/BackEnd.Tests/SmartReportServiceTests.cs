/*
 * Checks one full print run of SmartAppManager: two timer ticks take the queued pages from the
 * API's print queue, draw them as images, save a PDF and send two jobs to the CUPS "PDF" queue.
 * The test first writes the registry values and adds a keyboard text item to the second queue row.
 * It then checks the row statuses, the new job count, the grayscale images, the PDF name and dark
 * pixels at fixed points.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;

using Newtonsoft.Json.Linq;
using SmartReportService;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Joining the "services" collection gives this class the shared TestEnvironment, and xUnit
    /// runs the tests of one collection one after another, not in parallel.
    /// </summary>
    [Collection("services")]
    public class SmartReportServiceTests
    {
        private readonly TestEnvironment env;

        public SmartReportServiceTests(TestEnvironment env)
        {
            this.env = env;
        }

        private static int CupsJobs()
        {
            // "-W all" lists finished and unfinished jobs, and each job line starts with "PDF-"
            // and the job id, so comparing two counts gives the number of jobs added in between.
            ProcessStartInfo start = new ProcessStartInfo("lpstat", "-W all -o PDF") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
                return process.StandardOutput.ReadToEnd().Split('\n').Count(line => line.StartsWith("PDF-"));
        }

        /// <summary>
        /// GetBrightness ranges from 0 (black) to 1 (white), so any pixel under 0.6 counts as
        /// drawn.
        /// </summary>
        private static bool Inked(string image, int x, int y)
        {
            using (Bitmap bitmap = new Bitmap(Path.Combine("TempImages", image)))
                return bitmap.GetPixel(x, y).GetBrightness() < 0.6;
        }

        [Fact]
        public void TimerDrawsAndPrintsEachPageOfAnInstalledPrinter()
        {
            env.SetRegistry("SmartReport", "user_name", "report", "store_code", "S100", "store_name", "Main St", "machine_id", "M1");
            Directory.CreateDirectory("C:/SmartReport/PDF");
            // Clearing earlier images makes the "*_GR.png" count further down see only this run's
            // output.
            if (Directory.Exists("TempImages"))
                Directory.Delete("TempImages", true);
            int jobs = CupsJobs();
            // The added item goes into the ba_meta list of the first keyboard_meta entry of the
            // second row; its text is checked near y 787 at the end.
            JArray queue = env.Queue("print_queue.json");
            ((JArray)queue[1]["keyboard_meta"][0]["ba_meta"]).Add(JObject.Parse("{ x: '300', y: '780', width: '200', height: '40', is_type: 3, value: 'Seen by nurse' }"));
            env.SetQueue("print_queue.json", queue);
            SmartAppManager manager = new SmartAppManager();
            manager.objtimer_Elapsed(null);   // the pages of one kind (pen or keyboard)
            manager.objtimer_Elapsed(null);   // the pages of the other kind

            JObject[] rows = env.Queue("print_queue.json").Cast<JObject>().ToArray();
            // The third row stays pending, so two ticks print only two rows.
            Assert.Equal(new[] { "done", "done", "pending" }, rows.Select(row => (string)row["status"]));
            // the printer's status as CUPS gave it
            System.Enum.Parse(typeof(System.Printing.PrintQueueStatus), (string)rows[0]["printer_status"]["QueueStatus"]);
            // One new CUPS job for each row marked done.
            Assert.Equal(jobs + 2, CupsJobs());
            Assert.Equal(2, Directory.GetFiles("TempImages", "*_GR.png").Length);
            // The PDF name joins row fields and the registry's store_name with '^'.
            Assert.Contains(Directory.GetFiles("C:/SmartReport/PDF"), file => Path.GetFileName(file).StartsWith("12^Main St^Maple Grove Care^East Wing^102^Henry Brown^"));
            // pen strokes of file_data, then of paper_data and of the keyboard item's stroke
            Assert.True(Inked("71_0_12_3-11.png", 200, 300));
            Assert.True(Inked("71_0_12_4-12.png", 350, 500));
            Assert.True(Inked("71_0_12_4-12.png", 250, 650));
            // A blank spot below the strokes shows the page is not dark all over.
            Assert.False(Inked("71_0_12_4-12.png", 250, 800));
            // the text of a keyboard item that is neither strokes nor a check mark
            using (Bitmap page = new Bitmap("TempImages/71_0_12_4-12.png"))
                Assert.Contains(Enumerable.Range(300, 80), x => page.GetPixel(x, 787).GetBrightness() < 0.6);
        }
    }
}
