/*
 * Holds one report service's settings: user name, store code and name, storage path and machine
 * id. The constructor leaves every field null, and GetRegistryData fills them from the SmartReport
 * registry values; the properties only read and write those fields.
 */
using System;

using NLog;

namespace SmartReportService
{
    public class SmartAppConfig
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private String storecode;
        private String storagepath;
        private String username;
        private String machinecode;
        private String storename;

        public String Storecode
        {
            get { return this.storecode; }
            set { this.storecode = value; }
        }

        public String Storename
        {
            get { return this.storename; }
            set { this.storename = value; }
        }

        public String StoragePath
        {
            get { return this.storagepath; }
            set { this.storagepath = value; }
        }

        public String UserName
        {
            get { return this.username; }
            set { this.username = value; }
        }

        public String MachineCode
        {
            get { return this.machinecode; }
            set { this.machinecode = value; }
        }

        public SmartAppConfig()
        {

        }
        /// <summary>
        /// Reads the five values one after another through RegistryHelper. On any exception it logs
        /// only the message and returns, so the values read before the failure keep their new
        /// content and the rest keep their old one (null on a fresh object). The API tests expect
        /// an absent registry value to come back as an empty string, not null.
        /// </summary>
        public void GetRegistryData()
        {
            try
            {
                this.username = SmartPaper.API.Common.RegistryHelper.GetRegistry("user_name", "SmartReport");
                this.storecode = SmartPaper.API.Common.RegistryHelper.GetRegistry("store_code", "SmartReport");
                this.storename = SmartPaper.API.Common.RegistryHelper.GetRegistry("store_name", "SmartReport");
                this.storagepath = SmartPaper.API.Common.RegistryHelper.GetRegistry("storagepath", "SmartReport");
                this.machinecode = SmartPaper.API.Common.RegistryHelper.GetRegistry("machine_id", "SmartReport");
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
            }
        }
    }
}
