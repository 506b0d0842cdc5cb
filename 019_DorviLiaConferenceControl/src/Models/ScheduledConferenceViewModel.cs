using System.Collections.Generic;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;

namespace DorviLia.ConferenceControl.Models
{
    /// <summary>
    /// The details of one scheduled meeting with the booking status of its rooms, keyed by the
    /// room's calendar id (its email).
    /// </summary>
    public class ScheduledConferenceViewModel
    {
        public SynergyControlMeeting Meeting { get; set; }
        public Dictionary<string, CoreMeetingResourceBookingStatus> ResourcesBookingStatus { get; set; }

        public ScheduledConferenceViewModel(SynergyControlMeeting meeting, Dictionary<string, CoreMeetingResourceBookingStatus> resourcesBookingStatus)
        {
            Meeting = meeting;
            ResourcesBookingStatus = resourcesBookingStatus;
        }
    }
}
