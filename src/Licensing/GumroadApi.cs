/*
 * Posts a product ID and license key to the verification endpoint and maps the JSON reply onto
 * GumroadResponse and GumroadPurchase, whose snake_case property names match the reply's fields. A
 * non-empty subscription_id marks a subscription, and a non-empty subscription_ended_at marks it
 * as ended. Callers get one of three results: a parsed reply, a built failure with success false
 * for rejecting status codes, or null when no HTTP status came back or another status did.
 */
using System;
using System.Configuration;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace FormulaTracerVSTO.Licensing
{
    public class GumroadResponse
    {
        public bool success { get; set; }
        public GumroadPurchase purchase { get; set; }
    }

    public class GumroadPurchase
    {
        public int uses { get; set; }
        public int max_uses { get; set; }
        public bool refunded { get; set; }
        public bool chargebacked { get; set; }
        public string subscription_id { get; set; }
        public string subscription_ended_at { get; set; }

        /// <summary>
        /// JsonIgnore keeps these derived flags out of serialization. They are recomputed on every
        /// read.
        /// </summary>
        [JsonIgnore]
        public bool IsSubscription => !string.IsNullOrEmpty(subscription_id);

        [JsonIgnore]
        public bool IsSubscriptionEnded => !string.IsNullOrEmpty(subscription_ended_at);
    }

    public static class GumroadApi
    {
        /// <summary>
        /// The verification address: the LicenseServerUrl setting of the program that loads the
        /// add-in, else the service's own.
        /// </summary>
        private static string VerifyUrl =>
            ConfigurationManager.AppSettings["LicenseServerUrl"] ?? "https://api.gumroad.com/v2/licenses/verify";

        public static async Task<GumroadResponse> VerifyLicenseAsync(string productId,
                                                                     string licenseKey,
                                                                     bool incrementUsesCount)
        {
            // OR adds TLS 1.2 to the process-wide protocol set and keeps any protocols already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            using (var client = new WebClient())
            {
                var values = new System.Collections.Specialized.NameValueCollection
                {
                    { "product_id", productId },
                    { "license_key", licenseKey },
                    { "increment_uses_count", incrementUsesCount ? "true" : "false" }
                };

                try
                {
                    // UploadValues blocks, so it runs on a thread-pool thread. The fields go out
                    // form-URL-encoded.
                    var result = await Task.Run(() =>
                        client.UploadValues(VerifyUrl, "POST", values));
                    var json = Encoding.UTF8.GetString(result);
                    return JsonConvert.DeserializeObject<GumroadResponse>(json);
                }
                catch (WebException webEx)
                {
                    var response = webEx.Response as HttpWebResponse;
                    if (response != null)
                    {
                        // Statuses 400, 401, 404 and 422 count as a definite rejection of the key.
                        // Any other status falls through to null.
                        switch ((int)response.StatusCode)
                        {
                            case 400:
                            case 401:
                            case 404:
                            case 422:
                                return new GumroadResponse { success = false, purchase = null };
                        }
                    }
                    return null;
                }
            }
        }
    }
}
