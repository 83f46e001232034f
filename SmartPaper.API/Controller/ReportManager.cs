using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;

using SmartPaper.API.Common;
using SmartPaper.API.Config;

namespace SmartPaper.API.Controller
{
    public class ReportManager
    {
        private readonly ApiHelper api;

        public ReportManager(Settings settings)
        {
            api = new ApiHelper(settings);
        }

        /// <summary>
        /// Pending pages to print for this machine (print_queue_id, printer_name, tray_label, page_address, bg_file, file_data,
        /// facility_name, unit_name, metadata and, where the page has them, paper_data, keyboard_meta, printPageFieldsData,
        /// paperTypeFieldsData); null when none
        /// </summary>
        public DataTable GetPrintQueue(String store_code, String user_name, String password, String machine_id, String machine_name, String local_ip)
        {
            return api.CallTable("GetPrintQueue", new Dictionary<String, Object> {
                { "store_code", store_code }, { "user_name", user_name }, { "password", password },
                { "machine_id", machine_id }, { "machine_name", machine_name }, { "local_ip", local_ip } });
        }

        /// <summary>
        /// Marks the page printed and sends the printer's status
        /// </summary>
        public bool UpdatePrintQueue(String print_queue_id, NameValueCollection printer_status)
        {
            return api.CallSuccess("UpdatePrintQueue", new Dictionary<String, Object> {
                { "print_queue_id", print_queue_id },
                { "printer_status", printer_status == null ? null : printer_status.AllKeys.ToDictionary(key => key, key => printer_status[key]) } });
        }
    }
}
