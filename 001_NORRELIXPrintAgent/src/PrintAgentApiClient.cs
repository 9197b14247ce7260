/*
 * Talks to the store server through one JSON POST endpoint, where the "action" field chooses
 * between fetching the next job and acknowledging one. Every request carries the store code,
 * device ID and decrypted token from the settings. A response counts as success only when the HTTP
 * status is 2xx and the body's "ok" flag is true. Any other outcome is thrown as
 * InvalidOperationException for the caller to log.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace NORRELIX.PrintAgent
{
    /// <summary>
    /// The lower-case property names match the server's JSON keys, because the serializer maps keys
    /// onto properties by name.
    /// </summary>
    internal sealed class PrintLine { public string? description { get; set; } public decimal quantity { get; set; } public decimal unit_price { get; set; } public decimal line_total { get; set; } }
    internal sealed class PrintJob { public long job_id { get; set; } public string? destination { get; set; } public string? formatted_order_number { get; set; } public string? store_name { get; set; } public string? created_at { get; set; } public decimal total { get; set; } public List<PrintLine>? lines { get; set; } }
    internal sealed class PrintAgentApiClient {
        private readonly HttpClient _client=new HttpClient{Timeout=TimeSpan.FromSeconds(20)}; private readonly JavaScriptSerializer _json=new JavaScriptSerializer();
        /// <summary>
        /// Returns null when the body has no "job" key or its value is null, meaning nothing is
        /// waiting; otherwise it converts that nested dictionary into a PrintJob.
        /// </summary>
        public async Task<PrintJob?> PollAsync(PrintAgentSettings settings){var body=await SendAsync(settings,"poll",0,null).ConfigureAwait(false);if(!Ok(body))throw new InvalidOperationException(Error(body));return body.ContainsKey("job")&&body["job"]!=null?_json.ConvertToType<PrintJob>(body["job"]):null;}
        public async Task AcknowledgeAsync(PrintAgentSettings settings,string action,long jobId,string? error){var body=await SendAsync(settings,action,jobId,error).ConfigureAwait(false);if(!Ok(body))throw new InvalidOperationException(Error(body));}
        /// <summary>
        /// job_id is sent only when it is positive and error_message only when it is not blank, so
        /// a poll carries just the action and the three identity fields.
        /// </summary>
        private async Task<Dictionary<string,object?>> SendAsync(PrintAgentSettings settings,string action,long jobId,string? error){var payload=new Dictionary<string,object?>{{"action",action},{"store_code",settings.StoreCode},{"device_id",settings.DeviceId},{"device_token",settings.DeviceToken}};if(jobId>0)payload["job_id"]=jobId;if(!string.IsNullOrWhiteSpace(error))payload["error_message"]=error;var response=await _client.PostAsync(settings.ApiUrl,new StringContent(_json.Serialize(payload),Encoding.UTF8,"application/json")).ConfigureAwait(false);var text=await response.Content.ReadAsStringAsync().ConfigureAwait(false);if(!response.IsSuccessStatusCode)throw new InvalidOperationException("Server returned "+(int)response.StatusCode+": "+text);return _json.Deserialize<Dictionary<string,object?>>(text);}
        private static bool Ok(Dictionary<string,object?> body)=>body.ContainsKey("ok")&&Convert.ToBoolean(body["ok"]);
        private static string Error(Dictionary<string,object?> body)=>body.ContainsKey("error")?Convert.ToString(body["error"]):"Print Agent request failed.";
    }
}
