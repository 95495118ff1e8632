/*
 * Every call funnels through Invoke, which builds the JSON body, blocks on PostAsync and returns
 * the "d" value; InvokeDataSet parses that value as dataset XML, and Call and CallDataSet run
 * either inside Try so failures come back as ReturnValue errors instead of exceptions.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Central.Mobile.Main.Webservices.Data;
using Central.Mobile.Main.Webservices.WorkflowEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Central.Mobile.Main.Webservices
{
    // The web services' wire: POST <url>/<method> with the named arguments and "credentials" as a JSON object; the answer is
    // {"d": value}, or HTTP 500 {"Message": "..."} (thrown as WebServiceException). An unreachable server throws WebException.
    // Datasets travel as DataSet XML strings; the calls are synchronous (the app makes them from background threads).
    public class JsonServiceClient
    {
        /// <summary>
        /// One HttpClient shared by all instances, so connections are reused across every service
        /// client.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Date-like strings stay strings instead of turning into DateTime, so values and dataset
        /// XML arrive as the server wrote them.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(Settings);
        private readonly Func<string> _url;
        private readonly Func<string> _userName;
        private readonly Func<string> _password;

        public JsonServiceClient(Func<string> url, Func<string> userName, Func<string> password)
        {
            _url = url;
            _userName = userName;
            _password = password;
        }

        public T Invoke<T>(string method, object args = null)
        {
            var url = _url();
            // Checked before any request; through Call this becomes a ReturnValue error.
            if (string.IsNullOrEmpty(url))
            {
                throw new InvalidOperationException($"No URL set for {method}");
            }
            var body = args == null ? new JObject() : JObject.FromObject(args, Serializer);
            // Added after the arguments, so it replaces any argument named credentials: new {
            // tokenId = 5 } for user u and password p gives
            // {"tokenId":5,"credentials":{"UserName":"u","Password":"p"}}.
            body["credentials"] = new JObject { ["UserName"] = _userName(), ["Password"] = _password() };
            // Running the async post on a pool thread and waiting on it keeps the block clear of
            // any synchronization context; a trailing slash is trimmed, so base/ plus GetTableData
            // gives base/GetTableData.
            var answer = Task.Run(() => PostAsync(new Uri(url.TrimEnd('/') + "/" + method), body.ToString(Formatting.None))).GetAwaiter().GetResult();
            var d = answer["d"];
            // A missing or null d gives default(T): 0, false or null.
            return d == null || d.Type == JTokenType.Null ? default(T) : d.ToObject<T>(Serializer);
        }

        public IDataSetMobile InvokeDataSet(string method, object args = null)
        {
            return DataSetMobile.FromXml(Invoke<string>(method, args));
        }

        public ReturnValue<T> Call<T>(string method, object args = null)
        {
            return Try(() => Invoke<T>(method, args));
        }

        public ReturnValue<IDataSetMobile> CallDataSet(string method, object args = null)
        {
            return Try(() => InvokeDataSet(method, args));
        }

        // Object[] props of IWorkflowProperty travel as [{"Name", "Value"}].
        public static object[] Props(object[] props)
        {
            // Other items pass through unchanged; a null array stays null.
            return props?.Select(p => p is IWorkflowProperty w ? new { w.Name, w.Value } : p).ToArray();
        }

        private static ReturnValue<T> Try<T>(Func<T> call)
        {
            try
            {
                return new ReturnValue<T>(call());
            }
            catch (Exception e)
            {
                // Catches every exception, keeping both the exception and its message.
                return new ReturnValue<T>(new ReturnValueError(e, e.Message));
            }
        }

        private static async Task<JObject> PostAsync(Uri uri, string json)
        {
            HttpStatusCode status;
            string reason, text;
            try
            {
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var response = await Http.PostAsync(uri, content).ConfigureAwait(false))
                {
                    status = response.StatusCode;
                    reason = response.ReasonPhrase;
                    text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (HttpRequestException e)
            {
                // No response at all is reported as ConnectFailure, naming only the scheme, host
                // and port.
                throw new WebException($"{uri.GetLeftPart(UriPartial.Authority)}: {e.InnerException?.Message ?? e.Message}", e, WebExceptionStatus.ConnectFailure, null);
            }
            catch (TaskCanceledException e)
            {
                // HttpClient reports its timeout as a cancelled task.
                throw new WebException($"{uri.GetLeftPart(UriPartial.Authority)}: the request timed out", e, WebExceptionStatus.Timeout, null);
            }
            JObject answer = null;
            try
            {
                // A body that is not JSON, such as an HTML error page, leaves answer null rather
                // than throwing.
                answer = JsonConvert.DeserializeObject<JObject>(text, Settings);
            }
            catch (JsonException)
            {
            }
            if ((int)status >= 200 && (int)status < 300 && answer != null)
            {
                return answer;
            }
            // Reached only on a non-2xx status or a body that did not parse; a JSON Message
            // becomes WebServiceException, anything else a ProtocolError such as "404 Not Found".
            if (answer?["Message"] != null)
            {
                throw new WebServiceException((string)answer["Message"]);
            }
            throw new WebException($"{uri}: {(int)status} {reason}", null, WebExceptionStatus.ProtocolError, null);
        }
    }
}
