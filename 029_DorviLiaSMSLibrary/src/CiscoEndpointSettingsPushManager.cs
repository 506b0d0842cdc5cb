/*
 * Pushes macros, phonebook settings and TLS verification settings to C-series video endpoints by
 * posting XML to each endpoint's /putxml address with the endpoint's system username and password.
 * Every public push method resolves the endpoint address through the repository, builds an XML
 * body, posts it through the HTTP helper, and turns the status code and, for most calls, the
 * parsed response body into a boolean. Macro pushes run in a fixed order: enable macro mode,
 * upload the macro, then restart the macro runtime. The result is true only if all three steps
 * succeed. The class keeps no mutable state of its own, only the injected helpers.
 */
using Microsoft.Extensions.Logging;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.EndpointMacros;
using DorviLia.SMS.Library.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Every outgoing request goes through EndpointHttpClientHelper.ExecutePost with content type
    /// text/xml and the same trailing arguments. Every failure, whether an exception, a non-success
    /// status or an unexpected body, is reported as false rather than thrown.
    /// </summary>
    public class CiscoEndpointSettingsPushManager : IEndpointSettingsPushManager
    {
        private readonly ILogger<CiscoEndpointSettingsPushManager> logger;
        /// <summary>
        /// Used only to resolve the IP address that each request URL is built from.
        /// </summary>
        private readonly EndpointRepository endpointRepository;
        private readonly ApplicationSettings appSettings;
        private readonly EndpointMacroHelper endpointMacroHelper;
        private readonly EndpointHttpClientHelper endpointHttpClientHelper;

        public CiscoEndpointSettingsPushManager(
            ILogger<CiscoEndpointSettingsPushManager> logger,
            EndpointRepository endpointRepository,
            ApplicationSettings appSettings,
            EndpointMacroHelper endpointMacroHelper,
            EndpointHttpClientHelper endpointHttpClientHelper)
        {
            this.logger = logger;
            this.endpointRepository = endpointRepository;
            this.appSettings = appSettings;
            this.endpointMacroHelper = endpointMacroHelper;
            this.endpointHttpClientHelper = endpointHttpClientHelper;
        }

        /// <summary>
        /// Builds a new list on each call, so callers may change it without affecting later calls;
        /// it holds exactly one entry.
        /// </summary>
        public List<EndpointType> GetSupportedEndpointTypes()
        {
            List<EndpointType> list = new List<EndpointType>();
            list.Add(EndpointType.C_series);
            return list;
        }

        bool PostRemoveXCommand(EndpointHardware endpoint, string removalXml, string successXpath)
        {
            string videosystemIpAddress = this.endpointRepository.GetVideoSystemIpAddress(endpoint);
            // The scheme follows the endpoint's https flag, so the same endpoint can be reached
            // over either protocol; every request method in this class repeats this pattern.
            string url = (endpoint.https ? "https://" : "http://") + videosystemIpAddress + "/putxml";

            try
            {
                System.Net.Http.HttpResponseMessage response = endpointHttpClientHelper.ExecutePost(url, endpoint.SystemUsername, endpoint.GetSystemPasswordCleartext(), removalXml, "text/xml", null, 10000);

                if (response.IsSuccessStatusCode)
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    // The whole body is read into a string first; LoadXml throws on malformed or
                    // empty XML, and the catch below turns that into false.
                    using (StreamReader streamReader = new StreamReader(response.Content.ReadAsStream()))
                    {
                        xmlDocument.LoadXml(streamReader.ReadToEnd());
                        return xmlDocument.SelectSingleNode(successXpath) != null;
                    }
                }
            }
            catch
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// The macro is removed first, then each of its UI extensions in turn. The returned value
        /// reflects only the macro removal: extension failures are just logged. When UiExtensions
        /// is empty, only one request is sent. A "TC" endpoint gets no request and returns false.
        /// </summary>
        public bool RemoveMacro(IEndpointMacro endpointMacro, EndpointHardware endpoint, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (endpoint.SoftwareType == "TC") {
                return false;
            }
            bool push_result = PostRemoveXCommand(endpoint, endpointMacro.GetRemovalXML, "//MacroRemoveResult[@status='OK']");

            foreach (string ui_extension in endpointMacro.UiExtensions)
            {
                bool removed_ui_result = PostRemoveXCommand(endpoint, endpointMacro.GetUiExtensionRemovalXML(ui_extension), "//PanelRemoveResult[@status='OK']");
              
                if (!removed_ui_result)
                {
                    // Logged at debug level only, and the loop continues with the next extension.
                    this.logger.JalviviaDebug("Could not remove UI Extension " + ui_extension + " from device id " + endpoint.WebexDeviceId);
                }
                
            }
            return push_result;
        }

        /// <summary>
        /// Order matters: macro mode is enabled before the upload, and the runtime is restarted
        /// after it. A "TC" endpoint returns false before any request is made. The SIP B2B flag and
        /// the appliance IP feed the generated macro XML, the same inputs MacroChanged uses to
        /// build the text it compares.
        /// </summary>
        public bool PushMacro(IEndpointMacro endpointMacro, EndpointHardware endpoint, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (endpoint.SoftwareType == "TC")
            {
                return false;
            }
            bool hasSipB2BUserAgent = this.appSettings.AdvancedSettings.IsSipB2BUserAgentEnabled(endpoint.RoomAddress, endpoint.VideosystemMacros.SipB2BUserAgent);
            string macroXml = endpointMacro.GetMacroXML(this.appSettings.ApplianceIpAddress, endpoint.VideosystemMacros, hasSipB2BUserAgent);
            string videosystemIpAddress = this.endpointRepository.GetVideoSystemIpAddress(endpoint);
            string url = (endpoint.https ? "https://" : "http://") + videosystemIpAddress + "/putxml";

            bool uploadedMacroResult = false;
            bool restartedRuntimeResult;
            // Enabling runs outside the try and its failure does not stop the upload; it only
            // forces the final result to false.
            bool enabledMacrosResult = this.EnableMacrosOnEndpoint(endpoint);

            try
            {
                System.Net.Http.HttpResponseMessage response = endpointHttpClientHelper.ExecutePost(url, endpoint.SystemUsername, endpoint.GetSystemPasswordCleartext(), macroXml, "text/xml", null, 10000);
                

                if (response.IsSuccessStatusCode)
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    using (StreamReader streamReader = new StreamReader(response.Content.ReadAsStream()))
                    {
                        xmlDocument.LoadXml(streamReader.ReadToEnd());
                        // Three response shapes count as an uploaded macro: a Success element
                        // directly under a Configuration root, a MacroSaveResult with status OK
                        // anywhere, or a Reason element whose text is exactly 'No response from
                        // Macro Runtime'. In the last case the upload is taken as done, and the
                        // runtime restart still follows.
                        XmlNode successNode = xmlDocument.SelectSingleNode("/Configuration/Success");
                        if (successNode == null)
                        {
                            successNode = xmlDocument.SelectSingleNode("//MacroSaveResult[@status='OK']");
                        }
                        // The text() comparison is exact, so added whitespace or different wording
                        // inside Reason does not match.
                        XmlNode reasonNode = xmlDocument.SelectSingleNode("//Reason[text() = 'No response from Macro Runtime']");
                        uploadedMacroResult = successNode != null || reasonNode != null;
                    }
                                
                }
                else
                {
                    // A non-success status returns here, so no runtime restart is sent.
                    return false;
                }
            }
            catch (Exception)
            {
                
                // Any exception, including an XML parse failure, also skips the runtime restart.
                return false;
            }

            // The restart is sent even when the body had no success marker. For example, a 200
            // response with MacroSaveResult status="Error" leaves uploadedMacroResult false, still
            // restarts the runtime, and returns false.
            restartedRuntimeResult = this.RestartMacroRuntime(endpoint);
            return uploadedMacroResult && restartedRuntimeResult && enabledMacrosResult;
        }

        /// <summary>
        /// Null or empty current macro text counts as changed, so a push happens. Otherwise the new
        /// macro text is generated from the same settings as PushMacro and compared by the helper.
        /// NeedsIpAddressVariable is passed through so the helper can account for the appliance IP
        /// in the text.
        /// </summary>
        public bool MacroChanged(IEndpointMacro endpointMacro, string currentMacro, EndpointHardware endpoint)
        {
            if (string.IsNullOrEmpty(currentMacro))
            {
                return true;
            }
            string newMacro = endpointMacro.GetMacro(this.appSettings.ApplianceIpAddress, endpoint.VideosystemMacros, this.appSettings.AdvancedSettings.IsSipB2BUserAgentEnabled(endpoint.RoomAddress, endpoint.VideosystemMacros.SipB2BUserAgent));

            return !endpointMacroHelper.EndpointHasLastestMacro(newMacro, currentMacro, endpointMacro.NeedsIpAddressVariable);
        }

        /// <summary>
        /// Sends a Configuration/Macros/Mode element set to On. Success is judged by the status
        /// code alone and the body is not parsed. A non-success status is logged with its reason
        /// phrase; an exception returns false without logging.
        /// </summary>
        bool EnableMacrosOnEndpoint(EndpointHardware endpoint)
        {
            string videosystemIpAddress = this.endpointRepository.GetVideoSystemIpAddress(endpoint);
            string url = (endpoint.https ? "https://" : "http://") + videosystemIpAddress + "/putxml";
            XElement xElement = new XElement("Configuration", new XElement("Macros", new XElement("Mode", "On")));
            try
            {
                System.Net.Http.HttpResponseMessage response = endpointHttpClientHelper.ExecutePost(url, endpoint.SystemUsername, endpoint.GetSystemPasswordCleartext(), xElement.ToString(), "text/xml", null, 10000);

                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                this.logger.JalviviaError("Failed to enable macros on the endpoint with ip " + videosystemIpAddress + ". Response: " + response.ReasonPhrase);
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sends Command/Macros/Runtime/Restart, where the empty Restart element serializes as a
        /// self-closing tag. As with enabling, only the status code decides the result.
        /// </summary>
        bool RestartMacroRuntime(EndpointHardware endpoint)
        {
            string videosystemIpAddress = this.endpointRepository.GetVideoSystemIpAddress(endpoint);
            string url = (endpoint.https ? "https://" : "http://") + videosystemIpAddress + "/putxml";
            XElement xElement = new XElement("Command", new XElement("Macros", new XElement("Runtime", new XElement("Restart"))));
            try
            {
                System.Net.Http.HttpResponseMessage response = endpointHttpClientHelper.ExecutePost(url, endpoint.SystemUsername, endpoint.GetSystemPasswordCleartext(), xElement.ToString(), "text/xml", null, 10000);

                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                this.logger.JalviviaError("Failed to restart macro runtime on endpoint with ip " + videosystemIpAddress + ". Response: " + response.ReasonPhrase);
                return false;
            }
            catch
            {
                return false;
            }

        }


        /// <summary>
        /// Unlike the macro methods, this has no software-type check; the "TC" difference is
        /// handled inside CreatePhonebookXml. Success needs a Success element directly under a
        /// Configuration root, because the absolute path does not match a Success element placed
        /// elsewhere.
        /// </summary>
        public bool PushPhonebook(EndpointHardware endpoint, string phonebookUrl, CancellationToken cancellationToken = default(CancellationToken))
        {
            string url = (endpoint.https ? "https://" : "http://") + endpointRepository.GetVideoSystemIpAddress(endpoint) + "/putxml";
            string phonebookXML = this.CreatePhonebookXml(endpoint, phonebookUrl);

            try
            {
                System.Net.Http.HttpResponseMessage response = endpointHttpClientHelper.ExecutePost(url, endpoint.SystemUsername, endpoint.GetSystemPasswordCleartext(), phonebookXML, "text/xml", null, 10000);
                
                if (response.IsSuccessStatusCode)
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    using (StreamReader streamReader = new StreamReader(response.Content.ReadAsStream()))
                    {
                        xmlDocument.LoadXml(streamReader.ReadToEnd());
                        return xmlDocument.SelectSingleNode("/Configuration/Success") != null;
                    }
                }
                else
                {
                    return false;
                }
            } catch
            {
                return false;
            }
        }
        
        /// <summary>
        /// Follows the same request and success rules as PushPhonebook, with the body from
        /// CreateTlsVerifyXml, where on chooses On or Off.
        /// </summary>
        public bool PushTlsVerify(EndpointHardware endpoint, bool on, CancellationToken cancellationToken = default(CancellationToken))
        {
            string url = (endpoint.https ? "https://" : "http://") + endpointRepository.GetVideoSystemIpAddress(endpoint) + "/putxml";
            string tlsVerifyXml = this.CreateTlsVerifyXml(endpoint, on);

            try
            {
                var response = endpointHttpClientHelper.ExecutePost(url, endpoint.SystemUsername, endpoint.GetSystemPasswordCleartext(), tlsVerifyXml, "text/xml", null, 10000);

                if (response.IsSuccessStatusCode)
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    using (StreamReader streamReader = new StreamReader(response.Content.ReadAsStream()))
                    {
                        xmlDocument.LoadXml(streamReader.ReadToEnd());
                        return xmlDocument.SelectSingleNode("/Configuration/Success") != null;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns xml that enables or disables the TLSVerify setting
        /// </summary>
        /// <param name="endpoint">Target endpoint</param>
        /// <param name="tlsOn">true to enable TLSVerify. false to disable TLSVerify.</param>
        private string CreateTlsVerifyXml(EndpointHardware endpoint, bool tlsOn)
        {
            XmlDocument xmlDocument = new XmlDocument();

            // Only the exact string "TC" takes the first branch. "CE", any other value and null
            // all build the HttpFeedback form.
            switch (endpoint.SoftwareType)
            {
                case "TC":
                    /* <Configuration xmlns = "http://www.tandberg.com/XML/CUIL/2.0" >
                        <Network>
                            <IEEE8021X>
                                <TlsVerify>{0}</TlsVerify>
                            </IEEE8021X>
                        </Network>
                    */
                    {
                        XmlElement configurationElement = xmlDocument.CreateElement(string.Empty, "Configuration", string.Empty);
                        xmlDocument.AppendChild(configurationElement);
                        // The namespace is added as a literal xmlns attribute on the root only,
                        // while every element, including the children, is created with an empty
                        // namespace URI.
                        XmlAttribute xmlns = xmlDocument.CreateAttribute("xmlns");
                        xmlns.Value = "http://www.tandberg.com/XML/CUIL/2.0";
                        configurationElement.Attributes.Append(xmlns);
                        XmlElement networkElement = xmlDocument.CreateElement(string.Empty, "Network", string.Empty);
                        configurationElement.AppendChild(networkElement);
                        XmlElement ieee8021xElement = xmlDocument.CreateElement(string.Empty, "IEEE8021X", string.Empty);
                        networkElement.AppendChild(ieee8021xElement);
                        XmlElement tlsVerifyElement = xmlDocument.CreateElement(string.Empty, "TlsVerify", string.Empty);
                        // The endpoint expects the words On and Off here, not true and false.
                        tlsVerifyElement.InnerText = tlsOn ? "On" : "Off";
                        ieee8021xElement.AppendChild(tlsVerifyElement);
                    }
                    break;
                case "CE":
                default:
                    /* <Configuration>
                        <HttpFeedback>
                            <TlsVerify>{0}</TlsVerify>
                        </HttpFeedback>
                    */
                    {
                        XmlElement configurationElement = xmlDocument.CreateElement(string.Empty, "Configuration", string.Empty);
                        xmlDocument.AppendChild(configurationElement);
                        XmlElement httpFeedbackElement = xmlDocument.CreateElement(string.Empty, "HttpFeedback", string.Empty);
                        configurationElement.AppendChild(httpFeedbackElement);
                        XmlElement tlsVerifyElement = xmlDocument.CreateElement(string.Empty, "TlsVerify", string.Empty);
                        tlsVerifyElement.InnerText = tlsOn ? "On" : "Off";
                        httpFeedbackElement.AppendChild(tlsVerifyElement);
                    }
                    break;
            }

            // No declaration node is created, so the returned markup starts directly at the
            // Configuration element.
            return xmlDocument.InnerXml;
        }

        private string CreatePhonebookXml(EndpointHardware endpoint, string phonebookUrl)
        {
            XmlDocument xmlDocument = new XmlDocument();

            // <Configuration xmlns="http://www.tandberg.com/XML/CUIL/2.0">
            //   <Phonebook>
            //      <Server>
            //          <ID>Phonebook</ID>
            //          <Type>TMS</Type>
            //          <URL>{0}</URL>
            //      </Server>
            //   </Phonebook>
            // </Configuration>

            XmlElement configurationElement = xmlDocument.CreateElement(string.Empty, "Configuration", string.Empty);
            xmlDocument.AppendChild(configurationElement);

            // Only "TC" endpoints get the namespace attribute; every other software type receives
            // the same structure without it.
            if (endpoint.SoftwareType == "TC")
            {
                XmlAttribute xmlns = xmlDocument.CreateAttribute("xmlns");
                xmlns.Value = "http://www.tandberg.com/XML/CUIL/2.0";
                configurationElement.Attributes.Append(xmlns);
            }

            XmlElement phonebookElement = xmlDocument.CreateElement(string.Empty, "Phonebook", string.Empty);
            configurationElement.AppendChild(phonebookElement);
            XmlElement serverElement = xmlDocument.CreateElement(string.Empty, "Server", string.Empty);
            phonebookElement.AppendChild(serverElement);
            XmlElement idElement = xmlDocument.CreateElement(string.Empty, "ID", string.Empty);
            idElement.InnerText = "Phonebook";
            serverElement.AppendChild(idElement);
            XmlElement typeElement = xmlDocument.CreateElement(string.Empty, "Type", string.Empty);
            typeElement.InnerText = "TMS";
            serverElement.AppendChild(typeElement);
            XmlElement urlElement = xmlDocument.CreateElement(string.Empty, "URL", string.Empty);
            urlElement.InnerText = phonebookUrl;
            serverElement.AppendChild(urlElement);

            return xmlDocument.InnerXml;
        }
    }
}
