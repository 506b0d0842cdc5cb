/*
 * Provides shared HTTP plumbing for bridges. It stores the base address and a Basic authentication
 * header that is built once from the credentials. Each request helper takes a new client from the
 * injected factory, attaches that header and sends the request, and on any non-success reply it
 * throws NonSuccessStatusCodeException with the status code and reason phrase. GET returns the
 * body text, POST returns the whole response so callers can read its headers, and PUT and DELETE
 * return nothing.
 */
using System.Net.Http.Headers;
using System.Text;

namespace DorviLia.ConferenceControl.Models.Bridge
{
    public class BridgeBase
    {
        public Microsoft.Extensions.Logging.ILogger Logger { get; }
        public IHttpClientFactory HttpClientFactory { get; }
        /// <summary>
        /// Protected so a derived constructor can normalize the address after this constructor has
        /// stored the raw value.
        /// </summary>
        protected string apiBase;
        private readonly AuthenticationHeaderValue authenticationHeader;


        public BridgeBase(
            string apiBase,
            string username,
            string password,
            Microsoft.Extensions.Logging.ILogger logger,
            IHttpClientFactory httpClientFactory)
        {
            Logger = logger;
            HttpClientFactory = httpClientFactory;
            this.apiBase = apiBase;
            // Encodes "username:password" as UTF-8 and then Base64, the credential format of the
            // Basic scheme.
            authenticationHeader = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));
        }

        private HttpClient GetNewClient()
        {
            // The client comes from the factory's "default" registration, and the shared header is
            // set on each new client.
            var httpClient = HttpClientFactory.CreateClient("default");
            httpClient.DefaultRequestHeaders.Authorization = authenticationHeader;
            return httpClient;
        }

        protected async Task<string> ExecuteGETAsync(string url)
        {
            using HttpClient client = GetNewClient();
            var result = await client.GetAsync(url);
            if (!result.IsSuccessStatusCode)
            {
                throw new NonSuccessStatusCodeException(result.StatusCode, result.ReasonPhrase);
            }
            return await result.Content.ReadAsStringAsync();
        }

        protected async Task ExecutePUTAsync(string url, string data)
        {
            using HttpClient client = GetNewClient();
            // The caller's string is sent unchanged as the request body.
            var result = await client.PutAsync(url, new StringContent(data, Encoding.UTF8, "application/json"));
            if (!result.IsSuccessStatusCode)
            {
                throw new NonSuccessStatusCodeException(result.StatusCode, result.ReasonPhrase);
            }
        }

        protected async Task<HttpResponseMessage> ExecutePOSTAsync(string url, string data)
        {
            using HttpClient client = GetNewClient();
            var result = await client.PostAsync(url, new StringContent(data, Encoding.UTF8, "application/json"));
            if (!result.IsSuccessStatusCode)
            {
                throw new NonSuccessStatusCodeException(result.StatusCode, result.ReasonPhrase);
            }
            // Returns the response so callers can read headers such as Location.
            return result;
        }

        protected async Task ExecuteDELETEAsync(string url)
        {
            using HttpClient client = GetNewClient();
            var result = await client.DeleteAsync(url);
            if (!result.IsSuccessStatusCode)
            {
                throw new NonSuccessStatusCodeException(result.StatusCode, result.ReasonPhrase);
            }
        }

    }
}
