/*
 * Meeting record carrying both the suite meeting-type enum and the Connect type string, plus the
 * join link, ids and passwords. CommonJoinComponentBase publishes join details only when
 * MeetingTypeConnect is non-null.
 */
using Microsoft.Graph.Models;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;

namespace DorviLia.ConnectWebSites.Models
{
    public class SynergyMeetingInfoMatched
    {
        public string Subject { get; set; }


        public DateTimeOffset? TimeStart { get; set; }

        public DateTimeOffset? TimeEnd { get; set; }

        public BasicmeetingtypeEnum MeetingTypeSuite { get; set; }

        public string MeetingTypeConnect { get; set; }

        /// <summary>
        /// Computed from MeetingTypeSuite on each read and never stored, so it follows any
        /// reassignment of that property.
        /// </summary>
        public bool SupportedByQuickConnect { get { return ConnectMeetingTypeIdentifier.IsSupportedByQuickConnect(MeetingTypeSuite); } }
        public bool ZoomRoomNotSupported { get; set; }
        public bool ReferNotSupported { get; set; }

        /// <summary>
        /// CommonJoinComponentBase compares this against the cached call's URL to recover the
        /// meeting after a page reload.
        /// </summary>
        public string? MeetingUrl { get; set; }
        public string? MeetingId { get; set; }

        public string? MeetingPassword { get; set; }

        public string? VideoConferenceUri { get; set; }

        public string? VideoConferenceId { get; set; }

        public string? VideoConferencePassword { get; set; }

        public string? Location { get; set; }

        public string? OrganizerName { get; set; }

        public string OrganizerEmail { get; set; }

        public List<Attendee> Participants { get; set; } = [];
    }
}
