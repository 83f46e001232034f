/*
 * Holds the store code, user name and machine id that the paper service sends with its calls.
 * GetRegistryData reads them from the SmartPaper key under SOFTWARE\SmartPaper in HKLM, and until
 * it is called the three properties are null.
 */
using System;

using NLog;

namespace SmartPaperService
{
    public class SmartPageConfig
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private String storecode;
        private String username;
        private String machinecode;

        public String Storecode
        {
            get { return this.storecode; }
            set { this.storecode = value; }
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

        public SmartPageConfig()
        {

        }
        public void GetRegistryData()
        {
            try
            {
                // A missing key or value comes back as "", not null; machine_id is stored as
                // MachineCode.
                this.username = SmartPaper.API.Common.RegistryHelper.GetRegistry("user_name", "SmartPaper");
                this.storecode = SmartPaper.API.Common.RegistryHelper.GetRegistry("store_code", "SmartPaper");
                this.machinecode = SmartPaper.API.Common.RegistryHelper.GetRegistry("machine_id", "SmartPaper");
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
            }
        }
    }
}
