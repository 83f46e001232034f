using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

using NLog;

namespace SmartPDFLib
{
    /// <summary>
    /// Printing of PDF files through the print system (CUPS here)
    /// </summary>
    public class PDFPrint
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>The IP address of the printer, from its device URI; "" when it has none</summary>
        public String GetPrinterIPInfo(String printer_name)
        {
            Match match = Regex.Match(Run("lpstat", "-v \"" + printer_name + "\"").Output, @"device for [^:]*:\s*\S+://(?:[^@/]*@)?([^:/\s]+)");
            return match.Success ? match.Groups[1].Value : "";
        }

        /// <summary>Sends the PDF to the printer, taking paper from source_tray and delivering it to output_tray</summary>
        public bool PrintPDF(String pdf_file, String printer_name, int source_tray, int output_tray)
        {
            var result = Run("lp", "-d \"" + printer_name + "\" -o InputSlot=" + source_tray + " -o OutputBin=" + output_tray + " \"" + pdf_file.Replace('\\', '/') + "\"");
            Logger.Info("PrintPDF " + pdf_file + " to " + printer_name + ": " + result.Output.Trim());
            return result.ExitCode == 0;
        }

        private static (String Output, int ExitCode) Run(String command, String arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["LC_ALL"] = "C";
            using (Process process = Process.Start(start))
            {
                String output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (output, process.ExitCode);
            }
        }
    }
}
