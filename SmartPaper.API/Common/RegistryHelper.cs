using System;
using Microsoft.Win32;

using NLog;

namespace SmartPaper.API.Common
{
    public static class RegistryHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Registry key that the setup writes for each application (SmartKroll, SmartPaper, SmartReport)
        /// </summary>
        public const String RegistryRoot = @"SOFTWARE\SmartPaper\";

        /// <summary>
        /// Value "name" under the key of "app"; "" when the key or the value is absent
        /// </summary>
        public static String GetRegistry(String name, String app)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryRoot + app))
                {
                    Object value = key == null ? null : key.GetValue(name);
                    return value == null ? "" : value.ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception: " + ex.Message);
                return "";
            }
        }
    }
}
