// Stand-in for the pen-pattern SDK (NPapgen), which is outside code: only what SmartPaperService and SmartLicenseLib call.
// The printers are the ones installed here; the pattern drawing is a plain placeholder that draws no dot pattern.
using System.Collections.Specialized;
using System.Drawing.Printing;
using System.IO;

namespace NPapgen.Anoto.Common
{
    public static class Utils
    {
        /// <summary>The names of the installed printers</summary>
        public static StringCollection GetAvailablePrinters()
        {
            StringCollection printers = new StringCollection();
            foreach (string printer in PrinterSettings.InstalledPrinters)
                printers.Add(printer);
            return printers;
        }
    }
}

namespace NPapgen.Anoto.Pattern
{
    public static class PatternRenderer
    {
        /// <summary>
        /// Placeholder for drawing the dot pattern of page_address over the form for that printer model:
        /// the form is written out as it is, without a pattern.
        /// </summary>
        public static void Render(string form_pdf, string out_pdf, string page_address, string license_file, string printer_model)
        {
            File.Copy(form_pdf, out_pdf, true);
        }
    }
}
