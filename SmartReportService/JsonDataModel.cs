/*
 * Declares plain data classes with public get/set properties and no logic. Root groups per-page
 * printing fields with a list of Metadata records, and KeyboardData groups ValueData entries with
 * a list of KeyboardMetaData items. Almost every field is a string, including counts, coordinates
 * and dates, so any parsing into numbers or dates happens in the code that reads them. Property
 * names are in lower snake case, so a binder that matches by name maps them to keys spelled the
 * same way.
 */
using System.Collections.Generic;

namespace SmartReportService
{
    /// <summary>
    /// A key paired with its value and a display label; the value list of KeyboardData holds these.
    /// </summary>
    public class ValueData
    {
        public string key { get; set; }
        public string value { get; set; }
        public string label { get; set; }
    }

    /// <summary>
    /// Holds only a file_data string, the same field name that Root also carries.
    /// </summary>
    public class PaperData
    {
        public string file_data { get; set; }
    }

    /// <summary>
    /// patient_name sits beside separate first and last name fields, and allergy text is spread
    /// across several numbered fields; nothing here joins or checks them.
    /// </summary>
    public class Metadata
    {
        public string patient_code { get; set; }
        public string patient_fname { get; set; }
        public string patient_lname { get; set; }
        public string patient_name { get; set; }
        public string patient_birth_dt { get; set; }
        public string patient_odb { get; set; }
        public string ref_patient_code { get; set; }
        public string room_no { get; set; }
        public string unit_code { get; set; }
        public string unit_name { get; set; }
        public string kroll_unit_code { get; set; }
        public string facility_code { get; set; }
        public string facility_name { get; set; }
        public string kroll_facility_code { get; set; }
        public string store_code { get; set; }
        public string patient_allergy { get; set; }
        public string additional_allergy { get; set; }
        public string additional_allergy1 { get; set; }
        public string additional_allergy2 { get; set; }
        public string additional_allergy3 { get; set; }
        public string patient_allergy1 { get; set; }
        public string patient_allergy2 { get; set; }
        public string patient_condition { get; set; }
        public string page_cnt { get; set; }
        public string order_id { get; set; }
        public string order_dt { get; set; }
        public string print_comment { get; set; }
        public string qos_warning { get; set; }
        public string crcl { get; set; }
        public string pat_chart_date { get; set; }
    }
    /// <summary>
    /// Because metadata is a list, one Root can carry several Metadata records, and it stays null
    /// unless something sets it.
    /// </summary>
    public class Root
    {
        public string print_queue_id { get; set; }
        public string page_info_code { get; set; }
        public string store_code { get; set; }
        public string facility_code { get; set; }
        public string unit_code { get; set; }
        public string page_address { get; set; }
        public string bg_file { get; set; }
        public string bg_path { get; set; }
        public string file_data { get; set; }
        public string printer_code { get; set; }
        public string printer_name { get; set; }
        public string tray_label {get;set;}
        public string printer_ip { get; set; }
        public string facility_name { get; set; }
        public string unit_name { get; set; }
        public List<Metadata> metadata { get; set; }
    }

    /// <summary>
    /// One keyboard_meta item: its values are written as "label: value" lines in the box at x, y, width, height.
    /// </summary>
    public class KeyboardData
    {
        public List<ValueData> value { get; set; }
        /// <summary>
        /// The box coordinates are strings, so callers must parse them before using them as
        /// numbers.
        /// </summary>
        public string x { get; set; }
        public string y { get; set; }
        public string width { get; set; }
        public string height { get; set; }
        public List<KeyboardMetaData> ba_meta { get; set; }
    }

    /// <summary>
    /// One ba_meta item of a keyboard_meta item: is_type 2 holds pen strokes in value, 1 a check mark at x, y.
    /// </summary>
    public class KeyboardMetaData
    {
        public string x { get; set; }
        public string y { get; set; }
        public string width { get; set; }
        public string height { get; set; }
        /// <summary>
        /// is_type is the only int field here; this class gives no meaning to values other than the
        /// 1 and 2 named above.
        /// </summary>
        public int is_type { get; set; }
        public string value { get; set; }
    }
}
