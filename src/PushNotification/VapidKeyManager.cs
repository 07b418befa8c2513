/*
 * Supplies the VAPID details, JSON text holding a public key, and keeps them in a static field
 * shared by every instance. The first request reads an encrypted file under the application base
 * directory. If that yields nothing, it fetches the details from the push notification service
 * with a bearer token and saves them to the file, protected with ASP.NET Core Data Protection.
 * File reads and writes go through one static lock.
 */
using BisBase.Core;
using Microsoft.AspNetCore.DataProtection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Bis.Core;

namespace BisClientProxyWcfServer.PushNotification
{
    public class VapidKeyManager
    {
        private readonly string publicKeyName = "publicKey";
        /// <summary>
        /// HTTP request timeout in seconds.
        /// </summary>
        private static readonly int connectionTimeout = 30;
        /// <summary>
        /// Null or empty means not loaded, so each caller retries the load until a non-empty value
        /// is stored.
        /// </summary>
        private static string _vapidDetails = null;
        static IDataProtector protector;
        /// <summary>
        /// Protected data can only be unprotected by a protector with the same application name and
        /// this same purpose chain.
        /// </summary>
        static string[] protectionPurpose = new[]
           {
                "BisClientProxyWcfServer",
                "VapidManagement",
                "VapidDetails"
           };
        private static readonly object fileHandlingLock = new object();
        static string filePath;

        static VapidKeyManager()
        {
            //Create Protector
            protector = DataProtectionProvider.Create(NotificationDeclares.APP_NAME).CreateProtector(protectionPurpose);
            // Plain string concatenation, so no path separator is added between the two parts.
            filePath = AppDomain.CurrentDomain.BaseDirectory + NotificationDeclares.NOTIFICATION_VAPID_FILE_LOCATION;
        }

        /// <summary>
        /// Returns null when neither the file nor the service provides details.
        /// </summary>
        public async Task<string> GetVapidDetails()
        {
            if (string.IsNullOrEmpty(_vapidDetails))
            {
                await SetVapidDetails();
            }

            return _vapidDetails;
        }
        public async Task<string> GetVapidkey()
        {
            if (string.IsNullOrEmpty(_vapidDetails))
            {
                await SetVapidDetails();
            }

            // Null if loading failed; otherwise the publicKey property as text, or null when that
            // property is absent.
            return string.IsNullOrEmpty(_vapidDetails) ? null : GetVapidKeyFromJson(_vapidDetails);
        }

        private string GetVapidKeyFromJson(string json)
        {
            // Throws if the cached text is not valid JSON.
            JObject jobject = JObject.Parse(json);
            var publicKeyValue = jobject[publicKeyName];

            return publicKeyValue?.ToString();
        }
        private async Task SetVapidDetails()
        {
            // The file is tried first and the service only on a miss. The file is written only
            // with a non-empty result, so a failed fetch leaves no file and the next call tries
            // the service again.
            _vapidDetails = ReadVapidDetailsFromFile();
            if (string.IsNullOrEmpty(_vapidDetails))
            {
                _vapidDetails = await GetVAPIDDetailsFromPushNotificationService();
                if (!string.IsNullOrEmpty(_vapidDetails))
                {
                    WriteVapidToFile(_vapidDetails);
                }
            }
        }

        private string ReadVapidDetailsFromFile()
        {
            string vapidDetailsToReturn = null;

            lock (fileHandlingLock)
            {
                if (File.Exists(filePath))
                {
                    using (FileStream reader = File.OpenRead(filePath))
                    {
                        using (StreamReader streamReader = new StreamReader(reader, Encoding.UTF8))
                        {
                            string jsonReader = streamReader.ReadToEnd();
                            // The file holds protected text of a JSON-encoded string, so reading
                            // reverses both steps: unprotect, then deserialize back to the
                            // original string. Unprotect throws if the key ring or purpose
                            // differs.
                            var dataOut = protector.Unprotect(jsonReader);
                            vapidDetailsToReturn = JsonConvert.DeserializeObject<string>(dataOut);
                        }
                    }
                }
            }

            return vapidDetailsToReturn;
        }

        private void WriteVapidToFile(string vapidDetailsToFile)
        {
            lock (fileHandlingLock)
            {
                // Delete existing file
                if (File.Exists(filePath))
                {
                    // OpenWrite does not truncate an existing file, so deleting first stops
                    // shorter new content leaving old trailing bytes.
                    File.Delete(filePath);
                }

                // Save new details into file
                using (FileStream reader = File.OpenWrite(filePath))
                {
                    using (StreamWriter streamWriter = new StreamWriter(reader, Encoding.UTF8))
                    {
                        // Encoded as a JSON string literal before protecting, matching the
                        // deserialize step in ReadVapidDetailsFromFile.
                        string dataIn = JsonConvert.SerializeObject(vapidDetailsToFile);
                        var dataOut = protector.Protect(dataIn);

                        streamWriter.Write(dataOut);
                    }
                }
            }
        }

        private async Task<string> GetVAPIDDetailsFromPushNotificationService()
        {
            string vapid = null;

            try
            {
                var token = await PushService.GetToken();
                var vapidUrl = Declares.GetFormattedUrl(ConfigurationManager.AppSettings[NotificationDeclares.APP_CONF_PNS_SERVICE_URL].ToString()) + ConfigurationManager.AppSettings[NotificationDeclares.APP_CONF_PNS_ACT_MTHD_GET_VAPID].ToString();
                WcfTracer.Instance.Trace("SC Connecting to PushNotificationService service - {0} for vapid details", vapidUrl);
                // Without a token no request is sent; the error is logged and null is returned.
                if (token != null && token != string.Empty)
                {
                    using HttpClient httpClient = new HttpClient();
                    // Example: with connectionTimeout 30 this is 0 hours, 0 minutes, 30 seconds.
                    httpClient.Timeout = new TimeSpan(0, 0, connectionTimeout);
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(NotificationDeclares.NOTIF_BEARER_HDR, token);
                    using var request = new HttpRequestMessage(HttpMethod.Get, vapidUrl);
                    using var response = await httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        WcfTracer.Instance.Trace("SC Get VAPID details from PushNotificationService is succeeded, status code: {0}", response.StatusCode.ToString());

                        vapid = await response.Content.ReadAsStringAsync();
                        WcfTracer.Instance.Trace("SC VAPID details received, length: {0}", vapid == null ? 0 : vapid.Length);
                    }
                    else
                    {
                        // A non-success status is only logged, so vapid stays null and nothing is
                        // cached or written.
                        BisLogger.Instance.WriteError("SC Failed to get VAPID details from PushNotificationService, status code: {0}", response.StatusCode.ToString());
                    }
                }
                else
                {
                    BisLogger.Instance.WriteError("SC Auth token is not available, cannot connect to PushNotificationService - {0}", vapidUrl);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged, then rethrown, so they reach the callers of
                // GetVapidDetails and GetVapidkey.
                BisLogger.Instance.WriteError($"SC GetVAPIDDetailsFromPushNotificationService error: {e.Message}");
                throw e;
            }

            return vapid;
        }
    }
}
