/*
 * Wraps the cloud web API for the sync service. Every call except the login goes through Send,
 * which attaches the token from the shared CurrentToken. If the cloud answers 401, Send logs in
 * again through TryRefreshToken and repeats the request once. The public methods turn a failed
 * call into null, an empty list, false or a log entry. The DBreeze overload of SendMessageToCloud
 * keeps a per-table record of SHA-256 hashes of uploaded bodies, so an identical body is not
 * uploaded twice.
 */
using DBreeze;
using Newtonsoft.Json;
using NLog;
using ObvoVo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace ObvoVo.Helper
{
    /// <summary>
    /// Calls the cloud web API at webApiConfig.URL with the login token in the Authorization header.
    /// </summary>
    public static class AlnoVioCloudHelper
    {
        /// <summary>
        /// Every failure this class logs goes to this one logger name, so NLog rules for that name
        /// control all of them.
        /// </summary>
        private static Logger logger = LogManager.GetLogger("AlnovioSync");

        /// <summary>
        /// Static and shared by all callers: after one successful login, later calls reuse this
        /// token until the cloud answers 401.
        /// </summary>
        public static Token CurrentToken { get; private set; }

        /// <summary>
        /// Posts a password-grant form to URL + "/token" and blocks on the answer. It returns false
        /// on a non-success status, leaving CurrentToken unchanged. It also returns false when the
        /// parsed body has no token string, but CurrentToken still takes that parsed object.
        /// </summary>
        public static bool TryRefreshToken(WebApiConfig webApiConfig, out Token token)
        {
            // Set before any exit so the out value is null on the refusal path.
            token = null;
            using (var client = new HttpClient())
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", "password" },
                    { "username", webApiConfig.UserName },
                    { "password", webApiConfig.Password },
                    { "client_id", webApiConfig.Client_Id },
                    { "client_secret", webApiConfig.Client_Secret }
                });
                // .Result blocks the calling thread; a failed request surfaces as an
                // AggregateException thrown out of this method, which Send does not catch.
                var response = client.PostAsync(webApiConfig.URL + "/token", form).Result;
                var content = response.Content.ReadAsStringAsync().Result;
                // The body is read before the status check so the refusal text can be logged.
                if (!response.IsSuccessStatusCode)
                {
                    logger.Error("Login refused: " + content);
                    return false;
                }
                token = JsonConvert.DeserializeObject<Token>(content);
            }
            CurrentToken = token;
            return !string.IsNullOrEmpty(token?.token);
        }

        /// <summary>
        /// The url is used as given, unlike the lookups below that append a path to
        /// webApiConfig.URL; any failure gives null.
        /// </summary>
        public static string GetConfigFromCloud(WebApiConfig webApiConfig, string url)
        {
            string output;
            return Send(webApiConfig, HttpMethod.Get, url, null, null, out output) ? output : null;
        }

        public static void SendNotification(WebApiConfig webApiConfig, NotificationType notificationType, string subject, string notification)
        {
            // Nothing escapes this method: a refusal is logged as a warning and an exception as an
            // error.
            try
            {
                var json = JsonConvert.SerializeObject(new NotificationDTO
                {
                    Subject = subject,
                    Notification = notification,
                    NotificationType = notificationType,
                    SendNotificationType = SendNotificationType.WebNoti
                });
                string output;
                if (!Send(webApiConfig, HttpMethod.Post, webApiConfig.URL + "/api/notifications", null, json, out output))
                {
                    logger.Warn("Failed to send notification " + notificationType + ": " + output);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Uploads json unless the same body was already uploaded for tableName; returns false when it is skipped or refused.
        /// </summary>
        public static bool SendMessageToCloud(string tableName, DBreezeEngine engine, WebApiConfig webApiConfig, string url, string pharmacyGuid, string json, out string output)
        {
            // A skipped duplicate leaves output empty, while a refusal fills it with the response
            // body or login error.
            output = string.Empty;
            string hash;
            using (var sha = SHA256.Create())
            {
                // The key depends only on the body's UTF-8 bytes. The lookup ignores the stored
                // url, so the same body sent later to a different url is still skipped.
                hash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(json)));
            }
            // The read transaction is closed before the upload, so no DBreeze transaction is held
            // open during the HTTP call.
            using (var tx = engine.GetTransaction())
            {
                if (tx.Select<string, string>(tableName, hash).Exists)
                {
                    return false;
                }
            }
            if (!SendMessageToCloud(webApiConfig, url, pharmacyGuid, json, out output))
            {
                return false;
            }
            // The hash is recorded only after a successful upload, so a refused or failed body is
            // tried again on the next call.
            using (var tx = engine.GetTransaction())
            {
                tx.Insert(tableName, hash, url);
                tx.Commit();
            }
            return true;
        }

        /// <summary>
        /// Same upload without the duplicate check. Exceptions, such as a failed connection during
        /// login or send, become false with their message in output.
        /// </summary>
        public static bool SendMessageToCloud(WebApiConfig webApiConfig, string url, string pharmacyGuid, string json, out string output)
        {
            try
            {
                return Send(webApiConfig, HttpMethod.Post, url, pharmacyGuid, json, out output);
            }
            catch (Exception ex)
            {
                output = ex.Message;
                logger.Error(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// The answer is read as a BaseMultipleResponse wrapper and only its Data is returned; a
        /// failed call gives an empty list.
        /// </summary>
        public static List<FacilityDTO> GetDispensebleFacilityFromCloud(WebApiConfig webApiConfig)
        {
            string output;
            if (!Send(webApiConfig, HttpMethod.Get, webApiConfig.URL + "/api/dispense/facilities", null, null, out output))
            {
                logger.Error("Failed to get dispensable facilities: " + output);
                return new List<FacilityDTO>();
            }
            return JsonConvert.DeserializeObject<BaseMultipleResponse<FacilityDTO>>(output).Data.ToList();
        }

        public static IEnumerable<DrugDTO> GetDrugsByOtherMeans(WebApiConfig webApiConfig, IEnumerable<DrugModel> drugs)
        {
            string output;
            // The drug models are serialised as the POST body; this is a lookup despite the verb.
            if (!Send(webApiConfig, HttpMethod.Post, webApiConfig.URL + "/api/drugs/other-means", null, JsonConvert.SerializeObject(drugs), out output))
            {
                logger.Error("Failed to get drugs: " + output);
                return new List<DrugDTO>();
            }
            return JsonConvert.DeserializeObject<BaseMultipleResponse<DrugDTO>>(output).Data;
        }

        /// <summary>
        /// POST with no body to an absolute url; a failure is only logged.
        /// </summary>
        public static void UpdateSyncStatus(WebApiConfig webApiConfig, string url)
        {
            string output;
            if (!Send(webApiConfig, HttpMethod.Post, url, null, null, out output))
            {
                logger.Error("Failed to update sync status: " + output);
            }
        }

        /// <summary>
        /// Logs in first when there is no token, and once more when the cloud refuses the token.
        /// </summary>
        private static bool Send(WebApiConfig webApiConfig, HttpMethod method, string url, string pharmacyGuid, string json, out string output)
        {
            // Starts from the shared token. On attempt 0 a cached token, or a fresh login if there
            // is none, is used.
            Token token = CurrentToken;
            // The loop makes at most two requests. For example, an expired cached token gets 401,
            // the token is cleared, attempt 1 logs in again, and the second answer (say 200) is
            // returned.
            for (int attempt = 0; ; attempt++)
            {
                if (token == null && !TryRefreshToken(webApiConfig, out token))
                {
                    output = "Login with Alnovio Cloud failed!";
                    return false;
                }
                using (var client = new HttpClient())
                using (var request = new HttpRequestMessage(method, url))
                {
                    // The token text is sent as the whole header value, with no scheme prefix.
                    request.Headers.Add("Authorization", token.token);
                    if (!string.IsNullOrEmpty(pharmacyGuid))
                    {
                        request.Headers.Add("PharmacyGuid", pharmacyGuid);
                    }
                    // A null json sends no body; the GET and sync-status calls rely on this.
                    if (json != null)
                    {
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    }
                    var response = client.SendAsync(request).Result;
                    // The body is read whatever the status, so callers get the error text in
                    // output.
                    output = response.Content.ReadAsStringAsync().Result;
                    // Only a first 401 is retried; a 401 on the retry is returned as failure like
                    // any other status.
                    if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized || attempt > 0)
                    {
                        return response.IsSuccessStatusCode;
                    }
                }
                // Clears only the local copy; the next TryRefreshToken replaces CurrentToken.
                token = null;
            }
        }
    }
}
