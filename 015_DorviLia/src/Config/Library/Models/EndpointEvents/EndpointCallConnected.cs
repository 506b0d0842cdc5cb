/*
 * Models a call-connected event reported by a video system. It holds the call details, the
 * identity of the device, the system id and the event time, and it implements IData. Its nested
 * Identification type is a separate type from the one with the same name in the microphone-muted
 * event.
 */
using System;
using DorviLia.Core.Library.Models.CDR;

namespace DorviLia.Config.Library.Models.EndpointEvents
{
    public class EndpointCallConnected : IData
    {
        public CallData Data { get; set; }
        public Identification Id { get; set; }
        public string VideoSystemId { get; set; }
        public DateTime EventDate { get; set; }

        /// <summary>
        /// Holds per-call details. The call id and both call rates are integers, and the numbers,
        /// names and types are strings.
        /// </summary>
        public class CallData
        {
            public int CallId { get; set; }
            public string CallType { get; set; }
            public string CallbackNumber { get; set; }
            public string DeviceType { get; set; }
            public string Direction { get; set; }
            public string DisplayName { get; set; }
            public string EncryptionType { get; set; }
            public string Protocol { get; set; }
            public int ReceiveCallRate { get; set; }
            public string RemoteNumber { get; set; }
            public int TransmitCallRate { get; set; }
        }

        /// <summary>
        /// Identifies the reporting device by name, MAC address, IPv4 and IPv6 addresses, product,
        /// software version and serial number, all as strings.
        /// </summary>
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
    }
}
