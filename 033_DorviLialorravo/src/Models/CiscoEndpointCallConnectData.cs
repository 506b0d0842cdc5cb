/*
 * Turns a JSON-wrapped call status XML message from a video endpoint into typed call details and
 * device identity, then links it to a configured endpoint by serial number. The constructor
 * deserializes the wrapper, parses the embedded XML, chooses prefixed or plain XPath queries from
 * the root's default namespace, and fills Data and Id through the private GetStringValue,
 * GetIntValue and GetAttributeValue helpers. Errors are logged, not thrown, so a caller can
 * receive a partly filled object.
 */
using Newtonsoft.Json;
using DorviLia.Core.Library.Log.ModernLog;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Extensions;
using Microsoft.Extensions.Logging;

namespace DorviLia.lorravo.Models
{
    /// <summary>
    /// Members are set only by the constructor, in the order EventDate, Data, Id, VideoSystemId, so
    /// a failure part way leaves the later ones null.
    /// </summary>
    public class CiscoEndpointCallConnectData
    {
        /// <summary>
        /// A string property is null when its element is absent; an int property falls back to the
        /// value its helper returns on failure.
        /// </summary>
        public class CallData
        {
            /// <summary>
            /// Read from the item attribute of the Call element rather than from a child element;
            /// -1 when that attribute is missing or not an integer.
            /// </summary>
            public int CallId { get; set; }
            public String CallType { get; set; }
            public String CallbackNumber { get; set; }
            public String DeviceType { get; set; }
            public String Direction { get; set; }
            public String DisplayName { get; set; }
            public String EncryptionType { get; set; }
            public String Protocol { get; set; }
            /// <summary>
            /// 0 when ReceiveCallRate is missing or not numeric, so 0 also stands for an unreadable
            /// rate; TransmitCallRate behaves the same.
            /// </summary>
            public int ReceiveCallRate { get; set; }
            public String RemoteNumber { get; set; }
            public int TransmitCallRate { get; set; }
        }

        /// <summary>
        /// SerialNumber here is the key used to find the configured endpoint.
        /// </summary>
        public class Identification
        {
            public String SystemName { get; set; }
            public String MACAddress { get; set; }
            public String IPAddress { get; set; }
            public String IPAddressV6 { get; set; }
            public String ProductType { get; set; }
            public String ProductID { get; set; }
            public String SWVersion { get; set; }
            public String SerialNumber { get; set; }
        }

        public CallData Data { get; set; }
        public Identification Id { get; set; }
        /// <summary>
        /// UniqueId of the first configured endpoint whose serial matches Id.SerialNumber ignoring
        /// case; stays null when none matches or parsing fails.
        /// </summary>
        public String VideoSystemId { get; set; }
        /// <summary>
        /// Comes from the connectedDateTime argument, not from the wrapper, and is assigned before
        /// the XML is parsed, so it survives later failures.
        /// </summary>
        public DateTime EventDate { get; set; }

        /// <summary>
        /// The endpoints list is only searched. One try block covers every step, so an exception
        /// stops the rest and leaves later members unset.
        /// </summary>
        public CiscoEndpointCallConnectData(string rawData, List<CoreEndpointResponse> endpoints, DateTime connectedDateTime, Microsoft.Extensions.Logging.ILogger logger)
        {
            try
            {
                // The XML travels in RawEventData; a null wrapper or null payload makes the
                // following lines throw into the catch.
                EndpointUniqueRawData eurd = JsonConvert.DeserializeObject<EndpointUniqueRawData>(rawData);
                EventDate = connectedDateTime;
                XDocument xDoc = XDocument.Parse(eurd.RawEventData);
                XNamespace ns = xDoc.Root.GetDefaultNamespace();
                XmlNamespaceManager oManager = null;

                // XPath 1.0 never applies a default namespace to unprefixed names, so when the
                // root declares this namespace every step needs a prefix bound through a namespace
                // manager.
                if (ns.NamespaceName == "http://www.tandberg.com/XML/CUIL/2.0")
                {
                    NameTable oTable = new NameTable();
                    oManager = new XmlNamespaceManager(oTable);
                    oManager.AddNamespace("tandberg", ns.NamespaceName);

                    Data = new CallData
                    {
                        CallId = GetAttributeValue(xDoc, "/tandberg:Status/tandberg:Call", "item", oManager),
                        CallType = GetStringValue(xDoc, "/tandberg:Status/tandberg:Call/tandberg:CallType", oManager),
                        CallbackNumber = GetStringValue(xDoc, "/tandberg:Status/tandberg:Call/tandberg:CallbackNumber", oManager),
                        DeviceType = GetStringValue(xDoc, "/tandberg:Status/tandberg:Call/tandberg:DeviceType", oManager),
                        Direction = GetStringValue(xDoc, "/tandberg:Status/tandberg:Call/tandberg:Direction", oManager),
                        DisplayName = GetStringValue(xDoc, "/tandberg:Status/tandberg:Call/tandberg:DisplayName", oManager),
                        EncryptionType = GetStringValue(xDoc, "/tandberg:Status/tandberg:Call/tandberg:Encryption/tandberg:Type", oManager),
                        Protocol = GetStringValue(xDoc, "/tandberg:Status/tandberg:Call/tandberg:Protocol", oManager),
                        ReceiveCallRate = GetIntValue(xDoc, "/tandberg:Status/tandberg:Call/tandberg:ReceiveCallRate", oManager),
                        RemoteNumber = GetStringValue(xDoc, "/tandberg:Status/tandberg:Call/tandberg:RemoteNumber", oManager),
                        TransmitCallRate = GetIntValue(xDoc, "/tandberg:Status/tandberg:Call/tandberg:TransmitCallRate", oManager)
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
                    // Plain paths match only elements in no namespace; a root in any other
                    // namespace matches nothing, leaving strings null, rates 0 and CallId -1.
                    Data = new CallData
                    {
                        CallId = GetAttributeValue(xDoc, "/Status/Call", "item"),
                        CallType = GetStringValue(xDoc, "/Status/Call/CallType"),
                        CallbackNumber = GetStringValue(xDoc, "/Status/Call/CallbackNumber"),
                        DeviceType = GetStringValue(xDoc, "/Status/Call/DeviceType"),
                        Direction = GetStringValue(xDoc, "/Status/Call/Direction"),
                        DisplayName = GetStringValue(xDoc, "/Status/Call/DisplayName"),
                        EncryptionType = GetStringValue(xDoc, "/Status/Call/Encryption/Type"),
                        Protocol = GetStringValue(xDoc, "/Status/Call/Protocol"),
                        ReceiveCallRate = GetIntValue(xDoc, "/Status/Call/ReceiveCallRate"),
                        RemoteNumber = GetStringValue(xDoc, "/Status/Call/RemoteNumber"),
                        TransmitCallRate = GetIntValue(xDoc, "/Status/Call/TransmitCallRate")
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

                // Both serials are lowercased, so ABC123 matches abc123. A null serial on either
                // side throws and is logged by the catch instead of the warning. With duplicate
                // serials the earliest list entry wins.
                if(endpoints.Any(x => string.Equals(x.SerialNumber.ToLower(), Id.SerialNumber.ToLower())))
                {
                    CoreEndpointResponse cer = endpoints.First(x => string.Equals(x.SerialNumber.ToLower(), Id.SerialNumber.ToLower()));
                    this.VideoSystemId = cer.UniqueId;
                }
                else
                {
                    // No match is only a warning: Data and Id stay filled and just VideoSystemId
                    // remains null.
                    logger.JalviviaWarning("Failed to find an endpoint in the config with serial number " + Id.SerialNumber);
                }
            }
            catch
            {
                // The bare catch swallows every exception type, so the constructor never throws;
                // the whole raw input is logged.
                logger.JalviviaError("Error parsing Cisco endpoint call disconnect raw data, Data: " + rawData);
            }
        }

        private int GetAttributeValue(XDocument doc, string xpath, string attributeName)
        {
            return GetAttributeValue(doc, xpath, attributeName, null);
        }

        /// <summary>
        /// Returns the attribute parsed as int, or -1 when the element is absent (null
        /// dereference), the attribute is absent (int.Parse of null), or the text is non-numeric or
        /// overflows. Example: item="3" gives 3, item="x" gives -1.
        /// </summary>
        private int GetAttributeValue(XDocument doc, string xpath, string attributeName, XmlNamespaceManager oManager)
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
                return int.Parse(xElement.Attribute(attributeName)?.Value);
            }
            catch
            {
                return -1;
            }
        }

        private string GetStringValue(XDocument doc, string xpath)
        {
            return GetStringValue(doc, xpath, null);
        }

        /// <summary>
        /// Returns the text of the first matching element, including text of nested elements, or
        /// null when nothing matches.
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

        private int GetIntValue(XDocument doc, string xpath)
        {
            return GetIntValue(doc, xpath, null);
        }

        /// <summary>
        /// Parses the first matching element's text as int; a missing element, text such as
        /// 1920kbps, or a value beyond int range all return 0. Example: ReceiveCallRate containing
        /// 1920 gives 1920.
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
