/*
 * Sends commands to a video endpoint and reads status back over its XML HTTP interface, using one
 * HttpClient built in the constructor. Every call takes the endpoint address and Basic credentials
 * as arguments, so the instance keeps no per-endpoint state and can serve many endpoints. Write
 * commands (dial, disconnect, mute, unmute) build an XML Command tree and send it through
 * PostEndpointCommand to /putxml, reporting failure as false plus an error log. Status reads GET
 * /getxml with a location query and pick values out of the returned XML by XPath, handling
 * documents with and without the tandberg default namespace.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace DorviLia.Core.Integrations
{
    public class CiscoEndpointApiCommands
    {
        /// <summary>
        /// Built once in the constructor and used by every request; it owns the handler chain and
        /// disposes it with itself.
        /// </summary>
        HttpClient _client { get; }

        readonly ILogger<CiscoEndpointApiCommands> _logger;
        /// <param name="proxy">Proxy</param>
        /// <param name="httpTimeout">Http timeout, default 100</param>
        public CiscoEndpointApiCommands(ILogger<CiscoEndpointApiCommands> logger, WebProxy? proxy = null, double httpTimeout = 100)
        {
            _logger = logger;
            // Certificate revocation checking is off unless the CERTIFICATE_REVOCATION_CHECK
            // environment variable turns it on.
            var handler = new HttpClientHandler
            {
                CheckCertificateRevocationList = Library.EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false)
            };
            // A proxy is applied only when it has an Address; a WebProxy without one leaves the
            // handler's default proxy settings in place.
            if (proxy?.Address != null)
            {
                handler.UseProxy = true;
                handler.Proxy = proxy;
            }
            // Requests pass through the logging handler before they reach the HttpClientHandler.
            var loggingHandler = new Library.LoggingHttpRequestHandler(handler);

            // Passing true makes the client dispose the handler chain along with itself;
            // httpTimeout is in seconds, so the default 100 allows 100 s per request.
            _client = new HttpClient(loggingHandler, true)
            {
                Timeout = TimeSpan.FromSeconds(httpTimeout)
            };
        }

        async Task<HttpResponseMessage> PostEndpointCommand(string endpointAddress, string usr, string pwd, string requestBody)
        {
            string requestUrl = endpointAddress + "/putxml";
            var request = new HttpRequestMessage(HttpMethod.Post, requestUrl);
            // The Basic credential is usr and pwd joined by a colon, ASCII-encoded and then
            // Base64-encoded; for example a:b becomes YTpi. ASCII encoding turns characters
            // outside its range into '?'.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("basic", Convert.ToBase64String(System.Text.ASCIIEncoding.ASCII.GetBytes(usr + ":" + pwd)));
            request.Content = new StringContent(requestBody, System.Text.Encoding.UTF8, "text/xml");
            HttpResponseMessage response = await this._client.SendAsync(request);
            return response;
        }

        /// <summary>
        /// Dials dialInURI from the endpoint with
        /// &lt;Command&gt;&lt;Dial&gt;&lt;Number&gt;uri&lt;/Number&gt;&lt;/Dial&gt;&lt;/Command&gt;.
        /// It returns true for any 2xx response and never reads the body.
        /// </summary>
        public async Task<bool> ConnectToMeeting(string dialInURI, string endpointAddress, string usr, string pwd)
        {
            XElement xmlData = new XElement("Command",
               new XElement("Dial",
                 new XElement("Number", dialInURI)));

            HttpResponseMessage response = await PostEndpointCommand(endpointAddress, usr, pwd, xmlData.ToString());
            // Any status outside 2xx, 400 included, counts as failure.
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest || !response.IsSuccessStatusCode)
            {
                _logger.JalviviaError("Failed on dial-in to " + dialInURI + " from endpoint with address: " + endpointAddress);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Hangs up the call named by callId, which GetEndpointCallStatus reads from the item
        /// attribute of the Call element.
        /// </summary>
        public async Task<bool> DisconnectFromMeeting(string callId, string endpointAddress, string usr, string pwd)
        {
            XElement xmlData = new XElement("Command",
               new XElement("Call",
                 new XElement("Disconnect",
                   new XElement("CallId", callId))));

            HttpResponseMessage response = await PostEndpointCommand(endpointAddress, usr, pwd, xmlData.ToString());
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest || !response.IsSuccessStatusCode)
            {
                _logger.JalviviaError("Failed to disconnect endpoint with address: " + endpointAddress + " from call with callId: " + callId);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Sends an empty Mute element under Audio/Microphones; IsEndpointMuted reads the resulting
        /// state back.
        /// </summary>
        public async Task<bool> MuteEndpointMicrophones(string endpointAddress, string usr, string pwd)
        {
            XElement xmlData = new XElement("Command",
              new XElement("Audio",
                new XElement("Microphones",
                  new XElement("Mute"))));
            HttpResponseMessage response = await PostEndpointCommand(endpointAddress, usr, pwd, xmlData.ToString());
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest || !response.IsSuccessStatusCode)
            {
                _logger.JalviviaError("Failed to mute microphones on endpoint with address: " + endpointAddress);
                return false;
            }
            return true;
        }
        public async Task<bool> UnmuteEndpointMicrophones(string endpointAddress, string usr, string pwd)
        {
            XElement xmlData = new XElement("Command",
              new XElement("Audio",
                new XElement("Microphones",
                  new XElement("Unmute"))));
            HttpResponseMessage response = await PostEndpointCommand(endpointAddress, usr, pwd, xmlData.ToString());
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest || !response.IsSuccessStatusCode)
            {
                _logger.JalviviaError("Failed to unmute microphones on endpoint with address: " + endpointAddress);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Fills a CallStatus from the first Call element in the response. A failed status is only
        /// logged and the body is still parsed: a body that is not XML makes XDocument.Parse throw,
        /// and XML without a Call element gives a CallStatus whose fields are all null.
        /// </summary>
        public async Task<CallStatus> GetEndpointCallStatus(string endpointAddress, string usr, string pwd)
        {
            string requestUrl = endpointAddress + "/getxml?location=/status/call";
            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("basic", Convert.ToBase64String(System.Text.ASCIIEncoding.ASCII.GetBytes(usr + ":" + pwd)));
            HttpResponseMessage response = await _client.SendAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest || !response.IsSuccessStatusCode)
            {
                _logger.JalviviaError("Failed to get call status for endpoint with address: " + endpointAddress);
            }
            var xmlResponse = XDocument.Parse(await response.Content.ReadAsStringAsync());
            XNamespace nameSpace = xmlResponse.Root.GetDefaultNamespace();
            CallStatus callStatus = new CallStatus();
            // When the root declares this default namespace, a prefix must be bound to it, because
            // unprefixed XPath names match only elements that have no namespace.
            if (nameSpace.NamespaceName == "http://www.tandberg.com/XML/CUIL/2.0")
            {
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
                nsmgr.AddNamespace("tandberg", nameSpace.NamespaceName);
                callStatus.Status = xmlResponse.XPathSelectElement("/tandberg:Status/tandberg:Call/tandberg:Status", nsmgr)?.Value;
                // The call id is the item attribute of Call; for example, <Call item="3"> gives
                // "3".
                callStatus.CallId = xmlResponse.XPathSelectElement("/tandberg:Status/tandberg:Call", nsmgr)?.Attribute("item")?.Value;
                callStatus.URI = xmlResponse.XPathSelectElement("/tandberg:Status/tandberg:Call/tandberg:CallbackNumber", nsmgr)?.Value;
            }
            else
            {
                // The same three lookups, for responses that have no default namespace.
                callStatus.Status = xmlResponse.XPathSelectElement("/Status/Call/Status")?.Value;
                callStatus.CallId = xmlResponse.XPathSelectElement("/Status/Call")?.Attribute("item")?.Value;
                callStatus.URI = xmlResponse.XPathSelectElement("/Status/Call/CallbackNumber")?.Value;
            }

            return callStatus;
        }
        /// <summary>
        /// Returns true only when the mute element's text is exactly On; a missing element or any
        /// other text gives false. As in GetEndpointCallStatus, a failed request is logged and its
        /// body is still parsed.
        /// </summary>
        public async Task<bool> IsEndpointMuted(string endpointAddress, string usr, string pwd)
        {
            string requestUrl = endpointAddress + "/getxml?location=/status/audio/microphones/mute";
            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("basic", Convert.ToBase64String(System.Text.ASCIIEncoding.ASCII.GetBytes(usr + ":" + pwd)));
            HttpResponseMessage response = await _client.SendAsync(request);
            if (response.StatusCode == System.Net.HttpStatusCode.BadRequest || !response.IsSuccessStatusCode)
            {
                _logger.JalviviaError("Failed to get microphones mute status for endpoint with address: " + endpointAddress);
            }
            var xmlResponse = XDocument.Parse(await response.Content.ReadAsStringAsync());
            XNamespace nameSpace = xmlResponse.Root.GetDefaultNamespace();
            if (nameSpace.NamespaceName == "http://www.tandberg.com/XML/CUIL/2.0")
            {
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
                nsmgr.AddNamespace("tandberg", nameSpace.NamespaceName);
                return xmlResponse.XPathSelectElement("/tandberg:Status/tandberg:audio/tandberg:microphones/tandberg:mute", nsmgr)?.Value == "On";
            }
            return xmlResponse.XPathSelectElement("/Status/audio/microphones/mute")?.Value == "On";
        }

    }

    /// <summary>
    /// Values read from a call status response; each stays null when its element or attribute is
    /// missing.
    /// </summary>
    public class CallStatus
    {
        public string CallId { get; set; }
        public string URI { get; set; }
        public string Status { get; set; }

    }
}
