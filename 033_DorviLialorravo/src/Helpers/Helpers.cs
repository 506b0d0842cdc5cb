/*
 * Shared plumbing for HTTP calls and endpoint data. Proxies are built only when their per-category
 * config switches allow it, and they feed a GET helper that picks an authentication scheme from
 * the user name. A parser classifies endpoint status and event XML, such as the GET helper
 * returns, into feedback data. Two standalone readers turn unbooking policy JSON into config
 * thresholds and read the appliance version file.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using HttpRequestHandler = DorviLia.Core.Library.LoggingHttpRequestHandler;
using EnvVars = DorviLia.Core.Library.EnvironmentVariable;
using DorviLia.Core.Library.Log.ModernLog;
using IO = System.IO;


namespace DorviLia.lorravo.Helpers;
using Config = DorviLia.lorravo.ConfigManagement.Config;

using ConfigManagement;
using Models;

public static class Helpers
{
    /// <summary>
    /// Request timeout of 30 seconds, used when callers of the GET helper pass none.
    /// </summary>
    private const int defaultTimeoutMs = 30_000;

    private static WebProxy? CreateWebProxy(Config config)
    {
        WebProxy? proxy = null;
        if (!String.IsNullOrEmpty(config.ProxyConfig.ServerAddress) && !String.IsNullOrEmpty(config.ProxyConfig.ServerPort))
        {
            proxy = new WebProxy(new Uri(config.ProxyConfig.ServerAddress + ":" + config.ProxyConfig.ServerPort));
            if (!String.IsNullOrEmpty(config.ProxyConfig.Username))
            {
                proxy.Credentials = new NetworkCredential(config.ProxyConfig.Username, config.ProxyConfig.Password);
            }
        }

        return proxy;
    }

    /// <summary>
    /// Each of these three wrappers returns null unless its own config switch is on, so each
    /// traffic category can use the proxy independently.
    /// </summary>
    public static WebProxy? CreateWebProxyForWebex(Config config)
    {
        return config.ProxyServerConnectWebex ? CreateWebProxy(config) : null;
    }

    public static WebProxy? CreateWebProxyForVideoSystems(Config config)
    {
        return config.ProxyServerConnectVideoSystems ? CreateWebProxy(config) : null;
    }

    public static WebProxy? CreateWebProxyForCalendarAPIs(Config config)
    {
        return config.UseProxyServerCalendars ? CreateWebProxy(config) : null;
    }

    /// <summary>
    /// Builds a new handler and client on every call. A null timeoutMs leaves HttpClient's own
    /// default timeout in place. A 404 is logged at debug level and its body is still returned,
    /// while any other non-success status throws with the reason phrase. Every exception, timeouts
    /// included, is logged with the URL and rethrown.
    /// </summary>
    public static async Task<string> ExecuteGETwithNoCertValidation(string url, string userName, string password, ILogger logger, WebProxy? proxy, int? timeoutMs = defaultTimeoutMs)
    {
        try
        {
            var handler = new HttpClientHandler
            {
                CheckCertificateRevocationList = EnvVars.GetBool("CERTIFICATE_REVOCATION_CHECK", false)
            };
            if (!handler.CheckCertificateRevocationList)
            {
                // SONAR: Some self hossted MS Teams Deployments use self signed certificates, so we are ignoring the Cert.
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }

            // The proxy is applied only when it has an address, so a null from the proxy factories
            // leaves the handler's default proxy behaviour unchanged.
            if (proxy != null && proxy.Address != null)
            {
                handler.Proxy = proxy;
            }

            var httpRequestHandler = new HttpRequestHandler(handler);
            var client = new HttpClient(httpRequestHandler);
            if (timeoutMs != null)
            {
                client.Timeout = TimeSpan.FromMilliseconds(timeoutMs.Value);
            }

            // With no user name no Authorization header is sent, only browser-like headers.
            if (string.IsNullOrWhiteSpace(userName))
            {
                client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; Trident/5.0)");
                client.DefaultRequestHeaders.Add("Accept", "text/html, application/xhtml+xml, */*");
                client.DefaultRequestHeaders.Add("Accept-Language", "en-US");
            }
            else if (userName.ToUpper().Contains("AUTH-TOKEN"))
            {
                // A user name containing AUTH-TOKEN in any letter case becomes the header scheme
                // itself, with the password as its parameter, so the header reads "<userName>
                // <password>".
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(userName, password);
            }
            else
            {
                // Otherwise standard Basic auth is used: the UTF-8 bytes of "user:password" are
                // Base64-encoded, so admin and pw become "Basic YWRtaW46cHc=".
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(userName + ":" + password)));
            }

            var response = await client.GetAsync(url);
            HttpResponseMessage? result = response;
            if (result == null)
            {
                throw new Exception("Response is null");
            }

            if (!result.IsSuccessStatusCode)
            {
                if (result.StatusCode == HttpStatusCode.NotFound)
                {
                    logger.JalviviaDebug($"ExecuteGETwithNoCertValidation ({url})\r\n{result.ReasonPhrase}");
                }
                else
                {
                    throw new Exception(result.ReasonPhrase);
                }
            }

            string results = await result.Content.ReadAsStringAsync();
            return results;
        }
        catch (Exception ex)
        {
            logger.JalviviaError(ex, $"ExecuteGETwithNoCertValidation ({url})");
            throw;
        }
    }

    //JavaScript: https://github.com/cisco/RoomOS-Macro-Help/blob/master/local/roomos-macro-help/app.js
    public static EndpointsFeedbackData ParseEndpointFeedbackData(string xml)
    {
        // Starts as a Sensor event carrying the raw XML. Each later matching check overwrites
        // EventType, so the last match wins, in the order CallDisconnect, MicrophoneMuteChanged,
        // CallUnanswered, CallConnected, then DiagnosticsMessage for unnamespaced documents.
        EndpointsFeedbackData results = new EndpointsFeedbackData { EventType = EndpointsFeedbackData.FeedbackDataEventType.Sensor, RawEventData = xml };
        // XDocument.Parse throws on malformed XML, and that exception is not caught here but goes
        // to the caller.
        var xmlDoc = XDocument.Parse(xml);
        var ns = xmlDoc.Root!.GetDefaultNamespace();
        string? peopleCount;

        // Documents whose root declares this default namespace need a prefixed namespace manager,
        // because unprefixed XPath names match only elements with no namespace. The two branches
        // otherwise probe the same paths.
        if (ns.NamespaceName == "http://www.tandberg.com/XML/CUIL/2.0")
        {
            var ns2 = new XmlNamespaceManager(new NameTable());
            ns2.AddNamespace("tandberg", ns.NamespaceName);
            // SerialNumber is found with a descendant search, so it is read from any document
            // shape, while the other paths are anchored at an Event or Status root.
            results.SerialNumber = xmlDoc.XPathSelectElement("//tandberg:Identification/tandberg:SerialNumber", ns2)?.Value;
            var callDestination = xmlDoc.XPathSelectElement("/tandberg:Event/tandberg:CallDisconnect/tandberg:RemoteURI", ns2)?.Value;
            if (!string.IsNullOrEmpty(callDestination))
            {
                results.CallId = xmlDoc.XPathSelectElement("/tandberg:Event/tandberg:CallDisconnect/tandberg:CallId", ns2)?.Value;
                results.EventType = EndpointsFeedbackData.FeedbackDataEventType.CallDisconnect;
            }

            var microphoneMute = xmlDoc.XPathSelectElement("/tandberg:Status/tandberg:Audio/tandberg:Microphones/tandberg:Mute", ns2)?.Value;
            if (!string.IsNullOrEmpty(microphoneMute))
            {
                results.EventType = EndpointsFeedbackData.FeedbackDataEventType.MicrophoneMuteChanged;
            }

            var callUnanswered = xmlDoc.XPathSelectElement("/tandberg:Status/tandberg:Call/tandberg:AnswerState", ns2)?.Value == "Unanswered";
            if (callUnanswered)
            {
                // The call id comes from the item attribute of the Call element, not from a child
                // element.
                results.CallId = xmlDoc.XPathSelectElement("/tandberg:Status/tandberg:Call", ns2)?.Attribute("item")?.Value;
                results.EventType = EndpointsFeedbackData.FeedbackDataEventType.CallUnanswered;
            }

            var callConnected = xmlDoc.XPathSelectElement("/tandberg:Status/tandberg:Call/tandberg:Status", ns2)?.Value == "Connected";
            if (callConnected)
            {
                results.CallId = xmlDoc.XPathSelectElement("/tandberg:Status/tandberg:Call", ns2)?.Attribute("item")?.Value;
                results.EventType = EndpointsFeedbackData.FeedbackDataEventType.CallConnected;
            }

            peopleCount = xmlDoc.XPathSelectElement("/tandberg:Status/tandberg:RoomAnalytics/tandberg:PeopleCount/tandberg:Current", ns2)?.Value;
            results.PeoplePresence = xmlDoc.XPathSelectElement("/tandberg:Status/tandberg:RoomAnalytics/tandberg:PeoplePresence", ns2)?.Value;
            // V2 XPath expressions
            results.IPv4Address = xmlDoc.XPathSelectElement("//tandberg:Identification/tandberg:IPAddress", ns2)?.Value;
            results.IPv6Address = xmlDoc.XPathSelectElement("//tandberg:Identification/tandberg:IPAddressV6", ns2)?.Value;
        }
        else
        {
            results.SerialNumber = xmlDoc.XPathSelectElement("//Identification/SerialNumber")?.Value;
            var callDestination = xmlDoc.XPathSelectElement("/Event/CallDisconnect/RemoteURI")?.Value;
            if (!string.IsNullOrEmpty(callDestination))
            {
                results.CallId = xmlDoc.XPathSelectElement("/Event/CallDisconnect/CallId")?.Value;
                results.EventType = EndpointsFeedbackData.FeedbackDataEventType.CallDisconnect;
            }

            var microphoneMute = xmlDoc.XPathSelectElement("/Status/Audio/Microphones/Mute")?.Value;
            if (!string.IsNullOrEmpty(microphoneMute))
            {
                results.EventType = EndpointsFeedbackData.FeedbackDataEventType.MicrophoneMuteChanged;
            }

            var callUnanswered = xmlDoc.XPathSelectElement("/Status/Call/AnswerState")?.Value == "Unanswered";
            if (callUnanswered)
            {
                results.CallId = xmlDoc.XPathSelectElement("/Status/Call")?.Attribute("item")?.Value;
                results.EventType = EndpointsFeedbackData.FeedbackDataEventType.CallUnanswered;
            }

            var callConnected = xmlDoc.XPathSelectElement("/Status/Call/Status")?.Value == "Connected";
            if (callConnected)
            {
                results.CallId = xmlDoc.XPathSelectElement("/Status/Call")?.Attribute("item")?.Value;
                results.EventType = EndpointsFeedbackData.FeedbackDataEventType.CallConnected;
            }

            peopleCount = xmlDoc.XPathSelectElement("/Status/RoomAnalytics/PeopleCount/Current")?.Value;
            results.PeoplePresence = xmlDoc.XPathSelectElement("/Status/RoomAnalytics/PeoplePresence")?.Value;

            // A non-empty Diagnostics element makes this a DiagnosticsMessage and skips the IP
            // address lookups, so both address fields stay null.
            var diagnostics = xmlDoc.XPathSelectElement("/Status/Diagnostics")?.Value;
            if (!string.IsNullOrEmpty(diagnostics))
            {
                results.EventType = EndpointsFeedbackData.FeedbackDataEventType.DiagnosticsMessage;
                // When diagnostics are included in the status, the ip lan address will also be included in the status update
                // Fetching the endpoint attributes also fetches the ip address from the diagnostics in the same manner
                // To prevent any potential conflict with diagnostics messages and status network IP address update request.
                // The endpoints ip address will be fetched from the diagnostics and placed where the nic doesn't
            }
            else
            {
                // The Network status value is preferred, and Identification is used only when it
                // is missing or empty, separately for IPv4 and IPv6.
                results.IPv4Address = xmlDoc.XPathSelectElement("/Status/Network/IPv4/Address")?.Value;
                if (string.IsNullOrEmpty(results.IPv4Address))
                {
                    results.IPv4Address = xmlDoc.XPathSelectElement("//Identification/IPAddress")?.Value;
                }

                results.IPv6Address = xmlDoc.XPathSelectElement("/Status/Network/IPv6/Address")?.Value;
                if (string.IsNullOrEmpty(results.IPv6Address))
                {
                    results.IPv6Address = xmlDoc.XPathSelectElement("//Identification/IPAddressV6")?.Value;
                }
            }
        }

        // A missing or non-integer count leaves PeopleCount at its default instead of failing.
        if (Int32.TryParse(peopleCount, out int x))
        {
            results.PeopleCount = x;
        }

        return results;
    }

    /// <summary>
    /// Applies the first policy in the JSON array that is both default and enabled and has all
    /// three timing keys. A qualifying policy missing a key is logged and skipped, so a later
    /// qualifying one can still apply. Null or empty input, or no qualifying policy, leaves config
    /// unchanged. Every array element is cast to JObject, so a non-object element throws.
    /// </summary>
    public static void PopulateUnbookingSettings(Config config, string value, ILogger logger)
    {
        if (string.IsNullOrEmpty(value))
            return;
        var items = JArray.Parse(value);
        foreach (JObject item in items)
        {
            if (item.Value<bool>("isDefault") && item.Value<bool>("enabled"))
            {
                if (!item.ContainsKey("debookUnusedRooms") || !item.ContainsKey("waitForWarningMinutes") || !item.ContainsKey("waitForDebookMinutes"))
                {
                    logger.JalviviaInformation("Ignoring invalid policy");
                    continue;
                }
                config.UnbookInactiveRooms = item.Value<bool>("debookUnusedRooms");
                int warningMinutes = item.Value<int>("waitForWarningMinutes");
                int deBookingMinutes = item.Value<int>("waitForDebookMinutes");
                // For warning 5 and debook 15 minutes, this gives a reject wait of 10, a window of
                // min(5, 10) = 5, a minimum meeting duration of 5 and a threshold of 30 / (5 × 60)
                // = 0.1.
                config.UnbookConditionWaitForRejectMinutes = deBookingMinutes - warningMinutes;
                // The window is capped at 10 minutes, so a 20-minute warning still uses a
                // 10-minute window and a threshold of 30 / 600 = 0.05.
                config.UnbookConditionPeopleCountWindowMinutes = Math.Min(warningMinutes, 10);
                config.UnbookConditionMinimumMeetingDurationMinutes = warningMinutes;
                // Set the people count threshold to the 50% of the window (conservatively assume at most one event per second)
                config.UnbookConditionPeopleCountThreshold = (double)30 / (config.UnbookConditionPeopleCountWindowMinutes * 60);
                return;
            }
        }
    }

    /// <summary>
    /// Reads the version file at the filesystem root and keeps only the text before the first
    /// newline, so "4.2\nbuild" becomes "4.2". Returns null on any read failure and logs a separate
    /// message when the file does not exist.
    /// </summary>
    public static string? GetApplianceVersion(ILogger logger)
    {
        string? applianceVersion = null;
        try
        {
            applianceVersion = IO.File.ReadAllText("/skypatchversion");

            //Checks to see if the version string contains '\n' or any characters starting at '\n' and removes everything after
            if (applianceVersion.Contains('\n'))
                applianceVersion = applianceVersion.Remove(applianceVersion.IndexOf('\n'));

            return applianceVersion;
        }
        catch (Exception ex)
        {
            if (ex is IO.FileNotFoundException)
            {
                logger.JalviviaError($"Could not find the appliance version file. The application most likely is not running on the appliance {ex}");
                return applianceVersion;
            }
            logger.JalviviaError($"Could not read the appliance version file, {ex}");
            return applianceVersion;
        }

    }
}
