/*
 * Holds the connection settings shared by the bridge classes and builds a fresh HttpClient for
 * each request, so only these fields carry over between calls. Subclasses use ExecuteGET, which
 * builds the client and fetches the body as a string. It turns any exception into a logged error
 * and an empty string, which callers treat as failure. GetHttpStatusCode uses the same client
 * setup but lets exceptions propagate.
 */
using DorviLia.Appliance.Core.Library.Helpers;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;

namespace DorviLia.Config.Library.Bridges
{
    public class BridgeBase
    {        
        protected string apiBase;
        protected string username;
        protected string password;
        protected WebProxy proxy;

        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        public BridgeBase(string ApiBase, string Username, string Password, WebProxy Proxy, Microsoft.Extensions.Logging.ILogger logger)
        {
            apiBase = ApiBase;
            username = Username;
            password = Password;
            proxy = Proxy;
            _logger = logger;

            if (apiBase.EndsWith("/"))
            {
                apiBase = apiBase.Substring(0, apiBase.Length - 1);
            }
        }

        private HttpClient CreateHttpClient()
        {
            var clientHandler = new HttpClientHandler();
            // Revocation checking stays off unless the CERTIFICATE_REVOCATION_CHECK environment
            // setting is true.
            clientHandler.CheckCertificateRevocationList = Core.Library.EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false);

            if (proxy != null)
            {
                clientHandler.Proxy = proxy;
            }

            HttpClient client = new HttpClient(new LoggingHttpRequestHandler(clientHandler)) { 
                BaseAddress = new Uri(apiBase), 
                Timeout = TimeSpan.FromSeconds(7) 
            };

            if (!string.IsNullOrEmpty(username))
            {
                // A username containing AUTH-TOKEN, in any case, is sent as a raw header name with
                // the password as its value. Otherwise Basic auth sends "user:pass" encoded as
                // ASCII, then Base64. An empty username sends no credentials.
                if (username.ToUpper().Contains("AUTH-TOKEN"))
                {
                    client.DefaultRequestHeaders.Add(username, password);
                }
                else
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                        "Basic", Convert.ToBase64String(
                            System.Text.Encoding.ASCII.GetBytes(
                                username + ":" + password)));
                }
            }

            return client;
        }

        public async Task<HttpStatusCode> GetHttpStatusCode(string url)
        {
            using (HttpClient client = CreateHttpClient())
            {
                HttpResponseMessage result = await client.GetAsync(url);
                return result.StatusCode;
            }

        }

        protected async Task<string> ExecuteGET(string Url)
        {
            using (HttpClient client = CreateHttpClient())
            {
                try
                {
                    // GetStringAsync throws on a non-success status code and on the seven-second
                    // timeout, so both cases end in the catch block.
                    string response = await client.GetStringAsync(Url);
                    return response;
                }
                catch(Exception ex)
                {
                    _logger.JalviviaError(ex, "Unable to get response from url: " + Url + ". Error: " + ex.Message);
                    return "";
                }
            }



        }
    }
}
