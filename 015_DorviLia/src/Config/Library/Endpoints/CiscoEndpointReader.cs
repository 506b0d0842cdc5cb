/*
 * Fetches XML documents from a Cisco video endpoint over HTTP with basic authentication and reads
 * facts out of them. GetConfiguration and GetSystemInformation each build a URL from the endpoint
 * address and call GetContent, which performs one GET and returns the body text. The first returns
 * the parsed configuration.xml, and the second pulls identity and capability fields out of
 * status.xml. CheckHttpFeedbackSlotsAvailable and CheckCriticalValues work only on a configuration
 * document already fetched, so a caller first calls GetConfiguration and passes its result in.
 * CiscoCriticalValues describes one rule that CheckCriticalValues checks.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Config.Library.Models;
using DorviLia.Core.Library;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace DorviLia.Config.Library.Endpoints
{
    /// <summary>
    /// One rule for CheckCriticalValues: the element found at XPath in the configuration should
    /// hold RequiredValue, and Message is reported when it holds something else.
    /// </summary>
    public class CiscoCriticalValues
    {
        /// <summary>
        /// Evaluated against the whole configuration document without a namespace manager, so the
        /// expression can only use unprefixed names.
        /// </summary>
        public string XPath { get; set; }

        /// <summary>
        /// Compared with ordinal, case-sensitive string inequality, so "on" and "On" count as
        /// different values.
        /// </summary>
        public string RequiredValue { get; set; }

        public string Message { get; set; }

    }

    /// <summary>
    /// Reads the status of a Cisco endpoint using http
    /// </summary>
    public class CiscoEndpointReader : ICiscoEndpointReader
    {
        private readonly ILogger<CiscoEndpointReader> _logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger"></param>
        public CiscoEndpointReader(ILogger<CiscoEndpointReader> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Sends one GET to url through a new HttpClient with a 7-second timeout.
        /// EnsureSuccessStatusCode throws on any non-2xx status, and a timeout or connection error
        /// also surfaces as an exception, so callers only ever receive a body string, which may be
        /// empty.
        /// </summary>
        private async Task<string> GetContent(string url, string endpointUsername, string endpointPassword, WebProxy proxy)
        {
            var httpRequest = new HttpRequestMessage(HttpMethod.Get, url);
            // Example: user "admin" and password "pw" give "admin:pw", sent as "basic
            // YWRtaW46cHc=". ASCII encoding turns any non-ASCII character in the credentials into
            // '?'.
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("basic", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(endpointUsername + ":" + endpointPassword)));
            var httpHandler = new HttpClientHandler();
            // Revocation checking comes from the CERTIFICATE_REVOCATION_CHECK environment variable
            // and is off when the variable is not set.
            httpHandler.CheckCertificateRevocationList = DorviLia.Core.Library.EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false);
#pragma warning disable S4830 // Server certificates should be verified during SSL/TLS connections
            if (!httpHandler.CheckCertificateRevocationList)
            {
                httpHandler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }
#pragma warning restore S4830 // Server certificates should be verified during SSL/TLS connections
            // Without a proxy, the handler keeps its default proxy settings.
            if (proxy != null)
            {
                httpHandler.UseProxy = true;
                httpHandler.Proxy = proxy;
            }
            // The logging handler wraps the configured handler, and passing true lets the client
            // dispose of that handler chain when the client itself is disposed.
            var _httpClient = new HttpClient(new LoggingHttpRequestHandler(httpHandler), true) { Timeout = TimeSpan.FromSeconds(7) };

            var httpResponse = await _httpClient.SendAsync(httpRequest);
            httpResponse.EnsureSuccessStatusCode();
            return await httpResponse.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Get Endpoints configuration
        /// </summary>
        /// <param name="endpointAddress"></param>
        /// <param name="endpointUsername"></param>
        /// <param name="endpointPassword"></param>
        /// <param name="proxy"></param>
        /// <returns></returns>
        public async Task<XDocument> GetConfiguration(string endpointAddress, string endpointUsername, string endpointPassword, WebProxy proxy)
        {

            string url = endpointAddress + "/configuration.xml";
            var content = await this.GetContent(url, endpointUsername, endpointPassword, proxy);
            // Null is returned only for an empty body, because HTTP failures have already thrown
            // inside GetContent.
            if (string.IsNullOrEmpty(content))
            {
                _logger.JalviviaInformation("CiscoEndpoint GetConfiguration - failed to get information from " + url);
                return null;
            }
            var doc = new XDocument();
            // A body that is not valid XML is logged as a warning, and an empty XDocument with no
            // root is returned instead of null. Callers therefore cannot rely on null alone to
            // detect an unusable configuration.
            try
            {
                doc = XDocument.Parse(content);
            }
            catch
            {
                _logger.JalviviaWarning("Cisco endpoint " + endpointAddress + " configuration was not valid xml.");
            }
            return doc;

        }


        /// <summary>
        /// Gets the software verion of the Cisco video endpoint and determine if supports ethernet API.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.Exception"></exception>
        public async Task<CiscoSystemInformation> GetSystemInformation(string endpointAddress, string endpointUsername, string endpointPassword, WebProxy proxy)
        {

            string url = endpointAddress + "/status.xml";
            var content = await this.GetContent(url, endpointUsername, endpointPassword, proxy);



            if (string.IsNullOrEmpty(content))
            {
                _logger.JalviviaInformation("CiscoEndpoint GetSystemInformation - failed to get information from " + url);
                // An empty body yields a CiscoSystemInformation with no properties set, rather
                // than null.
                return new CiscoSystemInformation();

            }
            // Unlike GetConfiguration, this parse is not guarded, so invalid XML makes the
            // exception propagate out of this method.
            XDocument doc = XDocument.Parse(content);
            XElement root = doc.Root;
            // The root's default namespace decides which of the two status formats below is read.
            XNamespace tandberg = root.GetDefaultNamespace();

            string displayName;
            string uri;
            string productId;
            string productType;
            string serialNumber;
            string softwareVersion;

            bool hasPeopleCountSensor = false;
            bool hasHttpFeedbackSlots = false;

            // Documents in the CUIL 2.0 namespace need prefixed XPath, so the namespace is bound
            // to the "tandberg" prefix. In this format, the display name and URI come from
            // SystemUnit's ContactName and ContactInfo.
            if (tandberg.NamespaceName == "http://www.tandberg.com/XML/CUIL/2.0")
            {

                var namespaceManager = new XmlNamespaceManager(new System.Xml.NameTable());
                namespaceManager.AddNamespace("tandberg", tandberg.NamespaceName);

                var contactInfo = root.XPathSelectElement("/tandberg:Status/tandberg:SystemUnit/tandberg:ContactName", namespaceManager);
                // A missing element turns into string.Empty, so every field set in either branch
                // is non-null.
                displayName = contactInfo?.Value ?? string.Empty;

                var productIdElement = root.XPathSelectElement("/tandberg:Status/tandberg:SystemUnit/tandberg:ContactInfo", namespaceManager);
                uri = productIdElement?.Value ?? string.Empty;

                productId = root.XPathSelectElement("/tandberg:Status/tandberg:SystemUnit/tandberg:ProductId", namespaceManager)?.Value ?? string.Empty;
                productType = root.XPathSelectElement("/tandberg:Status/tandberg:SystemUnit/tandberg:ProductType", namespaceManager)?.Value ?? string.Empty;
                serialNumber = root.XPathSelectElement("/tandberg:Status/tandberg:SystemUnit/tandberg:Hardware/tandberg:Module/tandberg:SerialNumber", namespaceManager)?.Value ?? string.Empty;
                softwareVersion = root.XPathSelectElement("/tandberg:Status/tandberg:SystemUnit/tandberg:Software/tandberg:Version", namespaceManager)?.Value ?? string.Empty;

                // Only the presence of the element is checked; its value is ignored.
                if (root.XPathSelectElement("/tandberg:Status/tandberg:RoomAnalytics/tandberg:PeopleCount", namespaceManager) != null)
                {
                    hasPeopleCountSensor = true;
                }
                // Note whether it has feedback slots to reduce impact of this feature being added later.
                if (root.XPathSelectElement("/tandberg:Status/tandberg:HttpFeedback", namespaceManager) != null)
                {
                    hasHttpFeedbackSlots = true;
                }
            }
            else
            {

                // Unprefixed paths match only elements with no namespace. In this format, the name
                // and URI come from UserInterface/ContactInfo rather than from SystemUnit.
                var nameElement = root.XPathSelectElement("/Status/UserInterface/ContactInfo/Name");
                displayName = nameElement?.Value ?? string.Empty;

                var uriElement = root.XPathSelectElement("/Status/UserInterface/ContactInfo/ContactMethod/Number");
                uri = uriElement?.Value ?? string.Empty;

                var productIdElement = root.XPathSelectElement("/Status/SystemUnit/ProductId");
                productId = productIdElement?.Value ?? string.Empty;

                var productTypeElement = root.XPathSelectElement("/Status/SystemUnit/ProductType");
                productType = productTypeElement?.Value ?? string.Empty;

                var serialNumberElement = root.XPathSelectElement("/Status/SystemUnit/Hardware/Module/SerialNumber");
                serialNumber = serialNumberElement?.Value ?? string.Empty;

                var softwareVersionElement = root.XPathSelectElement("/Status/SystemUnit/Software/Version");
                softwareVersion = softwareVersionElement?.Value ?? string.Empty;

                if (root.XPathSelectElement("/Status/RoomAnalytics/PeopleCount") != null)
                {
                    hasPeopleCountSensor = true;
                }
                // Note whether it has feedback slots to reduce impact of this feature being added later.
                if (root.XPathSelectElement("/Status/HttpFeedback") != null)
                {
                    hasHttpFeedbackSlots = true;
                }
            }

            // All six fields being empty means the chosen path set matched nothing. Example: a
            // root with a default namespace other than CUIL 2.0 falls into the unprefixed branch,
            // every lookup returns null, and the error log names that namespace. A root with no
            // namespace only logs at information level. Either way, the object is still returned,
            // holding empty strings.
            if (string.IsNullOrEmpty(displayName) &&
                string.IsNullOrEmpty(uri) &&
                string.IsNullOrEmpty(productId) &&
                string.IsNullOrEmpty(productType) &&
                string.IsNullOrEmpty(serialNumber) &&
                string.IsNullOrEmpty(softwareVersion))
            {
                if (string.IsNullOrEmpty(tandberg.NamespaceName))
                {
                    _logger.JalviviaInformation("CiscoEndpoint GetSoftwareVerion - failed to parse information from " + url);
                }
                else
                {
                    _logger.JalviviaError("CiscoEndpoint GetSoftwareVerion - failed to parse information from " + url + " namespace was " + tandberg.NamespaceName);
                }
            }

            return new CiscoSystemInformation
            {
                ProductId = productId,
                ProductType = productType,
                SerialNumber = serialNumber,
                SoftwareVersion = softwareVersion,
                DisplayName = displayName,
                URI = uri,
                HasPeopleCountSensor = hasPeopleCountSensor,
                HasHttpFeedbackSlots = hasHttpFeedbackSlots
            };
        }

        /// <summary>
        /// Check if HTTP feedback slots available
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        public bool CheckHttpFeedbackSlotsAvailable(XDocument configuration)
        {
            // True only when a HttpFeedback element sits directly under a root named
            // Configuration. A null document gives false, and because the path is unprefixed, a
            // namespaced document also gives false.
            return configuration?.XPathSelectElement("/Configuration/HttpFeedback") != null;
        }


        /// <summary>
        /// Check the critical values
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="criticalValues"></param>
        /// <returns></returns>
        public List<string> CheckCriticalValues(XDocument configuration, List<CiscoCriticalValues> criticalValues)
        {
            var models = new List<string>();
            if (configuration == null)
            {
                return models; // Empty list means ok. Bit of a special case as cisco endpoint changes it default handling of ssl to "Off". Can't do configuration. So through a soft error/model for it to show.
            }
            foreach (var criticalValue in criticalValues)
            {
                // A rule adds its message only when the element exists, has a non-empty value, and
                // that value differs from RequiredValue. Missing elements and empty values pass.
                // Example: value "Off" with RequiredValue "On" adds Message, while "On" or a
                // missing element adds nothing. Two identical rules that both mismatch add the
                // message twice.
                if (configuration.XPathSelectElement(criticalValue.XPath)?.Value is string value && !string.IsNullOrEmpty(value) && value != criticalValue.RequiredValue)
                {
                    models.Add(criticalValue.Message);
                }
            }
            // Messages come back in the same order as criticalValues.
            return models;
        }
    }
}
