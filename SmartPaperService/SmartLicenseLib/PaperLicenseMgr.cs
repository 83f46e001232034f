using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using SmartPaper.API.Config;

namespace SmartLicenseLib
{
    /// <summary>
    /// Pattern page licences. A licence file (.oal) names the range of pen-pattern page addresses (a.b.c.d) that it
    /// allows: &lt;license code="..." first_page="a.b.c.d" last_page="a.b.c.d" /&gt;.
    /// </summary>
    public class PaperLicenseMgr
    {
        /// <summary>Writes the control file: the licence and its book, with the last page used</summary>
        public bool GenerateControlFile(String last_page_address, int license_id, String license_file_name, String book_address, String control_file)
        {
            if (ParseAddress(last_page_address) == null)
                return false;
            new XElement("control", new XAttribute("license_id", license_id), new XAttribute("license_file", license_file_name),
                new XAttribute("book", book_address), new XAttribute("last_page", last_page_address)).Save(control_file);
            return true;
        }

        /// <summary>
        /// The licence's next page address after the last used one ("0": none used yet); a message without a '.'
        /// when the licence file is missing or used up
        /// </summary>
        public String GeneratePatternFile(String license_path, String license_file_name, String licence_code, String paper_template_code,
            String last_page_address, int print_nos, String facility_code, String license_book_address, String pdf_file, String machine_id,
            Settings settings, int patient_page_no, int queue_id)
        {
            XElement license = ReadLicense(license_path + "\\" + license_file_name);
            if (license == null)
                return "License file missing " + license_file_name.Replace(".", "_");

            int[] first = ParseAddress((String)license.Attribute("first_page"));
            int[] last = ParseAddress((String)license.Attribute("last_page"));
            int[] used = ParseAddress(last_page_address);
            int[] next = used == null ? first : new[] { used[0], used[1], used[2], used[3] + 1 };
            if (Compare(next, first) < 0)
                next = first;
            if (Compare(next, last) > 0)
                return "License used up " + licence_code;
            return String.Join(".", next);
        }

        /// <summary>Writes the print file: the form with the dot pattern of that page address, if the licence holds it</summary>
        public bool GeneratePatterPrintFile(String in_pdf, String folder, String out_pdf, String page_address, String license_file,
            String license_path, String pattern_profile, String printer_name)
        {
            XElement license = ReadLicense(license_file);
            int[] page = ParseAddress(page_address);
            if (license == null || page == null || Compare(page, ParseAddress((String)license.Attribute("first_page"))) < 0
                || Compare(page, ParseAddress((String)license.Attribute("last_page"))) > 0)
                return false;
            NPapgen.Anoto.Pattern.PatternRenderer.Render(in_pdf, out_pdf, page_address, license_file, pattern_profile + "/" + printer_name);
            return File.Exists(out_pdf);
        }

        private static XElement ReadLicense(String file)
        {
            return File.Exists(file) ? XElement.Load(file) : null;
        }

        /// <summary>The four numbers of a page address a.b.c.d; null when it is not one</summary>
        private static int[] ParseAddress(String address)
        {
            String[] parts = (address ?? "").Split('.');
            int number;
            return parts.Length == 4 && parts.All(part => int.TryParse(part, out number)) ? parts.Select(int.Parse).ToArray() : null;
        }

        private static int Compare(int[] a, int[] b)
        {
            for (int i = 0; i < 4; i++)
                if (a[i] != b[i])
                    return a[i].CompareTo(b[i]);
            return 0;
        }
    }
}
