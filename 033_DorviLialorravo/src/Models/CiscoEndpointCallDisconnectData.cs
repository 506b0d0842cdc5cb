/*
 * Builds a typed record of a finished call from a video endpoint's call-disconnect event XML:
 * cause details, call properties and device identity, plus a derived start time and the matching
 * configured endpoint. The constructor parses the XML, chooses prefixed or plain XPath queries
 * from the root's default namespace, fills Data and Id through GetStringValue and GetIntValue,
 * computes StartTime from Duration, then looks up the endpoint by serial number. Exceptions are
 * caught and logged, so members after the failing step stay null or default.
 */
using DorviLia.Core.Library.Log.ModernLog;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Http;

namespace DorviLia.lorravo.Models
{
    /// <summary>
    /// Every member is assigned only by the constructor; none is validated afterwards.
    /// </summary>
    public class CiscoEndpointCallDisconnectData
    {
        /// <summary>
        /// String members are null when their element is absent; int members are 0 when absent or
        /// not an integer.
        /// </summary>
        public class ProvidedData
        {
            public int CauseValue { get; set; }
            public string CauseType { get; set; }
            public string CauseString { get; set; }
            public string OrigCallDirection { get; set; }
            public string RemoteURI { get; set; }
            public string DisplayName { get; set; }
            /// <summary>
            /// Read from a CallId child element of CallDisconnect; 0 when missing or not numeric.
            /// </summary>
            public int CallId { get; set; }
            public string CauseCode { get; set; }
            public string CauseOrigin { get; set; }
            public string Protocol { get; set; }
            /// <summary>
            /// Call length in seconds; StartTime subtracts it from the event time.
            /// </summary>
            public int Duration { get; set; }
            public string CallType { get; set; }
            public int CallRate { get; set; }
            public string Encryption { get; set; }
            public string RequestedURI { get; set; }
            /// <summary>
            /// Only the plain-path branch reads this; in the namespaced branch it keeps its default
            /// of 0.
            /// </summary>
            public int PeopleCountAverage { get; set; }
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
        /// case; null when none matches.
        /// </summary>
        public string VideoSystemId { get; set; }
        /// <summary>
        /// Assigned from the same matched endpoint as VideoSystemId, in the same step.
        /// </summary>
        public string EndpointPrimaryUri { get; set; }
        /// <summary>
        /// Stays at DateTime.MinValue when parsing fails before it is computed.
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// xmlRaw is the XML itself, not a JSON wrapper, and the event time comes from
        /// eventDateTime. The endpoints list is only read.
        /// </summary>
        public CiscoEndpointCallDisconnectData(string xmlRaw, DateTime eventDateTime, List<CoreEndpointResponse> endpoints, ILogger logger)
        {
            try
            {
                // Malformed XML throws here straight into the catch, leaving every member unset.
                XDocument xDoc = XDocument.Parse(xmlRaw);
                XNamespace ns = xDoc.Root.GetDefaultNamespace();
                XmlNamespaceManager oManager = null;

                // XPath 1.0 does not apply a default namespace to unprefixed names, so a root in
                // this namespace needs every step prefixed through a namespace manager.
                if (ns.NamespaceName == "http://www.tandberg.com/XML/CUIL/2.0")
                {
                    NameTable oTable = new NameTable();
                    oManager = new XmlNamespaceManager(oTable);
                    oManager.AddNamespace("tandberg", ns.NamespaceName);

                    Data = new ProvidedData
                    {
                        CauseValue = GetIntValue(xDoc, "/tandberg:Event/tandberg:CallDisconnect/tandberg:CauseValue", oManager),
                        CauseType = GetStringValue(xDoc, "/tandberg:Event/tandberg:CallDisconnect/tandberg:CauseType", oManager),
                        CauseString = GetStringValue(xDoc, "/tandberg:Event/tandberg:CallDisconnect/tandberg:CauseString", oManager),
                        OrigCallDirection = GetStringValue(xDoc, "/tandberg:Event/tandberg:CallDisconnect/tandberg:OrigCallDirection", oManager),
                        RemoteURI = GetStringValue(xDoc, "/tandberg:Event/tandberg:CallDisconnect/tandberg:RemoteURI", oManager),
                        DisplayName = GetStringValue(xDoc, "/tandberg:Event/tandberg:CallDisconnect/tandberg:DisplayName", oManager),
                        CallId = GetIntValue(xDoc, "/tandberg:Event/tandberg:CallDisconnect/tandberg:CallId", oManager),
                        CauseCode = GetStringValue(xDoc, "/tandberg:Event/tandberg:CallDisconnect/tandberg:CauseCode", oManager),
                        CauseOrigin = GetStringValue(xDoc, "/tandberg:Event/tandberg:CallDisconnect/tandberg:CauseOrigin", oManager),
                        Protocol = GetStringValue(xDoc, "/tandberg:Event/tandberg:CallDisconnect/tandberg:Protocol", oManager),
                        Duration = GetIntValue(xDoc, "/tandberg:Event/tandberg:CallDisconnect/tandberg:Duration", oManager),
                        CallType = GetStringValue(xDoc, "/tandberg:Event/tandberg:CallDisconnect/tandberg:CallType", oManager),
                        CallRate = GetIntValue(xDoc, "/tandberg:Event/tandberg:CallDisconnect/tandberg:CallRate", oManager),
                        Encryption = GetStringValue(xDoc, "/tandberg:Event/tandberg:CallDisconnect/tandberg:Encryption", oManager),
                        RequestedURI = GetStringValue(xDoc, "/tandberg:Event/tandberg:CallDisconnect/tandberg:RequestedURI", oManager)
                    };
                    Id = new Identification
                    {
                        SystemName = GetStringValue(xDoc, "/tandberg:Event/tandberg:Identification/tandberg:SystemName", oManager),
                        MACAddress = GetStringValue(xDoc, "/tandberg:Event/tandberg:Identification/tandberg:MACAddress", oManager),
                        IPAddress = GetStringValue(xDoc, "/tandberg:Event/tandberg:Identification/tandberg:IPAddress", oManager),
                        IPAddressV6 = GetStringValue(xDoc, "/tandberg:Event/tandberg:Identification/tandberg:IPAddressV6", oManager),
                        ProductType = GetStringValue(xDoc, "/tandberg:Event/tandberg:Identification/tandberg:ProductType", oManager),
                        ProductID = GetStringValue(xDoc, "/tandberg:Event/tandberg:Identification/tandberg:ProductID", oManager),
                        SWVersion = GetStringValue(xDoc, "/tandberg:Event/tandberg:Identification/tandberg:SWVersion", oManager),
                        SerialNumber = GetStringValue(xDoc, "/tandberg:Event/tandberg:Identification/tandberg:SerialNumber", oManager)
                    };
                }
                else
                {
                    // Plain paths only match elements with no namespace; a root in another
                    // namespace yields null strings and 0 numbers throughout.
                    Data = new ProvidedData
                    {
                        CauseValue = GetIntValue(xDoc, "/Event/CallDisconnect/CauseValue"),
                        CauseType = GetStringValue(xDoc, "/Event/CallDisconnect/CauseType"),
                        CauseString = GetStringValue(xDoc, "/Event/CallDisconnect/CauseString"),
                        OrigCallDirection = GetStringValue(xDoc, "/Event/CallDisconnect/OrigCallDirection"),
                        RemoteURI = GetStringValue(xDoc, "/Event/CallDisconnect/RemoteURI"),
                        DisplayName = GetStringValue(xDoc, "/Event/CallDisconnect/DisplayName"),
                        CallId = GetIntValue(xDoc, "/Event/CallDisconnect/CallId"),
                        CauseCode = GetStringValue(xDoc, "/Event/CallDisconnect/CauseCode"),
                        CauseOrigin = GetStringValue(xDoc, "/Event/CallDisconnect/CauseOrigin"),
                        Protocol = GetStringValue(xDoc, "/Event/CallDisconnect/Protocol"),
                        Duration = GetIntValue(xDoc, "/Event/CallDisconnect/Duration"),
                        CallType = GetStringValue(xDoc, "/Event/CallDisconnect/CallType"),
                        CallRate = GetIntValue(xDoc, "/Event/CallDisconnect/CallRate"),
                        Encryption = GetStringValue(xDoc, "/Event/CallDisconnect/Encryption"),
                        RequestedURI = GetStringValue(xDoc, "/Event/CallDisconnect/RequestedURI"),
                        PeopleCountAverage = GetIntValue(xDoc, "/Event/CallDisconnect/PeopleCountAverage")
                    };
                    Id = new Identification
                    {
                        SystemName = GetStringValue(xDoc, "/Event/Identification/SystemName"),
                        MACAddress = GetStringValue(xDoc, "/Event/Identification/MACAddress"),
                        IPAddress = GetStringValue(xDoc, "/Event/Identification/IPAddress"),
                        IPAddressV6 = GetStringValue(xDoc, "/Event/Identification/IPAddressV6"),
                        ProductType = GetStringValue(xDoc, "/Event/Identification/ProductType"),
                        ProductID = GetStringValue(xDoc, "/Event/Identification/ProductID"),
                        SWVersion = GetStringValue(xDoc, "/Event/Identification/SWVersion"),
                        SerialNumber = GetStringValue(xDoc, "/Event/Identification/SerialNumber")
                    };
                }

                // Goes back Duration seconds from the event: an event at 10:15:30 with Duration 90
                // gives 10:14:00. A missing or unparsable Duration gives 0, so StartTime equals
                // the event time. Computed before the lookup, so a lookup failure cannot leave it
                // unset.
                StartTime = eventDateTime.AddSeconds(Data.Duration * -1);

                // Lowercasing both serials makes the match case-insensitive; a null serial on
                // either side throws into the catch. With duplicates, First takes the earliest
                // entry.
                if (endpoints.Any(x => string.Equals(x.SerialNumber.ToLower(), Id.SerialNumber.ToLower())))
                {
                    CoreEndpointResponse cer = endpoints.First(x => string.Equals(x.SerialNumber.ToLower(), Id.SerialNumber.ToLower()));
                    this.EndpointPrimaryUri = cer.URI;
                    this.VideoSystemId = cer.UniqueId;
                }
                else
                {
                    // No match is logged as a warning only; Data, Id and StartTime remain usable
                    // without the endpoint link.
                    logger.JalviviaWarning("Failed to find an endpoint in the config with serial number " + Id.SerialNumber);
                }
            }
            catch
            {
                // Catches every exception type and logs the whole raw XML, so the constructor
                // itself never throws.
                logger.JalviviaError("Error parsing Cisco endpoint call disconnect raw data, Data: " + xmlRaw);
            }
        }

        /// <summary>
        /// Plain-path overload; the null manager makes the three-argument version query without
        /// namespace resolution.
        /// </summary>
        private string GetStringValue(XDocument doc, string xpath)
        {
            return GetStringValue(doc, xpath, null);
        }

        /// <summary>
        /// Returns the text of the first element the path selects, including nested text, or null
        /// when nothing matches.
        /// </summary>
        private string GetStringValue(XDocument doc, string xpath, XmlNamespaceManager oManager)
        {
            if(oManager == null)
            {
                return doc.XPathSelectElement(xpath)?.Value;
            }
            else
            {
                return doc.XPathSelectElement(xpath, oManager)?.Value;
            }
        }

        /// <summary>
        /// Plain-path overload, handled the same way as the string variant.
        /// </summary>
        private int GetIntValue(XDocument doc, string xpath)
        {
            return GetIntValue(doc, xpath, null);
        }

        /// <summary>
        /// Parses the selected element's text as int; a missing element, text such as 90s, or a
        /// value outside int range all return 0. Example: Duration containing 90 gives 90.
        /// </summary>
        private int GetIntValue(XDocument doc, string xpath, XmlNamespaceManager oManager)
        {
            XElement xElement;
            if (oManager == null)
            {
                xElement = doc.XPathSelectElement(xpath);
            }
            else
            {
                xElement = doc.XPathSelectElement(xpath, oManager);
            }

            try
            {
                return int.Parse(xElement.Value);
            }
            catch
            {
                return 0;
            }
        }
    }
}
