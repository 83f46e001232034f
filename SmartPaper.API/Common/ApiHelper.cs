using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

using SmartPaper.API.Config;

namespace SmartPaper.API.Common
{
    /// <summary>
    /// Sends each call to company_api_url/action as a JSON body with the company code and licence key,
    /// and reads the answer {"status": "success"|"fail", "message": "...", "data": ...}
    /// </summary>
    public class ApiHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly Settings settings;

        public ApiHelper(Settings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// The "data" of the answer; null when the call fails or the API answers "fail"
        /// </summary>
        public JToken Call(String action, Dictionary<String, Object> values)
        {
            try
            {
                values["company_code"] = settings.CompanyCode;
                values["company_licensekey"] = settings.LicenseKey;
                String body = JsonConvert.SerializeObject(values);

                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    String answer = client.UploadString(settings.ApiUrl.TrimEnd('/') + "/" + action, body);
                    if (settings.Debug)
                    {
                        Logger.Debug(action + " sent " + body + " answered " + answer);
                    }

                    JObject result = JObject.Parse(answer);
                    if (result.Value<String>("status") != "success")
                    {
                        Logger.Error(action + " failed: " + result.Value<String>("message"));
                        return null;
                    }
                    return result["data"];
                }
            }
            catch (Exception ex)
            {
                Logger.Error(action + " Exception: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The rows of the answer; null when there is none or the call fails
        /// </summary>
        public DataTable CallTable(String action, Dictionary<String, Object> values)
        {
            JArray data = Call(action, values) as JArray;
            return data == null || data.Count == 0 ? null : data.ToObject<DataTable>();
        }

        /// <summary>
        /// The tables of the answer by name; null when there is none or the call fails
        /// </summary>
        public DataSet CallSet(String action, Dictionary<String, Object> values)
        {
            JObject data = Call(action, values) as JObject;
            return data == null || !data.HasValues ? null : data.ToObject<DataSet>();
        }

        public bool CallSuccess(String action, Dictionary<String, Object> values)
        {
            return Call(action, values) != null;
        }
    }
}
