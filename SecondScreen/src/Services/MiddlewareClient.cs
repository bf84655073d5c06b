/*
 * Calls a middleware HTTP API on behalf of one equipment name: heartbeat, metadata and message
 * uploads, and promotion and data-file downloads. Each endpoint method first builds its request
 * with GetClientRequest, which creates the shared HttpClient on first use and makes the stored
 * base uri end in a slash. It then asks GetToken for a fresh bearer token through an OAuth
 * password grant, so GetClientRequest must run before GetToken. All network work is synchronous
 * and blocks on each task with Wait. The endpoint methods catch every exception, log it and report
 * failure as false or null instead of throwing.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using SecondScreen.Services.Extensions;

namespace SecondScreen.Services
{
    /// <summary>
    /// This class provides interface to Middleware services.
    /// </summary>
    public class MiddlewareClient
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Base address; GetClientRequest appends a trailing slash to it on first use, and GetToken
        /// relies on that slash to build the connect/token address.
        /// </summary>
        private string uri;
        private string username;
        private string password;

        /// <summary>
        /// Null until the first GetClientRequest call, then reused for every later request and
        /// token fetch.
        /// </summary>
        private HttpClient client;

        /// <summary>
        /// Creates a new <see cref="MiddlewareClient"/> instance.
        /// </summary>
        /// <param name="uri">middleware url.</param>
        /// <param name="username">client user name.</param>
        /// <param name="password">client user password.</param>
        public MiddlewareClient(string uri, string username, string password)
        {
            // Only stores the settings; no connection or token request happens until an endpoint
            // method runs.
            this.uri = uri;
            this.username = username;
            this.password = password;
        }

        /// <summary>
        /// Accepts any server certificate in debug builds.
        /// </summary>
        [Conditional("DEBUG")]
        public void DebugIgnoreSslCert()
        {
            // Adds a process-wide handler that returns true for every certificate, chain and
            // policy error, and each call adds another handler. Because of the Conditional
            // attribute, calls to this method are left out of non-DEBUG builds.
            ServicePointManager.ServerCertificateValidationCallback +=
            (se, cert, chain, sslerror) =>
                {
                    return true;
                };
        }

        public HttpRequestMessage GetClientRequest(HttpMethod method, string action, Dictionary<string, string> queryString = null)
        {
            // Sets the process-wide protocol to TLS 1.2 each time a request is built.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Because the client is created lazily, GetToken, which is passed this field, gets
            // null unless this method has already run.
            if (client == null)
            {
                client = new HttpClient(new HttpClientHandler()
                {
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                    
                });
            }

            if(!uri.EndsWith("/"))
            {
                uri += "/";
            }

            HttpRequestMessage request;
            if (queryString != null)
            {
                // The output of the ToQueryString extension is appended straight after the action,
                // with no separator added here.
                request = new HttpRequestMessage(method, new Uri(uri + action + queryString.ToQueryString()));
            }
            else
            {
                request = new HttpRequestMessage(method, new Uri(uri + action));
            }

            return request;
        }

        public string GetToken(HttpClient client, string username, string password)
        {
            // Appends connect/token to uri exactly as stored, so it needs the trailing slash that
            // GetClientRequest adds.
            var request = new HttpRequestMessage(HttpMethod.Post, uri + "connect/token");
            request.Content = new FormUrlEncodedContent(new Dictionary<string, string>{
                {"grant_type", "password"}, {"username", username}, {"password", password}
            });

            Task<HttpResponseMessage> result = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
            result.Wait();
            HttpResponseMessage response = result.Result;
            // A non-success status throws here, and the endpoint methods catch and log that
            // exception.
            response.EnsureSuccessStatusCode();

            Task<string> stringResponse = response.Content.ReadAsStringAsync();
            stringResponse.Wait();
            var obj = JObject.Parse(stringResponse.Result);

            // A JSON body with an error field counts as failure even when the status was a
            // success; otherwise access_token is returned, or null if that field is missing.
            if (obj["error"] != null)
            {
                throw new InvalidOperationException("An error occurred while retrieving an access token.");
            }
            else
            {
                return (string)obj["access_token"];
            }
        }

        /// <summary>
        /// Sends HeartbeatRequest to the middleware
        /// </summary>
        public bool Heartbeat(string equipmentName, out string responseCommand)
        {
            // Stays empty unless the server answers with a success status.
            responseCommand = string.Empty;
            try
            {
                // A null or empty name skips the request, and the method returns false.
                if (!string.IsNullOrEmpty(equipmentName))
                {
                    var request = GetClientRequest(HttpMethod.Get, $"api/Heartbeat/{equipmentName}");
                    // A new token is fetched for every heartbeat; if the token fetch fails, the
                    // exception falls into the catch below and the method returns false.
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetToken(client, username, password));

                    var result = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    result.Wait();
                    var response = result.Result;

                    if (!response.IsSuccessStatusCode)
                    {
                        logger.Error($"Heartbeat - An error has occurred while sending heartbeat ({response.StatusCode} {response.ReasonPhrase})");
                    }
                    else
                    {
                        Task<string> stringResponse = response.Content.ReadAsStringAsync();
                        stringResponse.Wait();
                        responseCommand = stringResponse.Result;
                    }
                    // True means a response arrived, even one with an error status; only a missing
                    // name or an exception gives false.
                    return true;
                }
            }
            catch (System.Exception e)
            {
                logger.Warn(e, "An unhandled exception has occurred");
                logger.Warn("Heartbeat Error: " + e.Message);
            }

            return false;
        }

        public bool MetadataUpdate(string equipmentName, MetadataDTO equipment)
        {
            try
            {
                if (!string.IsNullOrEmpty(equipmentName))
                {
                    var request = GetClientRequest(HttpMethod.Post, $"api/MetadataUpdate/{equipmentName}");
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetToken(client, username, password));

                    // The DTO is sent as the JSON request body.
                    string serializedReq = JsonConvert.SerializeObject(equipment);
                    request.Content = new StringContent(serializedReq, Encoding.UTF8, "application/json");

                    var result = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    result.Wait();
                    var response = result.Result;

                    if (!response.IsSuccessStatusCode)
                    {
                        logger.Error($"Metadata Update - An error has occurred while sending Metadata Update ({response.StatusCode} {response.ReasonPhrase})");
                    }
                    // As in Heartbeat, an error status is only logged, and the method still
                    // returns true.
                    return true;
                }
            }
            catch (System.Exception e)
            {
                logger.Warn(e, "An unhandled exception has occurred");
                logger.Warn("Metadata Update Error: " + e.Message);
            }

            return false;
        }

        public bool PostMessages(string equipmentName, List<MessageDTO> alerts)
        {
            try
            {
                if (!string.IsNullOrEmpty(equipmentName))
                {
                    var request = GetClientRequest(HttpMethod.Post, $"api/messages/{equipmentName}");
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetToken(client, username, password));

                    string serializedReq = JsonConvert.SerializeObject(alerts);
                    request.Content = new StringContent(serializedReq, Encoding.UTF8, "application/json");

                    var result = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    result.Wait();
                    var response = result.Result;
                    // Unlike Heartbeat and MetadataUpdate, an error status throws here, so this
                    // method returns true only on success.
                    response.EnsureSuccessStatusCode();
                    return true;
                }
            }
            catch (System.Exception e)
            {
                logger.Warn(e, "An unhandled exception has occurred");
                logger.Warn("Post Messages Error: " + e.Message);
            }

            return false;
        }


        public List<PromotionDTO> GetPromotions(string equipmentName)
        {
            List<PromotionDTO> promotionDTOs = null;

            try
            {
                // There is no empty-name check here; the request is sent anyway, and any failure
                // ends in the catch with a null result.
                string action = $"api/advertisements/{equipmentName}";
                var request = GetClientRequest(HttpMethod.Get, action);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetToken(client, username, password));

                Task<HttpResponseMessage> result = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                result.Wait();
                HttpResponseMessage response = result.Result;
                response.EnsureSuccessStatusCode();

                Task<string> stringResponse = response.Content.ReadAsStringAsync();
                stringResponse.Wait();
                // Stays null on any failure, including a non-success status or a body that can't
                // be deserialized.
                promotionDTOs = JsonConvert.DeserializeObject<List<PromotionDTO>>(stringResponse.Result);
            }
            catch (System.Exception e)
            {
                logger.Warn(e, "An unhandled exception has occurred");
                logger.Warn("Get Promotions Error: " + e.Message);
            }

            return promotionDTOs;
        }

        public DataFileDTO GetFile(string equipmentName, string dataFileId)
        {
            DataFileDTO dataFileDTO = null;

            try
            {
                var query = new Dictionary<string, string>();
                // The id is sent as the dataFileGuid query parameter through GetClientRequest's
                // query dictionary.
                query.Add("dataFileGuid", dataFileId);
                string action = $"api/DataFile/{equipmentName}";
                var request = GetClientRequest(HttpMethod.Get, action, query);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", GetToken(client, username, password));

                Task<HttpResponseMessage> result = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                result.Wait();
                HttpResponseMessage response = result.Result;
                response.EnsureSuccessStatusCode();

                Task<string> stringResponse = response.Content.ReadAsStringAsync();
                stringResponse.Wait();
                dataFileDTO = JsonConvert.DeserializeObject<DataFileDTO>(stringResponse.Result);
            }
            catch (System.Exception e)
            {
                logger.Warn(e, "An unhandled exception has occurred");
                logger.Warn("Get File Error: " + e.Message);
            }
            // Null when building the request, fetching the token, the request itself or
            // deserialization fails.
            return dataFileDTO;
        }
    }
}
