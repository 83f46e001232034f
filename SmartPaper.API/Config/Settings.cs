using System;

namespace SmartPaper.API.Config
{
    public class Settings
    {
        public String CompanyCode { get; private set; }
        public String ApiUrl { get; private set; }
        public String LicenseKey { get; private set; }

        /// <summary>
        /// When true each API call and its answer are written to the log
        /// </summary>
        public bool Debug { get; private set; }

        public void setParams(String company_code, String company_api_url, String company_licensekey, bool debug)
        {
            this.CompanyCode = company_code;
            this.ApiUrl = company_api_url;
            this.LicenseKey = company_licensekey;
            this.Debug = debug;
        }
    }
}
