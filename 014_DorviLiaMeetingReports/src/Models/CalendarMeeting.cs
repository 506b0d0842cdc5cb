/*
 * Flat record of one calendar meeting, with two nested types for the people tied to it. Each
 * nested type points back to its meeting through a CalendarMeetingId Guid. Its properties mostly
 * share names with the calendarmeeting columns in ReportsDatabase, and the nested types match that
 * file's participants and invitees tables, which link rows to a meeting by calendarmeetingid.
 */
namespace DorviLia.MeetingReports.Models
{
    public class CalendarMeeting
    {
        /// <summary>
        /// The nested types store this Guid as CalendarMeetingId, and the calendarmeeting table
        /// definition keys on a uuid column of this name.
        /// </summary>
        public System.Guid meetingid { get; set; }

        public string Hash { get; set; }

        public string FullPath { get; set; }

        public System.DateTime LegacyCreatedDate { get; set; }

        public System.DateTime LegacyModifiedDate { get; set; }

        public string Filename { get; set; }

        public string URI { get; set; }

        public string URL { get; set; }

        public string MeetingTitle { get; set; }

        public string Subject { get; set; }

        /// <summary>
        /// Nullable, so a meeting can be kept without a known start or end time.
        /// </summary>
        public System.DateTime? Starttime { get; set; }

        public System.DateTime? Endtime { get; set; }

        public string Location { get; set; }

        public bool IsRecurring { get; set; }

        public int? CalendarOrigin { get; set; }

        public string OrganizerDomain { get; set; }

        public string organizer_email { get; set; }

        public string Organizer_lastName { get; set; }

        public string Organizer_firstName { get; set; }

        public bool IsOrganizerExternal { get; set; }

        public string CleanGlobalObjectId { get; set; }

        public int? RecurringInstanceIndex { get; set; }

        public long AppointmentSequenceNumber { get; set; }

        public bool IsPrivate { get; set; }

        public int MeetingType { get; set; }

        /// <summary>
        /// Nested inside CalendarMeeting, so IRepositoryMeetingReports imports CalendarMeeting with
        /// using static to name this type without qualification.
        /// </summary>
        public class MeetingParticipant
        {
            public long MeetingResourceId { get; set; }
            public System.Guid CalendarMeetingId { get; set; }
            public string ResourceId { get; set; }
            public string DisplayName { get; set; }
            public string EmailAddress { get; set; }
            /// <summary>
            /// StartTime carries a UTC offset, while EndTime is a plain DateTime.
            /// </summary>
            public System.DateTimeOffset? StartTime { get; set; }
            public System.DateTime? EndTime { get; set; }
            public int? RoomSize { get; set; }
            public bool NeedsGateway { get; set; }
            public string GatewayId { get; set; }
        }

        public class MeetingInvitee
        {
            public System.Guid CalendarMeetingId { get; set; }
            public string FullName { get; set; }
            public string Email { get; set; }
            public bool IsConfiguredRoom { get; set; }
            public bool IsOrganizer { get; set; }
            public bool NeedsGateway { get; set; }
            public string GatewayId { get; set; }
        }
    }
}
