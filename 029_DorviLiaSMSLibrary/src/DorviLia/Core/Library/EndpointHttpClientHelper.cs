/*
 * Sends synchronous HTTP requests with Basic authentication, using a named client taken from an
 * injected IHttpClientFactory. The public Post, Put, Get and Delete methods build their body
 * content, if any, and pass everything to one private Execute, which assembles the request. Errors
 * from building or sending the request are logged with the method and URL, then thrown again to
 * the caller.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using System.Net.Http.Headers;


namespace DorviLia.Core.Library
{
    public class EndpointHttpClientHelper
    {
        readonly ILogger<EndpointHttpClientHelper> _logger;
        readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// Default value for the timeoutMs argument of every public method.
        /// </summary>
        private const int DefaultTimeoutMs = 30000;

        public EndpointHttpClientHelper(
            ILogger<EndpointHttpClientHelper> logger,
            IHttpClientFactory httpClientFactory)
        {
            _logger = logger;
            _httpClientFactory = httpClientFactory;
        }

        private HttpResponseMessage Execute(
            HttpMethod httpMethod,
            string url, string userName, string password,
            Dictionary<string, string>? headerKeyValues = null,
            int? timeoutMs = DefaultTimeoutMs,
            StringContent? content = null)
        {
            try
            {
                // Named client; its handler and settings come from whatever the factory has
                // registered under this name.
                var httpClient = _httpClientFactory.CreateClient("EndpointHelperClient");

                HttpRequestMessage request = new HttpRequestMessage();

                request.RequestUri = new Uri(url);
                // Credentials are joined as "user:password", ASCII-encoded and Base64-encoded, so
                // user "a" with password "b" gives "Basic YTpi"; Encoding.ASCII turns non-ASCII
                // characters into '?'.
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(userName + ":" + password)));
                request.Method = httpMethod;

                if (headerKeyValues != null)
                {
                    foreach (KeyValuePair<string, string> kvp in headerKeyValues)
                    {
                        // Goes into request headers, so a content header such as Content-Type must
                        // be set through the contentType argument instead.
                        request.Headers.Add(kvp.Key, kvp.Value);
                    }
                }

                if (content != null)
                    request.Content = content;

                // Send blocks the calling thread until the response arrives.
                return httpClient.Send(request);
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, $"Failed on {httpMethod} towards '{url}'");
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }

        /// <summary>
        /// The body is wrapped as UTF-8 text with the given media type, which defaults to form
        /// URL-encoded.
        /// </summary>
        public HttpResponseMessage ExecutePost(string url, string userName, string password, string data, string contentType = "application/x-www-form-urlencoded", Dictionary<string, string>? headerKeyValues = null, int? timeoutMs = DefaultTimeoutMs)
        {
            var content = new StringContent(data, System.Text.Encoding.UTF8, contentType);
            return Execute(HttpMethod.Post, url, userName, password, headerKeyValues, timeoutMs, content);
        }

        public HttpResponseMessage ExecutePut(string url, string userName, string password, string data, string contentType = "application/x-www-form-urlencoded", int? timeoutMs = DefaultTimeoutMs)
        {
            var content = new StringContent(data, System.Text.Encoding.UTF8, contentType);
            // Put passes no extra headers.
            return Execute(HttpMethod.Put, url, userName, password, null, timeoutMs, content);
        }

        public string ExecuteGet(string url, string userName, string password, bool logErrors = false, int? timeoutMs = DefaultTimeoutMs)
        {
            var httpResponse = Execute(HttpMethod.Get, url, userName, password, timeoutMs: timeoutMs);
            using StreamReader reader = new StreamReader(httpResponse.Content.ReadAsStream());
            // Reads the whole body into a string whatever the status code, so the caller gets an
            // error page's text the same way as a success body.
            return reader.ReadToEnd();
        }

        public HttpResponseMessage ExecuteDelete(string url, string userName, string password, int? timeoutMs = DefaultTimeoutMs)
        {
            // Delete sends no body.
            return Execute(HttpMethod.Delete, url, userName, password, timeoutMs: timeoutMs);
        }
    }
}
