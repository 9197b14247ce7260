/*
 * Talks to the online ordering web API for one store. Each call sends one request to the
 * configured base URL plus the given path, with a body in canonical JSON, and returns the answer
 * parsed into a dictionary. Requests are authenticated by the key id and an HMAC-SHA256 signature
 * made with the connection secret over the method, the path and query, a Unix timestamp and the
 * SHA-256 of the body; the secret itself is never sent. A failed request, an error status or an
 * answer that is not a JSON object throws CloudApiException, so callers only see results that the
 * cloud accepted. The static helpers read the loosely typed values JavaScriptSerializer produces.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace PrinoRia.SyncService
{
    internal sealed class ApiClient : IDisposable
    {
        private readonly ConnectorConfig _config;
        /// <summary>
        /// One client per runner, so the connection to the cloud is reused across a cycle. The
        /// timeout allows for image uploads of up to 10 MB sent as base64.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = 10485760 };

        public ApiClient(ConnectorConfig config)
        {
            _config = config;
        }

        public Dictionary<string, object> Post(string path, object body)
        {
            return Send(HttpMethod.Post, path, CanonicalJson.Serialize(body));
        }

        public Dictionary<string, object> Get(string pathAndQuery)
        {
            return Send(HttpMethod.Get, pathAndQuery, null);
        }

        private Dictionary<string, object> Send(HttpMethod method, string pathAndQuery, string body)
        {
            using (var request = new HttpRequestMessage(method, _config.CloudBaseUrl.TrimEnd('/') + pathAndQuery))
            {
                string timestamp = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString(CultureInfo.InvariantCulture);
                // The signature covers the path as it goes on the wire, including any path of the
                // base URL, so the server can check it against the request line it received.
                string signed = method.Method + "\n" + request.RequestUri.PathAndQuery + "\n" + timestamp + "\n" + CanonicalJson.Sha256(body ?? string.Empty);
                request.Headers.Add("X-PrinoRia-Key-Id", _config.KeyId);
                request.Headers.Add("X-PrinoRia-Store-Id", _config.StoreExternalId);
                request.Headers.Add("X-PrinoRia-Timestamp", timestamp);
                request.Headers.Add("X-PrinoRia-Signature", Sign(signed));
                if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");

                HttpResponseMessage response;
                try
                {
                    response = _http.SendAsync(request).GetAwaiter().GetResult();
                }
                catch (HttpRequestException exception)
                {
                    throw new CloudApiException("Online Ordering API could not be reached at " + _config.CloudBaseUrl + ".", exception);
                }
                catch (TaskCanceledException exception)
                {
                    throw new CloudApiException("Online Ordering API did not answer in time.", exception);
                }

                using (response)
                {
                    string text = response.Content == null ? string.Empty : response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    object parsed = null;
                    bool readable = true;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        try { parsed = _serializer.DeserializeObject(text); }
                        catch (ArgumentException) { readable = false; }
                        catch (InvalidOperationException) { readable = false; }
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        // The cloud's own error text is used when it sends one, either as
                        // {"error":{"message":...}}, {"error":"..."} or {"message":...}.
                        var answer = AsDictionary(parsed);
                        string detail = answer.ContainsKey("error") && answer["error"] is string
                            ? GetString(answer, "error")
                            : GetString(AsDictionary(answer.ContainsKey("error") ? answer["error"] : null), "message");
                        if (detail.Length == 0) detail = GetString(answer, "message");
                        throw new CloudApiException("Online Ordering API answered HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture)
                            + " " + response.ReasonPhrase + (detail.Length == 0 ? "." : ": " + detail));
                    }
                    if (!readable || (parsed != null && !(parsed is Dictionary<string, object>)))
                    {
                        throw new CloudApiException("Online Ordering API answered with something other than a JSON object.");
                    }
                    return AsDictionary(parsed);
                }
            }
        }

        private string Sign(string text)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_config.Secret ?? string.Empty)))
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Null, or anything that is not a list, gives an empty array.
        /// </summary>
        public static object[] AsArray(object value)
        {
            var array = value as object[];
            if (array != null) return array;
            var list = value as ArrayList;
            if (list != null) return list.ToArray();
            var items = value as IEnumerable;
            if (items == null || value is string || value is IDictionary) return new object[0];
            var result = new List<object>();
            foreach (object item in items) result.Add(item);
            return result.ToArray();
        }

        /// <summary>
        /// Null, or anything that is not a JSON object, gives a new empty dictionary, which callers
        /// reject by its count.
        /// </summary>
        public static Dictionary<string, object> AsDictionary(object value)
        {
            var dictionary = value as Dictionary<string, object>;
            if (dictionary != null) return dictionary;
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            var other = value as IDictionary;
            if (other != null)
            {
                foreach (DictionaryEntry entry in other) result[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)] = entry.Value;
            }
            return result;
        }

        /// <summary>
        /// A missing key or a null value gives the empty string; numbers and bools are written
        /// with the invariant culture.
        /// </summary>
        public static string GetString(Dictionary<string, object> values, string key)
        {
            object value;
            if (values == null || !values.TryGetValue(key, out value) || value == null) return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// A missing key or a null value gives 0; numbers and numeric text are converted.
        /// </summary>
        public static long GetInt64(Dictionary<string, object> values, string key)
        {
            object value;
            if (values == null || !values.TryGetValue(key, out value) || value == null) return 0;
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public void Dispose()
        {
            _http.Dispose();
        }
    }
}
