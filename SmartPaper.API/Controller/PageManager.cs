/*
 * Talks to the SmartPaper API for one print machine through a single ApiHelper built from the
 * given Settings: it fetches the next pending order, licence data and blank forms, reserves and
 * closes licences, uploads each page's record and meta data, and marks the order done. It also
 * writes form fields onto a PDF page by page, and reads supply levels from the printer's web page
 * into Tonner, ImagingUnit and MaintenanceKit, which hold "" until GetPrintInfo runs. API failures
 * come back as null or false, while file and download errors in several methods reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

using NLog;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

using SmartPaper.API.Common;
using SmartPaper.API.Config;

namespace SmartPaper.API.Controller
{
    public class PageManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Adds the company code and licence key to every call and turns API failures into null.
        /// </summary>
        private readonly ApiHelper api;

        // one form field: "name"@"page":"value" # "top"$"left"^"font"*"size"%"color", optionally followed by ~"print_text_mode"
        private static readonly Regex FormField = new Regex("^\"(.*)\"@\"(\\d+)\":\"(.*)\" # \"(.*)\"\\$\"(.*)\"\\^\"(.*)\"\\*\"(.*)\"%\"(.*?)\"(~\"(.*)\")?$", RegexOptions.Singleline);

        /// <summary>Supply levels that GetPrintInfo read from the printer, as it shows them (e.g. ~75%)</summary>
        public String Tonner { get; private set; }
        /// <summary>
        /// Set by GetPrintInfo together with Tonner; "" when the printer page has no such line.
        /// </summary>
        public String ImagingUnit { get; private set; }
        public String MaintenanceKit { get; private set; }

        public PageManager(Settings settings)
        {
            api = new ApiHelper(settings);
            // Levels start as "" rather than null until GetPrintInfo reads them.
            Tonner = ImagingUnit = MaintenanceKit = "";
        }

        /// <summary>
        /// The oldest pending order for the store: tables patternOrderData (the order), patientData (its residents) and
        /// paperTypeFieldsData (the form's fields); null when none. The printer's state goes with the request.
        /// </summary>
        public DataSet GetPaperQueue(String store_code, String user_name, String password, String machine_id, String qos_mode, String printer_ip,
            String printer_name, String printer_model, String toner, String imaging_unit, String maintenance_kit)
        {
            // A null result covers an empty queue, an answer whose data holds no tables and a
            // failed call alike, since CallSet gives null for each.
            return api.CallSet("GetPaperQueue", new Dictionary<String, Object> {
                { "store_code", store_code }, { "user_name", user_name }, { "password", password }, { "machine_id", machine_id },
                { "qos_mode", qos_mode }, { "printer_ip", printer_ip }, { "printer_name", printer_name }, { "printer_model", printer_model },
                { "toner", toner }, { "imaging_unit", imaging_unit }, { "maintenance_kit", maintenance_kit } });
        }

        /// <summary>Saves the blank form as folder\file_name</summary>
        public void GetDownloadPDFForm(String url, String file_name, String folder)
        {
            // Download errors are not caught here and reach the caller, unlike
            // GetDownloadLicenseFile, which turns them into false.
            new WebClient().DownloadFile(url, folder + "\\" + file_name);
        }

        /// <summary>The facility's open licence for the template (id, licence_code, license_file_url, last_page_address); null when none</summary>
        public DataTable GetCurrentLicense(String facility_code, String paper_template_code, String machine_id)
        {
            // Null both when no open licence exists and when the call fails.
            return api.CallTable("GetCurrentLicense", new Dictionary<String, Object> {
                { "facility_code", facility_code }, { "paper_template_code", paper_template_code }, { "machine_id", machine_id } });
        }

        /// <summary>Saves the licence file as folder\file_name</summary>
        public bool GetDownloadLicenseFile(String url, String file_name, String last_page_address, String folder)
        {
            try
            {
                new WebClient().DownloadFile(url, folder + "\\" + file_name);
                // Success is judged by the file existing once the download returns.
                return File.Exists(folder + "\\" + file_name);
            }
            catch (Exception ex)
            {
                Logger.Error("License file " + file_name + " (last page " + last_page_address + ") Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>Records the page address as used, so that the licence's last_page_address moves on</summary>
        public bool ReserveLicense(String page_address, String facility_code, String licence_code, String paper_template_code, String mode,
            String machine_id, int page_count, int queue_id)
        {
            // page_count and queue_id travel as JSON numbers and the rest as strings; a success
            // answer with no "data" member still yields false, since CallSuccess only checks
            // Call's result for null.
            return api.CallSuccess("ReserveLicense", new Dictionary<String, Object> {
                { "page_address", page_address }, { "facility_code", facility_code }, { "licence_code", licence_code },
                { "paper_template_code", paper_template_code }, { "mode", mode }, { "machine_id", machine_id },
                { "page_count", page_count }, { "queue_id", queue_id } });
        }

        /// <summary>Closes a used-up licence, so that the next one is handed out</summary>
        public bool CloseLicense(String facility_code, String paper_template_code, String licence_code, String machine_id)
        {
            return api.CallSuccess("CloseLicense", new Dictionary<String, Object> {
                { "facility_code", facility_code }, { "paper_template_code", paper_template_code },
                { "licence_code", licence_code }, { "machine_id", machine_id } });
        }

        /// <summary>Uploads the page record with its background image</summary>
        public bool CreatePaperInfo(String facility_code, String unit_code, String page_address, String created, String paper_type_code, String store_code,
            String source, String image_file, String status, String batch_code, String meta_data, String paper_type_version_code, String queue_mode,
            int page_count, int patient_page_no, int queue_id)
        {
            // The image is read and Base64-encoded before SendPage's try block, so a missing or
            // unreadable image_file throws to the caller instead of returning false.
            return SendPage("CreatePaperInfo", new Dictionary<String, Object> { { "bg_file", Convert.ToBase64String(File.ReadAllBytes(image_file)) } },
                facility_code, unit_code, page_address, created, paper_type_code, store_code, source, status, batch_code,
                paper_type_version_code, queue_mode, page_count, patient_page_no, queue_id);
        }

        /// <summary>Uploads the page's meta data (the resident's record)</summary>
        public bool CreateMetaInfo(String facility_code, String unit_code, String page_address, String created, String paper_type_code, String store_code,
            String source, String image_file, String status, String batch_code, String meta_data, String paper_type_version_code, String queue_mode,
            int page_count, int patient_page_no, int queue_id)
        {
            // Sends the same shared fields as CreatePaperInfo, with meta_data in place of bg_file.
            return SendPage("CreateMetaInfo", new Dictionary<String, Object> { { "meta_data", meta_data } },
                facility_code, unit_code, page_address, created, paper_type_code, store_code, source, status, batch_code,
                paper_type_version_code, queue_mode, page_count, patient_page_no, queue_id);
        }

        /// <summary>
        /// Fills the caller's action-specific dictionary in place with the shared page fields and
        /// posts it; ApiHelper then adds the company code and licence key to that same dictionary.
        /// </summary>
        private bool SendPage(String action, Dictionary<String, Object> values, String facility_code, String unit_code, String page_address,
            String created, String paper_type_code, String store_code, String source, String status, String batch_code,
            String paper_type_version_code, String queue_mode, int page_count, int patient_page_no, int queue_id)
        {
            try
            {
                // Indexer assignment overwrites, so a shared name already present in values is
                // replaced by the argument here.
                values["facility_code"] = facility_code; values["unit_code"] = unit_code; values["page_address"] = page_address;
                values["created"] = created; values["paper_type_code"] = paper_type_code; values["store_code"] = store_code;
                values["source"] = source; values["status"] = status; values["batch_code"] = batch_code;
                values["paper_type_version_code"] = paper_type_version_code; values["queue_mode"] = queue_mode;
                values["page_count"] = page_count; values["patient_page_no"] = patient_page_no; values["queue_id"] = queue_id;
                return api.CallSuccess(action, values);
            }
            catch (Exception ex)
            {
                Logger.Error(action + " Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>Saves the order's packing slip as folder\Paper-{queue_id}-{batch_code}.pdf</summary>
        public bool GetPackingSlip(String store_code, String facility_code, String unit_code, String machine_id, String batch_code, String queue_id,
            String folder, String printer_name)
        {
            // The answer's data must be a JSON string holding the Base64 PDF; missing data gives
            // null and so false, while an object or array there makes the cast throw.
            String slip = (String)api.Call("GetPackingSlip", new Dictionary<String, Object> {
                { "store_code", store_code }, { "facility_code", facility_code }, { "unit_code", unit_code }, { "machine_id", machine_id },
                { "batch_code", batch_code }, { "queue_id", queue_id }, { "printer_name", printer_name } });
            if (slip == null)
                return false;
            // E.g. queue 42 and batch B7 give folder\Paper-42-B7.pdf, replacing any file of that
            // name; text that is not valid Base64 throws here.
            File.WriteAllBytes(folder + "\\Paper-" + queue_id + "-" + batch_code + ".pdf", Convert.FromBase64String(slip));
            return true;
        }

        /// <summary>Marks the order done and sends its log</summary>
        public bool UpdatePaperQueueStatus(String store_code, String facility_code, String unit_code, String machine_id, int queue_id, String log_file)
        {
            // Starts as "" so that a missing or unreadable log still lets the status update go
            // out, with an empty log.
            String log = "";
            try
            {
                log = File.ReadAllText(log_file);
            }
            catch (Exception ex)
            {
                Logger.Error("Queue log " + log_file + " Exception: " + ex.Message);
            }
            return api.CallSuccess("UpdatePaperQueueStatus", new Dictionary<String, Object> {
                { "store_code", store_code }, { "facility_code", facility_code }, { "unit_code", unit_code }, { "machine_id", machine_id },
                { "queue_id", queue_id }, { "log", log } });
        }

        /// <summary>Writes each field onto its page of the form in_pdf and saves the result as out_pdf</summary>
        public void PrintPaperPDF(String in_pdf, String out_pdf, NameValueCollection fields)
        {
            // The form is changed in memory and written to out_pdf; in_pdf stays as it was unless
            // both paths name the same file.
            using (PdfDocument document = PdfReader.Open(in_pdf, PdfDocumentOpenMode.Modify))
            {
                // Only the values are read; the keys serve just to reach them, and each value must
                // follow FormField.
                foreach (String field in fields.AllKeys.Select(key => fields[key]))
                {
                    Match match = FormField.Match(field);
                    // A value that does not match is logged and skipped, so the other fields are
                    // still drawn.
                    if (!match.Success)
                    {
                        Logger.Error("Form field not understood: " + field);
                        continue;
                    }
                    // Pages in the field are 1-based: "3" draws on Pages[2]; "0" or a number past
                    // the last page throws and ends the whole call before anything is saved.
                    PdfPage page = document.Pages[int.Parse(match.Groups[2].Value) - 1];
                    // An empty colour means black; otherwise FromHtml accepts forms such as
                    // "#FF0000" or "Red", and only the red, green and blue parts are used below.
                    System.Drawing.Color color = match.Groups[8].Value == "" ? System.Drawing.Color.Black : System.Drawing.ColorTranslator.FromHtml(match.Groups[8].Value);
                    // Append draws on top of the page's existing content.
                    using (XGraphics graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
                    {
                        // Left (group 5) becomes x and top (group 4) becomes y, in points from the
                        // page's top-left corner, so top 100 and left 50 place the text's top-left
                        // at (50, 100); all numbers are parsed in the current culture's format.
                        graphics.DrawString(match.Groups[3].Value, new XFont(match.Groups[6].Value, double.Parse(match.Groups[7].Value)),
                            new XSolidBrush(XColor.FromArgb(color.R, color.G, color.B)),
                            double.Parse(match.Groups[5].Value), double.Parse(match.Groups[4].Value), XStringFormats.TopLeft);
                    }
                }
                document.Save(out_pdf);
            }
        }

        /// <summary>
        /// The status that the printer at that address shows on its web page ("Status: Ready"), and its supply levels
        /// (lines "Toner: ~75%", "Imaging Unit: ~60%", "Maintenance Kit: ~90%")
        /// </summary>
        public String GetPrintInfo(String printer_ip)
        {
            // A download error throws to the caller and leaves the three levels as they were,
            // since they are set only afterwards.
            String page = new WebClient().DownloadString("http://" + printer_ip + "/");
            // Finds a whole line "Name: value" and trims spaces around the value, including a
            // trailing \r of CRLF text; e.g. "Toner:  ~75%" gives "~75%", and no such line gives
            // "".
            Func<String, String> line = name => { Match m = Regex.Match(page, "^" + name + ":\\s*(.*?)\\s*$", RegexOptions.Multiline); return m.Success ? m.Groups[1].Value : ""; };
            Tonner = line("Toner");
            ImagingUnit = line("Imaging Unit");
            MaintenanceKit = line("Maintenance Kit");
            return line("Status");
        }
    }
}
