/*
 * Object graph for one legacy archive entry. LegacyArchiveContent holds a Meeting, arrays of
 * Invitees and Participants, and archive metadata such as path, hash and dates. Meeting in turn
 * holds a RecurringInfo, and each Participants entry holds an array of DialInfo.
 * IRepositoryMeetingReports.UpdateMeetingTable takes a list of these root objects. The classes
 * only carry data, and no member checks or converts values.
 */
namespace DorviLia.MeetingReports.Models
{
    public class LegacyArchiveContent
    {
        public string FullPath { get; set; }

        public string Hash { get; set; }

        public System.DateTime Created { get; set; }

        public System.DateTime Modified { get; set; }

        public System.Guid Id { get; set; }

        public string URI { get; set; }

        public string GatewayCommonDialUri { get; set; }

        public string URL { get; set; }

        /// <summary>
        /// Typed as object, like the other VMR, pin, secret and path members below, so any value
        /// can be stored and readers must check its runtime type before using it.
        /// </summary>
        public object VMRURI { get; set; }

        public object HostPin { get; set; }

        public object VMRName { get; set; }

        /// <summary>
        /// Has no initializer, so it stays null until assigned; the same holds for the Invitees and
        /// Participants arrays below.
        /// </summary>
        public Meeting Meeting { get; set; }

        public string Filename { get; set; }

        public object GuestPin { get; set; }

        /// <summary>
        /// Nullable bools such as this one can stay unset (null), unlike the plain bool flags,
        /// which default to false.
        /// </summary>
        public bool? IsAllDay { get; set; }

        /// <summary>
        /// Each element describes one invitee with a name, an address and flags, while
        /// Meeting.Invitees holds a separate list of plain strings.
        /// </summary>
        public Invitees[] Invitees { get; set; }

        public object VMRPoolId { get; set; }

        public object ExternalId { get; set; }

        public object HostSecret { get; set; }

        public object GuestSecret { get; set; }

        public int? LastSyncGen { get; set; }

        public string RecordingId { get; set; }

        public bool UsesGateway { get; set; }

        public object VMRMetadata { get; set; }

        public object VMRUniqueId { get; set; }

        public int? FirstSyncGen { get; set; }

        public string MeetingTitle { get; set; }

        public Participants[] Participants { get; set; }

        public object NumericVMRURI { get; set; }

        public object RecordingPath { get; set; }

        public object StreamingPath { get; set; }

        public bool? VMRProvisioned { get; set; }

        public object ExtendedEndTime { get; set; }

        /// <summary>
        /// Plain int, so it reads as 0 when never assigned.
        /// </summary>
        public int BasicMeetingType { get; set; }

        public bool? VMRDeProvisioned { get; set; }

        public bool? DoNotProvisionVMR { get; set; }

        public int? QuickChannelFilmID { get; set; }

        public bool? IsOrganizerExternal { get; set; }

        /// <summary>
        /// Stored as a string and not parsed here.
        /// </summary>
        public string VMRProvisionedTimestamp { get; set; }

        public bool VMRProvisioningInProgress { get; set; }

        public bool InvitationSentToParticipants { get; set; }

        public string LastConferenEndNotificationSent { get; set; }

        public bool ProvisioningErrorMessageSentToAdmin { get; set; }

        public bool DeProvisioningErrorMessageSentToAdmin { get; set; }

        public bool InvitationSentToParticipantsAtStartupBuffer { get; set; }
    }

    /// <summary>
    /// Starttime and Endtime are non-nullable here, so an unset value reads as DateTime.MinValue.
    /// CalendarMeeting declares its times as nullable.
    /// </summary>
    public class Meeting
    {
        public bool Deleted { get; set; }

        public System.DateTime Endtime { get; set; }

        public string ICalUid { get; set; }

        public string Subject { get; set; }

        /// <summary>
        /// Plain strings, separate from the Invitees objects on LegacyArchiveContent.
        /// </summary>
        public string[] Invitees { get; set; }

        public string Location { get; set; }

        public string NativeID { get; set; }

        public bool isPrivate { get; set; }

        public System.DateTime Starttime { get; set; }

        public int? LastChange { get; set; }

        public string Invitebody { get; set; }

        public bool IsRecurring { get; set; }

        public int MeetingStatus { get; set; }

        public RecurringInfo RecurringInfo { get; set; }

        public int? CalendarOrigin { get; set; }

        public int MeetingVariant { get; set; }

        public string OrganizerDomain { get; set; }

        public string Organizer_Email { get; set; }

        public string CalendarOriginId { get; set; }

        public object UniqueIdToDelete { get; set; }

        public string Organizer_Lastname { get; set; }

        public bool IsOrganizerExternal { get; set; }

        public string CleanGlobalObjectId { get; set; }

        public string Organizer_Firstname { get; set; }

        public int? RecurringInstanceIndex { get; set; }
        public long AppointmentSequenceNumber { get; set; }
    }

    /// <summary>
    /// Start, End, OriginalStart and LastOccurrenceOriginalStart are strings, while
    /// RecurrenceStartDate and RecurrenceEndDate are nullable DateTime values, and nothing here
    /// keeps the two forms consistent.
    /// </summary>
    public class RecurringInfo
    {
        public object Id { get; set; }

        public string End { get; set; }

        public string Start { get; set; }

        public bool HasEnd { get; set; }

        public string OriginalStart { get; set; }

        public object RecurrenceType { get; set; }

        public int? DurationMinutes { get; set; }

        public System.DateTime? RecurrenceEndDate { get; set; }

        public object RecurrencePattern { get; set; }

        public int? DeletedOccurrences { get; set; }

        public int? ModifiedOccurrences { get; set; }

        public int? NumberOfOccurrences { get; set; }

        public System.DateTime? RecurrenceStartDate { get; set; }

        public string LastOccurrenceOriginalStart { get; set; }
    }

    /// <summary>
    /// Describes a single invitee despite the plural name, and LegacyArchiveContent.Invitees holds
    /// an array of them.
    /// </summary>
    public class Invitees
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public string Address { get; set; }

        public bool IsOrganizer { get; set; }

        public bool IsConfiguredRoom { get; set; }
    }

    /// <summary>
    /// One entry per participant: StartTime is non-nullable, while EndTime may be null.
    /// </summary>
    public class Participants
    {
        public System.DateTime? EndTime { get; set; }

        public DialInfo[] DialInfo { get; set; }

        public int? RoomSize { get; set; }

        public string uniqueId { get; set; }

        public string GatewayId { get; set; }

        public System.DateTime StartTime { get; set; }

        public string DisplayName { get; set; }

        public string EmailAddress { get; set; }

        public string MeetingTitle { get; set; }

        public bool NeedsGateway { get; set; }

        public bool IncompatibilityChecked { get; set; }
    }

    /// <summary>
    /// Dial record for one participant; state is a plain int with no enum shown, so its values are
    /// read as raw numbers.
    /// </summary>
    public class DialInfo
    {
        public int state { get; set; }

        public string VideoSystemId { get; set; }

        public object DialOutUniqueId { get; set; }

        public string lastDialAttempt { get; set; }

        public bool OBTPMessagePushed { get; set; }

        public bool OBTPMessageVerified { get; set; }
    }
}
