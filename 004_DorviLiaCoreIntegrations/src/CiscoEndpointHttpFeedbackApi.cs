/*
 * Reads and registers HTTP feedback subscriptions on a video endpoint through its XML HTTP
 * interface. GetHttpFeedbackStatusAsync fetches the httpfeedback status and turns each complete
 * slot into an HttpFeedback. SetHttpFeedbackAsync writes one HttpFeedback to its slot with a
 * Register command and checks the endpoint's reply. Both take Basic credentials per call and throw
 * on responses outside 2xx, so errors surface as exceptions rather than false results.
 */
using DorviLia.Core.Library;
using System.Net;
using System.Xml.Linq;
using System.Xml.XPath;

namespace DorviLia.Core.Integrations
{
    public class CiscoEndpointHttpFeedbackApi
    {
        /// <summary>
        /// Uses the same handler chain as the command class: an optional proxy, a revocation check
        /// set from the environment, a logging handler and a timeout in seconds.
        /// </summary>
        HttpClient Client { get; }
        public CiscoEndpointHttpFeedbackApi(WebProxy? proxy = null, double httpTimeout = 100)
        {
            var handler = new HttpClientHandler
            {
                CheckCertificateRevocationList = Library.EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false)
            };
            if (proxy?.Address != null)
            {
                handler.UseProxy = true;
                handler.Proxy = proxy;
            }
            var loggingHandler = new LoggingHttpRequestHandler(handler);

            Client = new HttpClient(loggingHandler, true)
            {
                Timeout = TimeSpan.FromSeconds(httpTimeout)
            };
        }

        public async Task<List<HttpFeedback>> GetHttpFeedbackStatusAsync(string endpointAddress, string endpointUsername, string endpointPassword)
        {
            string requestUrl = endpointAddress + "/getxml?location=status/httpfeedback";
            var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("basic", Convert.ToBase64String(System.Text.ASCIIEncoding.ASCII.GetBytes(endpointUsername + ":" + endpointPassword)));
            var response = await this.Client.SendAsync(request);
            // EnsureSuccessStatusCode throws HttpRequestException for any status outside 2xx.
            response.EnsureSuccessStatusCode();
            var xmlResponse = await response.Content.ReadAsStringAsync();
            return ParseHttpFeedbackStatus(xmlResponse);
        }

        /// <summary>
        /// endpointType is compared with the int value of EndpointType.C_Series_TC. TC software
        /// omits the Format element and answers with a FeedbackRegisterResult element instead of
        /// HttpFeedbackRegisterResult.
        /// </summary>
        public async Task SetHttpFeedbackAsync(string endpointAddress, int endpointType, string endpointUsername, string endpointPassword, HttpFeedback httpFeedback)
        {
            string requestUrl = endpointAddress + "/putxml";
            // The int is compared with the numeric value of the enum member, so callers pass the
            // endpoint type as an int.
            bool isTCSoftware = endpointType == (int)DorviLia.Appliance.Core.Library.Config.EndpointType.C_Series_TC;
            string xmlData = CreateHttpFeedbackRegisterCommand(httpFeedback, isTCSoftware);
            var request = new HttpRequestMessage(HttpMethod.Post, requestUrl);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("basic", Convert.ToBase64String(System.Text.ASCIIEncoding.ASCII.GetBytes(endpointUsername + ":" + endpointPassword)));
            request.Content = new StringContent(xmlData, System.Text.Encoding.UTF8, "text/xml");
            var response = await this.Client.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var xmlResponse = XDocument.Parse(await response.Content.ReadAsStringAsync());
            string registerResult;
            if (isTCSoftware)
            {
                registerResult = xmlResponse.XPathSelectElement("Command/FeedbackRegisterResult")?.Attribute("status")?.Value;
            }
            else
            {
                registerResult = xmlResponse.XPathSelectElement("Command/HttpFeedbackRegisterResult")?.Attribute("status")?.Value;
            }
            // A missing result element or status attribute leaves registerResult null, which also
            // throws, with an empty status shown in the message.
            if (registerResult != "OK")
            {
                throw new Exception($"Failed to set httpfeedback, status: {registerResult}");
            }

        }

        /// <summary>
        /// Builds &lt;Command&gt;&lt;HttpFeedback&gt;&lt;Register command="True"&gt; holding the
        /// slot, the URL, an optional Format and numbered Expressions. LINQ to XML ignores null
        /// content, which is how Format is left out for TC software. Expressions are numbered from
        /// 1 in list order: ["/Status/Call", "/Event"] gives item="1" and item="2".
        /// </summary>
        string CreateHttpFeedbackRegisterCommand(HttpFeedback httpFeedback, bool isTCSoftware)
        {
            XElement xmlData = new XElement("Command",
                new XElement("HttpFeedback",
                    new XElement("Register", new XAttribute("command", "True"),
                        new XElement("FeedbackSlot", httpFeedback.FeedbackSlot),
                        new XElement("ServerUrl", httpFeedback.ServerUrl),
                        isTCSoftware ? null : new XElement("Format", "XML"),
                        httpFeedback.Expressions.Select((x, i) => new XElement("Expression", new XAttribute("item", i + 1), x))
                    )));

            return xmlData.ToString();
        }

        /// <summary>
        /// Keeps only HttpFeedback elements under the Status root whose item attribute is an
        /// integer and that carry a non-empty URL, a non-empty Status and at least one Expression.
        /// Any other element is dropped without notice, so a valid response can still yield an
        /// empty list.
        /// </summary>
        List<HttpFeedback> ParseHttpFeedbackStatus(string xml)
        {
            List<HttpFeedback> httpFeedbacks = new List<HttpFeedback>();

            var xDocument = XDocument.Parse(xml);
            var httpFeedbackElements = xDocument.XPathSelectElements("Status/HttpFeedback");

            foreach (var httpFeedbackElement in httpFeedbackElements)
            {
                HttpFeedback httpFeedback = new HttpFeedback();

                // TryParse writes the slot straight into the field; on failure the field is 0, but
                // the element is skipped anyway.
                if (int.TryParse(httpFeedbackElement.Attribute("item")?.Value, out httpFeedback.FeedbackSlot))
                {
                    foreach (var element in httpFeedbackElement.Elements())
                    {
                        // Child elements with other names are ignored, and each Expression is
                        // appended in document order.
                        switch (element.Name.LocalName)
                        {
                            case "URL":
                                httpFeedback.ServerUrl = element.Value;
                                break;
                            case "Status":
                                httpFeedback.Status = element.Value;
                                break;
                            case "Expression":
                                httpFeedback.Expressions.Add(element.Value);
                                break;
                        }
                    }

                    if (!string.IsNullOrEmpty(httpFeedback.ServerUrl) &&
                        !string.IsNullOrEmpty(httpFeedback.Status) &&
                        httpFeedback.Expressions.Any())
                    {
                        httpFeedbacks.Add(httpFeedback);
                    }
                }
            }

            return httpFeedbacks;
        }

    }
    /// <summary>
    /// Slot settings used for both reading and writing; ServerUrl comes from URL when parsing and
    /// is sent as ServerUrl when registering.
    /// </summary>
    public class HttpFeedback
    {
        public string ServerUrl;
        public string Status;
        public int FeedbackSlot;
        /// <summary>
        /// Starts empty so parsing can append to it without a null check.
        /// </summary>
        public List<string> Expressions = new List<string>();
    }
}
