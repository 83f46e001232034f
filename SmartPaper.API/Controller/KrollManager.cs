using System;
using System.Collections.Generic;
using System.Data;

using SmartPaper.API.Common;
using SmartPaper.API.Config;

namespace SmartPaper.API.Controller
{
    public class KrollManager
    {
        private readonly ApiHelper api;

        public KrollManager(Settings settings)
        {
            api = new ApiHelper(settings);
        }

        /// <summary>
        /// Pending Kroll requests of the store (id, with_patient, ref_facility_code, ref_facility_name, meta_info); null when none
        /// </summary>
        public DataTable GetKrollQueue(String store_code, String user_name, String password, String machine_id)
        {
            return api.CallTable("GetKrollQueue", new Dictionary<String, Object> {
                { "store_code", store_code }, { "user_name", user_name }, { "password", password }, { "machine_id", machine_id } });
        }

        /// <summary>
        /// Answers the request with the data read from Kroll
        /// </summary>
        public bool UpdateKrollQueue(String id, String patient_data, String facility_data, String request_type, String machine_id, String store_code)
        {
            return api.CallSuccess("UpdateKrollQueue", new Dictionary<String, Object> {
                { "id", id }, { "patient_data", patient_data }, { "facility_data", facility_data },
                { "request_type", request_type }, { "machine_id", machine_id }, { "store_code", store_code } });
        }
    }
}
