/*
 * Models a microphone-muted event from a video system, with the mute state, the identity of the
 * device, the system id and the event time, and it implements IData.
 */
using System;
using DorviLia.Core.Library.Models.CDR;

namespace DorviLia.Config.Library.Models.EndpointEvents
{
    public class EndpointMicrophonesMuted : IData
    {
        public MuteData Data { get; set; }
        public Identification Id { get; set; }
        public string VideoSystemId { get; set; }
        public DateTime EventDate { get; set; }

        public class MuteData
        {
            /// <summary>
            /// The mute state is a string rather than a bool, so callers must compare or parse the
            /// text as it arrives.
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
    }
}
