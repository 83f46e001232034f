/*
 * Windows service that polls a remote request queue on a fixed interval and answers each request
 * with data from SRHKRollLib. OnStart creates a timer. On each tick, objtimer_Elapsed reloads
 * registry settings into spc, and when the user name and store code are non-empty, GetKrollQueue
 * fetches the queue as a DataTable. Each row gets facility, patient or prescription text chosen by
 * its with_patient value, and that text is posted back through UpdateKrollQueue. IsProcessing
 * stops a tick from starting work while an earlier tick is still running.
 */
using System;
using System.Threading;
using System.Data;
using System.ServiceProcess;
using System.Configuration;

using SRHKRollLib;

using NLog;
using SmartPaper.API.ResponseCodes;
using System.IO;


namespace SmartKrollService
{
    public class SmartKrollMgr : ServiceBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Kept in a field so the timer stays referenced and keeps firing for the life of the
        /// service.
        /// </summary>
        private System.Threading.Timer IntervalTimer;
        /// <summary>
        /// Set while a tick is working, so a timer callback that overlaps it skips the queue
        /// instead of processing it twice.
        /// </summary>
        bool IsProcessing = false;
        /// <summary>
        /// Replaced on every tick by objtimer_Elapsed and read by GetKrollQueue, so GetKrollQueue
        /// depends on it being loaded first.
        /// </summary>
        private SmartKrollConfig spc;
        private System.ComponentModel.IContainer components = null;

        public SmartKrollMgr()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {

            try
            {
                Logger.Info("SmartKrollMgr Started");

                TimeSpan delay = new TimeSpan();

                try
                {
                    // A missing key gives null, which Convert.ToInt32 turns into 0, and 0 or a
                    // negative value falls back to 15 seconds. For example, "30" gives a 30-second
                    // interval. Text that is not a number throws and is handled below.
                    int seconds = Convert.ToInt32(ConfigurationSettings.AppSettings["interval"]);
                    delay = seconds > 0 ? new TimeSpan(0, 0, seconds) : new TimeSpan(0, 0, 15);
                    Logger.Info("RESPONSE_SUCCESS_CODE: " + KrollManagerResponseCodes.KROLL_SERVICE_START_SUCCESS);
                }
                catch (Exception)
                {
                    // A non-numeric interval also ends up at 15 seconds, but the start success
                    // code above is not logged in that case.
                    delay = new TimeSpan(0, 0, 15);
                }

                // Due time and period are both the delay, so the first tick comes one interval
                // after start and then repeats. Callbacks run on thread-pool threads.
                IntervalTimer = new System.Threading.Timer(objtimer_Elapsed, null, delay, delay);
                Logger.Info("SmartKrollMgr Kroll Service Interval: " + delay.TotalSeconds + "Seconds");
            }
            catch (Exception)
            {
                // The failure is only logged and OnStart returns normally, so the service still
                // counts as started.
                Logger.Error("RESPONSE_FAILED_CODE: " + KrollManagerResponseCodes.KROLL_SERVICE_START_FAIL);
            }
        }

        private void objtimer_Elapsed(object sender)
        {
            // Logged on every tick, including ticks that are skipped because a run is still in
            // progress.
            Logger.Info("SmartKrollMgr  Pull Data Queue Processing Start");

            if (!IsProcessing)
            {
                IsProcessing = true;
                try
                {
                    try
                    {
                        // Settings are reloaded on every tick, so registry changes take effect on
                        // the next tick without a restart.
                        spc = new SmartKrollConfig();
                        spc.GetRegistryData();

                        // Only empty strings stop the pull here. The machine code and storage path
                        // are not checked.
                        if (spc.UserName != "" && spc.Storecode != "")
                        {
                            Logger.Info("get kroll queue starting.");
                            GetKrollQueue();
                            Logger.Info("get kroll queue done.");
                        }
                    }
                    catch (Exception)
                    {

                    }
                }
                finally
                {
                    IsProcessing = false;
                }

                Logger.Info("SmartKrollMgr  Pull Data Queue Processing Complete");
            }
        }


        /// <summary>
        /// Fetches the pending queue for this store, user and machine, then handles each row on its
        /// own. It resolves the facility, builds reply text for the row's request type, and posts
        /// it back. A failure in one row is logged and the loop moves on, but a failure before the
        /// loop ends the whole pull.
        /// </summary>
        private void GetKrollQueue()
        {

            Logger.Info("SmartKrollMgr Processing Store Code: " + spc.Storecode + "  Machine Code: " + spc.MachineCode + "  Kroll User: " + spc.UserName);

            string queue_id = "";

            string request_type = "";
            string facility_code = "";
            string facility_name = "";
            string facilityxml = "";
            string patient_xml = "";
            string rx_xml = "";

            try
            {

                // The API connection settings come from three more registry values and are rebuilt
                // on every call.
                SmartPaper.API.Config.Settings settings = new SmartPaper.API.Config.Settings();
                settings.setParams(SmartPaper.API.Common.RegistryHelper.GetRegistry("company_code", "SmartKroll"),
                                SmartPaper.API.Common.RegistryHelper.GetRegistry("company_api_url", "SmartKroll"),
                                SmartPaper.API.Common.RegistryHelper.GetRegistry("company_licensekey", "SmartKroll"), false);

                SmartPaper.API.Controller.KrollManager krmgr = new SmartPaper.API.Controller.KrollManager(settings);

                // A null table skips the loop, but success is still logged below.
                DataTable krollTable = krmgr.GetKrollQueue(spc.Storecode, spc.UserName, "", spc.MachineCode);

                if (krollTable != null)
                {

                    Logger.Info("SmartKrollManager Kroll Request Queue Count:" + krollTable.Rows.Count);
                
                    foreach (DataRow row in krollTable.Rows)
                    {
                        try
                        {
                            // Cleared per row because each request type sets only some of these
                            // fields. Without this, a row could post XML left over from the
                            // previous row.
                            patient_xml = "";
                            rx_xml = "";
                            facilityxml = "";
                        
                            queue_id = row["id"].ToString();
                            request_type = row["with_patient"].ToString();
                            facility_code = row["ref_facility_code"].ToString();
                            facility_name = row["ref_facility_name"].ToString();


                            SRHKRollLib.FacilityInfo fi = new FacilityInfo();
    
                            // An empty facility code is looked up by facility name, so every
                            // Int32.Parse below sees the looked-up number.
                            if (facility_code == "")
                            {
                                facility_code = fi.GetFacilityID(facility_name).ToString();
                            }
                        
                            // Facility XML is fetched only for request types 0 to 4. Any other
                            // value leaves it empty, and the row is still posted.
                            if (request_type == "0" || request_type == "1" || request_type == "2" || request_type == "3" || request_type == "4")
                            {
                                // The writer exists only when KrollDebug is 1. Otherwise the using
                                // holds null, which C# permits and does not dispose. Each new
                                // writer overwrites the file, so the file keeps only the latest
                                // row's output.
                                using (StreamWriter outputFile = Convert.ToInt32(ConfigurationSettings.AppSettings["KrollDebug"]) == 1 ? new StreamWriter("c:\\logs\\facility.txt") : null)
                                {

                                    // A facility code that is not an integer throws here, the
                                    // per-row catch logs it, and the row is not posted.
                                    facilityxml = fi.GetFacilityInfo(Int32.Parse(facility_code), facility_name);

                                    int KrollDebug = Convert.ToInt32(ConfigurationSettings.AppSettings["KrollDebug"]);

                                    if (KrollDebug == 1)
                                    {
                                        try
                                        {
                                            outputFile.WriteLine(facilityxml);
                                            Logger.Info("RESPONSE_SUCCESS_CODE: " + KrollManagerResponseCodes.GET_CREATE_OUTPUT_FILE_SUCCESS);
                                        }
                                        catch (Exception)
                                        {
                                            Logger.Info("RESPONSE_FAILED_CODE: " + KrollManagerResponseCodes.GET_CREATE_OUTPUT_FILE_FAIL);
                                        }

                                    }
                                }
                            }


                            // Type 1 adds patient information for the facility, which is sent in
                            // the patient slot.
                            if (request_type == "1" )
                            {
                                PatientInfo p = new PatientInfo();
                            
                                using (StreamWriter outputFile = Convert.ToInt32(ConfigurationSettings.AppSettings["KrollDebug"]) == 1 ? new StreamWriter("c:\\logs\\pat.txt") : null)
                                {
                                    patient_xml = p.GetPatientInfo(Int32.Parse(facility_code), facility_name);

                                    int KrollDebug = Convert.ToInt32(ConfigurationSettings.AppSettings["KrollDebug"]);

                                    if (KrollDebug == 1)
                                    {
                                        try
                                        {
                                            outputFile.WriteLine(patient_xml);
                                            Logger.Info("RESPONSE_SUCCESS_CODE: " + KrollManagerResponseCodes.GET_CREATE_OUTPUT_FILE_SUCCESS);
                                        }
                                        catch (Exception)
                                        {
                                            Logger.Info("RESPONSE_FAILED_CODE: " + KrollManagerResponseCodes.GET_CREATE_OUTPUT_FILE_FAIL);
                                        }

                                    }
                                }
                            }

                            // Type 3 fetches prescription data with 0 as the first argument and
                            // the facility code. The result is then stored as patient_xml, which
                            // is the slot UpdateKrollQueue receives.
                            if (request_type == "3")
                            {
                                Logger.Trace("Queue for 3");
                                PatientInfo p = new PatientInfo();

                                using (StreamWriter outputFile = Convert.ToInt32(ConfigurationSettings.AppSettings["KrollDebug"]) == 1 ? new StreamWriter("c:\\logs\\Rx.txt") : null)
                                {
                                    rx_xml = p.GetRXInfo(0, Int32.Parse(facility_code));

                                    int KrollDebug = Convert.ToInt32(ConfigurationSettings.AppSettings["KrollDebug"]);

                                    if (KrollDebug == 1)
                                    {
                                        try
                                        {
                                            outputFile.WriteLine(rx_xml);
                                            Logger.Info("RESPONSE_SUCCESS_CODE: " + KrollManagerResponseCodes.GET_CREATE_OUTPUT_FILE_SUCCESS);
                                        }
                                        catch (Exception)
                                        {
                                            Logger.Info("RESPONSE_FAILED_CODE: " + KrollManagerResponseCodes.GET_CREATE_OUTPUT_FILE_FAIL);
                                        }

                                    }
                                    patient_xml = rx_xml;
                                }
                            }

                            if (request_type == "4")
                            {
                                Logger.Trace("Queue for 4");
                                PatientInfo p = new PatientInfo();

                                String meta_info = row["meta_info"].ToString();
                            
                                // Split returns at least one element, so the loop below runs at
                                // least once. An empty meta_info yields one empty string,
                                // Int32.Parse throws on it, and the row is not posted.
                                string[] meta_info_data = meta_info.Split(',');

                                using (StreamWriter outputFile = Convert.ToInt32(ConfigurationSettings.AppSettings["KrollDebug"]) == 1 ? new StreamWriter("c:\\logs\\Rx.txt") : null)
                                {

                                    // Builds a JSON array by hand, with one object per id. For
                                    // meta_info "12,34" the result is
                                    // [{"patient_id":"12","rxdata":A},{"patient_id":"34","rxdata":B}],
                                    // where A and B are the GetRXInfo results inserted without
                                    // quoting.
                                    string my_return_value = "[";

                                    for (int i = 0; i < meta_info_data.Length; i++)
                                    {
                                        my_return_value += "{";

                                        my_return_value += "\"patient_id\":\"" + meta_info_data[i] + "\",";

                                        string xml_return_value = p.GetRXInfo(Int32.Parse(meta_info_data[i]), Int32.Parse(facility_code));

                                        my_return_value += "\"rxdata\":" + xml_return_value;
                                        my_return_value += "},";
                                    }
                                    // Drops the comma after the last object. Because the loop
                                    // always runs, the last character is always that comma.
                                    my_return_value = my_return_value.Remove(my_return_value.Length - 1, 1);
                                    my_return_value += "]";
                                    rx_xml = my_return_value;

                                    int KrollDebug = Convert.ToInt32(ConfigurationSettings.AppSettings["KrollDebug"]);

                                    if (KrollDebug == 1)
                                    {
                                        try
                                        {
                                            outputFile.WriteLine(rx_xml);
                                            Logger.Info("RESPONSE_SUCCESS_CODE: " + KrollManagerResponseCodes.GET_CREATE_OUTPUT_FILE_SUCCESS);
                                        }
                                        catch (Exception)
                                        {
                                            Logger.Info("RESPONSE_FAILED_CODE: " + KrollManagerResponseCodes.GET_CREATE_OUTPUT_FILE_FAIL);
                                        }

                                    }
                                    patient_xml = rx_xml;
                                }
                            }
                            // Reached only when every step above succeeded for this row. Types 0
                            // and 2 post facility XML with an empty patient slot.
                            krmgr.UpdateKrollQueue(row["id"].ToString(), patient_xml, facilityxml, request_type, spc.MachineCode, spc.Storecode);
                        }
                        catch (Exception e)
                        {
                            // The failing row is skipped without being posted, and the loop
                            // continues with the next row.
                            Logger.Error("RESPONSE_FAILED_CODE: " + KrollManagerResponseCodes.GET_KROLL_QUEUE_FAIL);
                            Logger.Error("Exception " + e.Message);
                        }
                    }
                }

                // Logged once the loop ends, even if some rows failed or the table was null.
                Logger.Info("RESPONSE_SUCCESS_CODE: " + KrollManagerResponseCodes.GET_KROLL_QUEUE_SUCCESS);
            }
            catch (Exception e)
            {
                // Covers failures while building settings or fetching the queue, which end this
                // pull until the next tick.
                Logger.Error("RESPONSE_FAILED_CODE: " + KrollManagerResponseCodes.GET_KROLL_QUEUE_FAIL);
                Logger.Error("Exception " + e.Message);
            }
        }

        protected override void OnStop()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
