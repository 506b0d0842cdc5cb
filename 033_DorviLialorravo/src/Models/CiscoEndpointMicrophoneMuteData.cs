/*
 * Parses a JSON-wrapped microphone status XML message from a video endpoint into the reported mute
 * state and device identity, and links it to a configured endpoint by serial number. The
 * constructor takes the event time from the wrapper, parses the embedded XML, chooses prefixed or
 * plain XPath queries from the root's default namespace and reads every value as a string through
 * GetStringValue. All exceptions are logged and swallowed, so a caller may receive an object with
 * null members.
 */
using Newtonsoft.Json;
using DorviLia.Core.Library.Log.ModernLog;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml;
using Microsoft.Extensions;
using Microsoft.Extensions.Logging;

namespace DorviLia.lorravo.Models
{
    public class CiscoEndpointMicrophoneMuteData
    {
        public class ProvidedData
        {
            /// <summary>
            /// Raw text of the Microphones Mute element with no conversion to bool; null when the
            /// element is absent.
            /// </summary>
            public string MicrophonesMuted { get; set; }
        }

        public class Identification
        {
            public string SystemName { get; set; }
            public string MACAddress { get; set; }
            public string IPAddress { get; set; }
            public string IPAddressV6 { get; set; }
            public string ProductType { get; set; }
            public string ProductID { get; set; }
            public string SWVersion { get; set; }
            public string SerialNumber { get; set; }
        }

        public ProvidedData Data { get; set; }
        public Identification Id { get; set; }
        /// <summary>
        /// UniqueId of the first configured endpoint whose serial matches Id.SerialNumber ignoring
        /// case; null otherwise.
        /// </summary>
        public string VideoSystemId { get; set; }
        /// <summary>
        /// Taken from the wrapper's EventDate before the XML is parsed, so it is set even if the
        /// XML fails.
        /// </summary>
        public DateTime EventDate { get; set; }

        public CiscoEndpointMicrophoneMuteData(string rawData, List<CoreEndpointResponse> endpoints, Microsoft.Extensions.Logging.ILogger logger)
        {
            try
            {
                // A wrapper that deserializes to null makes the next line throw, which the catch
                // handles.
                EndpointUniqueRawData eurd = JsonConvert.DeserializeObject<EndpointUniqueRawData>(rawData);

                EventDate = eurd.EventDate;

                XDocument xDoc = XDocument.Parse(eurd.RawEventData);
                XNamespace ns = xDoc.Root.GetDefaultNamespace();
                XmlNamespaceManager oManager = null;

                // Unprefixed XPath names match only elements in no namespace, so this namespace
                // needs a prefix bound through a manager on every path step.
                if (ns.NamespaceName == "http://www.tandberg.com/XML/CUIL/2.0")
                {
                    NameTable oTable = new NameTable();
                    oManager = new XmlNamespaceManager(oTable);
                    oManager.AddNamespace("tandberg", ns.NamespaceName);

                    Data = new ProvidedData
                    {
                        MicrophonesMuted = GetStringValue(xDoc, "/tandberg:Status/tandberg:Audio/tandberg:Microphones/tandberg:Mute", oManager)
                    };
                    Id = new Identification
                    {
                        SystemName = GetStringValue(xDoc, "/tandberg:Status/tandberg:Identification/tandberg:SystemName", oManager),
                        MACAddress = GetStringValue(xDoc, "/tandberg:Status/tandberg:Identification/tandberg:MACAddress", oManager),
                        IPAddress = GetStringValue(xDoc, "/tandberg:Status/tandberg:Identification/tandberg:IPAddress", oManager),
                        IPAddressV6 = GetStringValue(xDoc, "/tandberg:Status/tandberg:Identification/tandberg:IPAddressV6", oManager),
                        ProductType = GetStringValue(xDoc, "/tandberg:Status/tandberg:Identification/tandberg:ProductType", oManager),
                        ProductID = GetStringValue(xDoc, "/tandberg:Status/tandberg:Identification/tandberg:ProductID", oManager),
                        SWVersion = GetStringValue(xDoc, "/tandberg:Status/tandberg:Identification/tandberg:SWVersion", oManager),
                        SerialNumber = GetStringValue(xDoc, "/tandberg:Status/tandberg:Identification/tandberg:SerialNumber", oManager)
                    };
                }
                else
                {
                    // Plain paths; a root in a different namespace matches nothing, leaving every
                    // value null.
                    Data = new ProvidedData
                    {
                        MicrophonesMuted = GetStringValue(xDoc, "/Status/Audio/Microphones/Mute")
                    };
                    Id = new Identification
                    {
                        SystemName = GetStringValue(xDoc, "/Status/Identification/SystemName"),
                        MACAddress = GetStringValue(xDoc, "/Status/Identification/MACAddress"),
                        IPAddress = GetStringValue(xDoc, "/Status/Identification/IPAddress"),
                        IPAddressV6 = GetStringValue(xDoc, "/Status/Identification/IPAddressV6"),
                        ProductType = GetStringValue(xDoc, "/Status/Identification/ProductType"),
                        ProductID = GetStringValue(xDoc, "/Status/Identification/ProductID"),
                        SWVersion = GetStringValue(xDoc, "/Status/Identification/SWVersion"),
                        SerialNumber = GetStringValue(xDoc, "/Status/Identification/SerialNumber")
                    };
                }

                // Case-insensitive match by lowercasing; a null serial anywhere throws into the
                // catch rather than reaching the warning, and the earliest matching entry wins.
                if(endpoints.Any(x => string.Equals(x.SerialNumber.ToLower(), Id.SerialNumber.ToLower())))
                {
                    CoreEndpointResponse cer = endpoints.First(x => string.Equals(x.SerialNumber.ToLower(), Id.SerialNumber.ToLower()));
                    this.VideoSystemId = cer.UniqueId;
                }
                else
                {
                    // No match leaves Data and Id filled and only VideoSystemId null.
                    logger.JalviviaWarning("Failed to find an endpoint in the config with serial number " + Id.SerialNumber);
                }
            }
            catch
            {
                // Swallows every exception and logs the raw JSON input, so the constructor never
                // throws.
                logger.JalviviaError("Error parsing Cisco endpoint microphone event raw data, Data: " + rawData);
            }
        }

        private string GetStringValue(XDocument doc, string xpath)
        {
            return GetStringValue(doc, xpath, null);
        }

        /// <summary>
        /// Returns the first matching element's text, including nested text, or null when the path
        /// matches nothing.
        /// </summary>
        private string GetStringValue(XDocument doc, string xpath, XmlNamespaceManager oManager)
        {
            if (oManager == null)
            {
                return doc.XPathSelectElement(xpath)?.Value;
            }
            else
            {
                return doc.XPathSelectElement(xpath, oManager)?.Value;
            }
        }
    }
}
