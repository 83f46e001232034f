// Stand-in for the Windows print spooler's API (System.Printing), which Mono lacks: only the members that
// SmartReportService reads, each read from CUPS for that printer (lpoptions for its state, lpstat for its jobs).
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Printing
{
    /// <summary>
    /// These are only some of the members of the real System.Printing.PrintQueueStatus, with the
    /// same values; members such as NoToner, Initializing or PaperProblem are absent, so the CUPS
    /// state can never map to them.
    /// </summary>
    [Flags]
    public enum PrintQueueStatus
    {
        None = 0, Paused = 1, Error = 2, PaperJam = 8, PaperOut = 16, Offline = 128, Busy = 512, Printing = 1024,
        NotAvailable = 4096, Waiting = 8192, Processing = 16384, WarmingUp = 65536, TonerLow = 131072, DoorOpen = 4194304, PowerSave = 16777216
    }

    public class LocalPrintServer : IDisposable
    {
        /// <summary>Nothing to release: no spooler handle is held here</summary>
        public void Dispose() { }

        public PrintQueue GetPrintQueue(string printQueueName)
        {
            return new PrintQueue(printQueueName);
        }
    }

    public class PrintSystemJobInfo
    {
        /// <summary>When the job was submitted, in UTC</summary>
        public DateTime TimeJobSubmitted { get; internal set; }
    }

    public class PrintQueue : IDisposable
    {
        // CUPS printer-state-reasons (without their -error, -warning or -report ending) that set each status
        private static readonly Dictionary<string, PrintQueueStatus> Reasons = new Dictionary<string, PrintQueueStatus>
        {
            { "paused", PrintQueueStatus.Paused }, { "media-jam", PrintQueueStatus.PaperJam }, { "media-empty", PrintQueueStatus.PaperOut },
            { "media-needed", PrintQueueStatus.PaperOut }, { "offline", PrintQueueStatus.Offline }, { "connecting-to-device", PrintQueueStatus.Busy },
            { "shutdown", PrintQueueStatus.NotAvailable }, { "fuser-under-temp", PrintQueueStatus.WarmingUp }, { "toner-low", PrintQueueStatus.TonerLow },
            { "marker-supply-low", PrintQueueStatus.TonerLow }, { "door-open", PrintQueueStatus.DoorOpen }, { "cover-open", PrintQueueStatus.DoorOpen },
            { "sleep", PrintQueueStatus.PowerSave }, { "other", PrintQueueStatus.Error },
        };

        private readonly Dictionary<string, string> options;
        private readonly List<PrintSystemJobInfo> jobs;

        /// <summary>
        /// The real PrintQueue has no constructor taking only a name (each one takes a PrintServer)
        /// and rereads its state on Refresh. This one runs lpoptions and lpstat once here and never
        /// changes its state afterwards.
        /// </summary>
        public PrintQueue(string name)
        {
            Name = name;
            options = Regex.Matches(Cups("lpoptions", "-p " + name), @"(\S+?)=('[^']*'|\S*)").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value.Trim('\''));
            if (!options.ContainsKey("printer-state"))
                throw new InvalidOperationException("No printer named " + name);
            jobs = Cups("lpstat", "-o " + name).Split('\n').Where(line => line.Trim() != "")
                .Select(line => new PrintSystemJobInfo { TimeJobSubmitted = DateTime.ParseExact(Regex.Replace(line, @"^\S+\s+\S+\s+\d+\s+", "").Trim()
                    .Replace("  ", " "), "ddd MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal).ToUniversalTime() })
                .ToList();

            int state = int.Parse(options["printer-state"]);
            PrintQueueStatus status = state == 5 ? PrintQueueStatus.Paused : state == 4 ? PrintQueueStatus.Processing | PrintQueueStatus.Printing : PrintQueueStatus.Waiting;
            foreach (string reason in options["printer-state-reasons"].Split(','))
            {
                string key = Regex.Replace(reason, "-(error|warning|report)$", "");
                if (Reasons.ContainsKey(key))
                    status |= Reasons[key];
            }
            QueueStatus = status;
        }

        private static string Cups(string command, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["LC_ALL"] = "C";
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private bool Has(PrintQueueStatus flag)
        {
            return (QueueStatus & flag) != 0;
        }

        public string Name { get; private set; }
        public PrintQueueStatus QueueStatus { get; private set; }
        public int NumberOfJobs { get { return jobs.Count; } }
        public IEnumerable<PrintSystemJobInfo> GetPrintJobInfoCollection() { return jobs; }

        public bool IsOffline { get { return Has(PrintQueueStatus.Offline); } }
        public bool IsOutOfPaper { get { return Has(PrintQueueStatus.PaperOut); } }
        public bool IsPaperJammed { get { return Has(PrintQueueStatus.PaperJam); } }
        public bool IsPrinting { get { return Has(PrintQueueStatus.Printing); } }
        public bool IsPaused { get { return Has(PrintQueueStatus.Paused); } }
        public bool IsBusy { get { return Has(PrintQueueStatus.Busy); } }
        public bool IsNotAvailable { get { return Has(PrintQueueStatus.NotAvailable); } }
        public bool IsTonerLow { get { return Has(PrintQueueStatus.TonerLow); } }
        public bool IsPowerSaveOn { get { return Has(PrintQueueStatus.PowerSave); } }
        public bool IsProcessing { get { return Has(PrintQueueStatus.Processing); } }
        public bool IsWaiting { get { return Has(PrintQueueStatus.Waiting); } }
        public bool IsWarmingUp { get { return Has(PrintQueueStatus.WarmingUp); } }

        /// <summary>The queue keeps jobs until the printer takes them (accepting jobs)</summary>
        public bool IsQueued { get { return options["printer-is-accepting-jobs"] == "true"; } }
        public bool IsShared { get { return options["printer-is-shared"] == "true"; } }
        /// <summary>The printer is attached to this machine rather than reached over the network</summary>
        public bool IsDirect { get { return Regex.IsMatch(options["device-uri"], "^(usb|parallel|serial):"); } }
        /// <summary>CUPS refuses new jobs for it</summary>
        public bool PrintingIsCancelled { get { return !IsQueued; } }

        /// <summary>Nothing to release: the state was read from CUPS when it was made</summary>
        public void Dispose() { }
    }
}
