using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace SELTETEC.Services
{
    /// <summary>
    /// The licence service's answer: {"success":bool,"message":string,"data":{...}}.
    /// </summary>
    public class ApiResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public JObject Data { get; set; }
    }

    /// <summary>
    /// Posts form fields to the licence service and reads its JSON answer.
    /// </summary>
    public static class ApiClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// ApiConfig.BaseUrl, unless the environment variable SELTETEC_API_URL points elsewhere.
        /// </summary>
        public static string BaseUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("SELTETEC_API_URL");
                return string.IsNullOrWhiteSpace(url) ? ApiConfig.BaseUrl : url;
            }
        }

        public static async Task<ApiResult> PostAsync(string endpoint, Dictionary<string, string> data)
        {
            string url = BaseUrl.TrimEnd('/') + "/" + endpoint.TrimStart('/');
            using (var content = new FormUrlEncodedContent(data))
            using (var response = await Http.PostAsync(url, content).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return Parse(body);
            }
        }

        /// <summary>
        /// Reads the answer; a body that is not a JSON object is a failure with no message.
        /// </summary>
        public static ApiResult Parse(string body)
        {
            JObject json;
            try { json = JObject.Parse(body); }
            catch (Newtonsoft.Json.JsonReaderException) { return new ApiResult { Success = false }; }
            return new ApiResult
            {
                Success = json.Value<bool?>("success") ?? false,
                Message = json.Value<string>("message"),
                Data = json["data"] as JObject,
            };
        }

        public static bool GetDataBool(ApiResult result, string key)
        {
            JToken value = result?.Data?[key];
            if (value == null) return false;
            if (value.Type == JTokenType.Boolean) return value.Value<bool>();
            if (value.Type == JTokenType.Integer) return value.Value<long>() != 0;
            string s = value.ToString();
            return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
