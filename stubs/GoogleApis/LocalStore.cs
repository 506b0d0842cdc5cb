// Part of the replacement of the Google.Apis Calendar, Gmail, Directory and CustomSearch clients (not served by NuGet here).
// The plain stand-in for Google's servers: the services send their real REST requests (built by the served Google.Apis
// core, batches included) to this in-process handler instead of the network. Its data lives in the JSON file named by
// the setting GOOGLE_API_STORE_FILE (environment): events listed, updated, patched and deleted there are what a later
// call sees (events are added to the file by hand: an event without a sequence gets one, and an id, on the next
// read, so the next sync reports it). No sign-in is made against the stand-in, so the credential of the initializer is not attached.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Google.Apis.Http;
using Google.Apis.Services;
using Newtonsoft.Json.Linq;

namespace Google.Apis.LocalStore
{
    public static class GoogleLocalStore
    {
        public const string StoreFileSetting = "GOOGLE_API_STORE_FILE";
        private static readonly object _lock = new object();

        /// <summary>The initializer that a service is built from, sent to the local store.</summary>
        public static BaseClientService.Initializer Route(BaseClientService.Initializer initializer)
        {
            return new BaseClientService.Initializer
            {
                ApplicationName = initializer.ApplicationName,
                ApiKey = initializer.ApiKey,
                GZipEnabled = false,
                HttpClientFactory = new StoreHttpClientFactory(),
            };
        }

        private static string StoreFile => Environment.GetEnvironmentVariable(StoreFileSetting) is { Length: > 0 } file
            ? file
            : Path.Combine(Path.GetTempPath(), "google-api-store.json");

        /// <summary>Runs an action on the whole store, read from and written back to the store file.</summary>
        internal static T Use<T>(Func<JObject, T> action)
        {
            lock (_lock)
            {
                var store = File.Exists(StoreFile) ? Parse(File.ReadAllText(StoreFile)) : new JObject();
                StoreRoutes.StampNew(store);
                var result = action(store);
                File.WriteAllText(StoreFile, store.ToString());
                return result;
            }
        }

        // Dates stay the strings that were sent.
        internal static JObject Parse(string json)
        {
            using var reader = new Newtonsoft.Json.JsonTextReader(new StringReader(json)) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None };
            return JObject.Load(reader);
        }

        internal static JObject Section(JObject store, string name)
        {
            if (store[name] is not JObject section)
            {
                section = new JObject();
                store[name] = section;
            }
            return section;
        }

        internal static JArray List(JObject parent, string name)
        {
            if (parent[name] is not JArray list)
            {
                list = new JArray();
                parent[name] = list;
            }
            return list;
        }

        internal static long NextSequence(JObject store)
        {
            var next = (store.Value<long?>("sequence") ?? 0) + 1;
            store["sequence"] = next;
            return next;
        }
    }

    internal class StoreHttpClientFactory : HttpClientFactory
    {
        protected override HttpMessageHandler CreateHandler(CreateHttpClientArgs args)
        {
            return new StoreHandler();
        }
    }

    /// <summary>Answers the REST routes (and batches of them) that the replaced services call.</summary>
    internal class StoreHandler : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content == null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
            if (request.RequestUri.AbsolutePath.StartsWith("/batch/"))
            {
                return Batch(request, body);
            }
            return Answer(request.Method.Method, request.RequestUri, body);
        }

        private static HttpResponseMessage Answer(string method, Uri uri, string body)
        {
            var segments = uri.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var query = ParseQuery(uri.Query);
            var content = string.IsNullOrEmpty(body) ? null : GoogleLocalStore.Parse(body);
            try
            {
                var (status, result) = GoogleLocalStore.Use(store => StoreRoutes.Route(store, method, segments, query, content));
                var response = new HttpResponseMessage(status);
                response.Content = new StringContent(result?.ToString() ?? string.Empty, Encoding.UTF8, "application/json");
                return response;
            }
            catch (StoreError error)
            {
                var response = new HttpResponseMessage(error.Status);
                var json = new JObject { ["error"] = new JObject { ["code"] = (int)error.Status, ["message"] = error.Message, ["errors"] = new JArray(new JObject { ["reason"] = error.Reason, ["message"] = error.Message }) } };
                response.Content = new StringContent(json.ToString(), Encoding.UTF8, "application/json");
                return response;
            }
        }

        // A batch is a multipart/mixed body of HTTP requests; its answer holds one HTTP response for each, in order.
        private static HttpResponseMessage Batch(HttpRequestMessage request, string body)
        {
            var boundary = request.Content.Headers.ContentType.Parameters.First(p => p.Name == "boundary").Value.Trim('"');
            var answer = new StringBuilder();
            var index = 0;
            foreach (var part in body.Split("--" + boundary).Skip(1))
            {
                if (part.StartsWith("--"))
                {
                    break;
                }
                // Each part: its own headers, a blank line, then the inner request line, headers, blank line and body.
                var text = part.Replace("\r\n", "\n");
                var inner = text.Substring(text.IndexOf("\n\n", StringComparison.Ordinal) + 2);
                var requestLine = inner.Split('\n')[0].Split(' ');
                var innerBodyStart = inner.IndexOf("\n\n", StringComparison.Ordinal);
                var innerBody = innerBodyStart < 0 ? null : inner.Substring(innerBodyStart + 2).Trim();
                var response = Answer(requestLine[0], new Uri(request.RequestUri, requestLine[1]), innerBody);
                answer.Append("--batch_store\r\nContent-Type: application/http\r\nContent-ID: response-").Append(++index).Append("\r\n\r\n");
                answer.Append("HTTP/1.1 ").Append((int)response.StatusCode).Append(' ').Append(response.ReasonPhrase).Append("\r\n");
                answer.Append("Content-Type: application/json; charset=UTF-8\r\n\r\n");
                answer.Append(response.Content.ReadAsStringAsync().Result).Append("\r\n");
            }
            answer.Append("--batch_store--\r\n");
            var batchResponse = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer.ToString(), Encoding.UTF8) };
            batchResponse.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/mixed; boundary=batch_store");
            return batchResponse;
        }

        private static Dictionary<string, List<string>> ParseQuery(string query)
        {
            var result = new Dictionary<string, List<string>>();
            foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Split('=', 2);
                var key = Uri.UnescapeDataString(parts[0]);
                if (!result.TryGetValue(key, out var values))
                {
                    result[key] = values = new List<string>();
                }
                values.Add(parts.Length > 1 ? Uri.UnescapeDataString(parts[1].Replace('+', ' ')) : string.Empty);
            }
            return result;
        }
    }

    internal class StoreError : Exception
    {
        public StoreError(HttpStatusCode status, string reason, string message) : base(message)
        {
            Status = status;
            Reason = reason;
        }

        public HttpStatusCode Status { get; }
        public string Reason { get; }
    }
}
