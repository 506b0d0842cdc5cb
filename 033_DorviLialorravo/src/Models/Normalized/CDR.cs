/*
 * Provider-neutral call record with call type, technology, modalities, timing and participants.
 */
using System;
using System.Collections.Generic;

namespace DorviLia.lorravo.Models.Normalized
{
    public class CDR : ICDR
    {
        public enum CallTypeEnum
        {
            Peer2Peer, // 0
            GroupCall, // 1
            /// <summary>
            /// Unknown is fixed at 3, which leaves the value 2 unnamed.
            /// </summary>
            Unknown = 3 // 3
        }

        /// <summary>
        /// Numbering starts at 1, so Pexip is 1 here but 0 in RawData.ProviderKind and
        /// DataInProcessing.ProviderKind, and default(TechTypeEnum), 0, has no name.
        /// </summary>
        public enum TechTypeEnum
        {
            Pexip = 1, // 1
            Videxio, // 2
            CiscoCMS, // 3
            Webex, // 4
            Zoom, // 5
            Teams, // 6
            BlueJeans // 7
        }

        public string ID { get; set; }
        public CallTypeEnum CallType { get; set; }  // all calls: peer to peer, group call
        public TechTypeEnum TechType { get; set; } // 1 = Pexip, 2 = Videxio, 3 = Cisco CMS, 4 = Webex
        public List<string> Modalities { get; set; } = null!; // videocall, call, ....
        public DateTime LastModifiedDateTime { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public List<User> User { get; set; }
    }
}
