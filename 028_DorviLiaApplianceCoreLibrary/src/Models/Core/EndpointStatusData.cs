/*
 * Carries a snapshot of one endpoint's status; every field is nullable, so an unknown value stays
 * distinct from false, zero or empty.
 */
using System;

namespace DorviLia.Appliance.Core.Library.Models.Core
{
    public class EndpointStatusData
    {
        public string? EndpointId { get; set; }
        public bool? PeopleCounterPresent { get; set; }
        public string? CurrentCallUri { get; set; }
        public int? CurrentCallId { get; set; }
        public bool? CallDirectionOutgoing { get; set; }
        public bool? MicrophonesMute { get; set; }
        public DateTime? CallConnectedAt { get; set; }
    }
}
