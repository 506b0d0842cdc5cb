/*
 * Newtonsoft.Json fills these classes from Webex device replies: WebexStatusModel holds one
 * device's status tree (web engine features, software, calls, WebRTC providers, diagnostic
 * messages), and HttpFeedbackTlsVerifyDTO holds one configuration value. The nested classes follow
 * the nesting of the JSON. A branch that is absent from a reply stays a null property rather than
 * an empty object, so readers must check each level for null before going deeper.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

// Replies of the Webex xAPI (xapi/status, deviceConfigurations) that WebexEndpointStatusManager
// reads. Property names follow the JSON of those replies.
namespace DorviLia.SMS.Library.Models
{
    /// <summary>
    /// Reply of xapi/status?name=*: the device id and its status tree.
    /// </summary>
    public class WebexStatusModel
    {
        /// <summary>
        /// Newtonsoft.Json matches JSON keys to property names without regard to case by default,
        /// so the lowercase and PascalCase names here both bind.
        /// </summary>
        public string deviceId { get; set; }
        public StatusResult result { get; set; }

        public class StatusResult
        {
            public WebEngineInformation WebEngine { get; set; }
            public SystemUnitInformation SystemUnit { get; set; }
            /// <summary>
            /// The entries are typed as object, so Newtonsoft.Json leaves each call as a raw JToken
            /// rather than a typed class.
            /// </summary>
            public List<object> Call { get; set; }
            public WebRTCInformation WebRTC { get; set; }
            public DiagnosticsInformation Diagnostics { get; set; }
        }

        public class WebEngineInformation
        {
            public WebEngineFeatures Features { get; set; }
        }

        public class WebEngineFeatures
        {
            /// <summary>
            /// Both feature values are kept as the device's text, not as booleans, so comparisons
            /// must use the exact strings the device sends.
            /// </summary>
            public string WebEngine { get; set; }
            public string WebRTC { get; set; }
        }

        public class SystemUnitInformation
        {
            public SoftwareInformation Software { get; set; }
        }

        public class SoftwareInformation
        {
            public string DisplayName { get; set; }
            public string Version { get; set; }
        }

        public class WebRTCInformation
        {
            public ProviderInformation Provider { get; set; }
        }

        public class ProviderInformation
        {
            public ProviderAvailability MicrosoftTeams { get; set; }
            public ProviderAvailability GoogleMeet { get; set; }
        }

        public class ProviderAvailability
        {
            /// <summary>
            /// The availability is kept as text for each provider. When the provider's key is
            /// missing, its ProviderAvailability is null.
            /// </summary>
            public string Availability { get; set; }
        }

        public class DiagnosticsInformation
        {
            public List<MessageInformation> Message { get; set; }

            public class MessageInformation
            {
                public string Description { get; set; }
                public string Level { get; set; }
                /// <summary>
                /// References is kept as one string, not split into a list.
                /// </summary>
                public string References { get; set; }
                public string Type { get; set; }
            }
        }
    }

    /// <summary>
    /// Reply of deviceConfigurations?key=HttpFeedback.TlsVerify.
    /// </summary>
    public class HttpFeedbackTlsVerifyDTO
    {
        public HttpFeedbackTlsVerifyItems items { get; set; }

        public class HttpFeedbackTlsVerifyItems
        {
            /// <summary>
            /// The JSON key contains a dot and cannot be a C# identifier, so this attribute maps it
            /// onto the property.
            /// </summary>
            [JsonProperty("HttpFeedback.TlsVerify")]
            public ConfigurationValue HttpFeedbackTlsVerify { get; set; }
        }

        public class ConfigurationValue
        {
            /// <summary>
            /// Newtonsoft.Json reads a JSON string or other primitive into this string.
            /// </summary>
            public string value { get; set; }
        }
    }
}
