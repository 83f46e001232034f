/*
 * Holds four settings read from the registry under the SmartKroll key and exposes them as plain
 * properties. Callers construct an instance, call GetRegistryData, and then read the properties,
 * because nothing is loaded until that call.
 */
using System;

using NLog;

namespace SmartKrollService
{
    public class SmartKrollConfig
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private String storecode;
        private String storagepath;
        private String username;
        private String machinecode;

        public String Storecode
        {
            get { return this.storecode; }
            set { this.storecode = value; }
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

        public SmartKrollConfig()
        {

        }
        /// <summary>
        /// Reads the values in a fixed order. If one read throws, the remaining fields keep their
        /// earlier values, which are null on a freshly constructed instance.
        /// </summary>
        public void GetRegistryData()
        {
            try
            {
                this.username = SmartPaper.API.Common.RegistryHelper.GetRegistry("user_name", "SmartKroll");
                this.storecode = SmartPaper.API.Common.RegistryHelper.GetRegistry("store_code", "SmartKroll");
                this.storagepath = SmartPaper.API.Common.RegistryHelper.GetRegistry("storagepath", "SmartKroll");
                this.machinecode = SmartPaper.API.Common.RegistryHelper.GetRegistry("machine_id", "SmartKroll");
            }
            catch (Exception ex)
            {
                // Only the message is logged and nothing is rethrown, so callers go on with
                // whatever was read.
                Logger.Error("Exception: " + ex.Message);
            }
        }
    }
}
