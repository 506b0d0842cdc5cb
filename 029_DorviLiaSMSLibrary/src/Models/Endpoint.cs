/*
 * Data models for a meeting-scheduling library: calendar endpoints with their video hardware,
 * meetings read from calendars, recurrence details, matching rules, invitees and flat transfer
 * records for an external recording service. Most types are property bags whose JSON shape is set
 * by Newtonsoft attributes: some members are renamed, some get a default when missing, and the
 * [JsonIgnore] ones hold runtime-only state that is lost on a round trip. The only real behaviour
 * is in a few places. Meeting keeps its subject and privacy flag in step, derives the organizer's
 * domain and a URI check from its members, and tells whether a meeting is valid. RecurringInfo
 * derives occurrence counts from the lists it is given. The two comparers define equality by alias
 * or by Id.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using DorviLia.Appliance.Core.Library;
using System.Security.Cryptography;
using System.ComponentModel;
using DorviLia.Core.Library.Models;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using Newtonsoft.Json;
using APIMeeting = DorviLia.Core.Library.Models.APIMeeting;

namespace DorviLia.SMS.Library.Models
{
    /// <summary>
    /// A calendar resource account together with the video systems attached to it, serialized with
    /// Exchange-specific JSON names for Name and Alias.
    /// </summary>
    public class Endpoint
    {
        public UnbookingPolicy UnbookingPolicy { get; set; }
        public int TMSId { get; set; }
        [JsonProperty("ExchangeName")]
        public string Name { get; set; }
        [JsonProperty("ExchangeAlias")]
        public string Alias { get; set; }
        public bool isOneTimeVMRresourcesAccount { get; set; }
        public string MacroMeetingsAPIPassword { get; set; }
        public bool isIVRresourcesAccount { get; set; }
        public bool isJoinByIdCalendar { get; set; }
        public List<EndpointHardware> VideoSystems { get; set; } = new List<EndpointHardware>();
        public bool ExchangeTestedOK { get; set; } 
        /// <summary>
        /// The three [JsonIgnore] members below are sync and runtime state that is not written to
        /// JSON, so a deserialized Endpoint always has them at their defaults.
        /// </summary>
        [JsonIgnore]
        public string syncCookie { get; set; }
        [JsonIgnore]
        public DateTime lastFullSyncDateTime { get; set; }

        [JsonIgnore]
        public string CalendarUserId { get; set; }

        public DemoSettings DemoSettings { get; set; }

        public string vmrPoolId { get; set; } 

        public bool deleteSubject { get; set; }

        public bool addOrganizerToSubject { get; set; }

        public int DialoutBeforeMeetingMinutes { get; set; }

        public int RoomSize { get; set; }

        public string LocationTagId { get; set; }
        public string CountryTagId { get; set; }
        public double TagLatitude { get; set; }
        public double TagLongitude { get; set; }


        public Endpoint()
        {
        }

        /// <summary>
        /// Builds an endpoint with exactly one EndpointHardware entry in VideoSystems. The password
        /// is trimmed and passed through EncryptionHelper.tryEncrypt before it is stored, so
        /// systemPassword must not be null: calling Trim on null throws NullReferenceException. The
        /// other hardware values are copied as given.
        /// </summary>
        public Endpoint(int tmsId, string name, string alias, string systemIPAddress, string systemUsername,
            string systemPassword, string serialnumber, string dialouturi,
            bool HTTPS, bool OBTP, bool LastConnectionState, string location, string protocol, string webexDeviceId, string softwareVersion, bool isPolycom = false)
        {
            TMSId = tmsId;
            Name = name;
            Alias = alias;

            VideoSystems.Add(new EndpointHardware()
            {
                SystemIPAddress = systemIPAddress,
                SystemUsername = systemUsername,
                SystemPassword = EncryptionHelper.tryEncrypt(systemPassword.Trim()),
                SerialNumber = serialnumber,
                DialOutURI = dialouturi,
                Location = location,
                https = HTTPS,
                lastConnectionState = LastConnectionState,
                obtp = OBTP,
                Protocol=protocol,
                WebexDeviceId=webexDeviceId,
                SoftwareVersion=softwareVersion,
                polycom = isPolycom
            });

        }

        /// <summary>
        /// Builds a resource account that is not tied to a TMS system (TMSId 0), using the calendar
        /// alias as both Name and Alias and marking Exchange as not yet tested. Only the OneTimeVMR
        /// and IVR types set a flag. For any other type both flags keep their default of false.
        /// </summary>
        public Endpoint(string calendaralias,ResourceAccountType type)
        {
            TMSId = 0;
            Alias = calendaralias;
            Name = calendaralias;
            ExchangeTestedOK = false;
            switch(type)
            {
                case ResourceAccountType.OneTimeVMR:
                    isOneTimeVMRresourcesAccount = true;
                    isIVRresourcesAccount = false;
                    break;
                case ResourceAccountType.IVR:
                    isOneTimeVMRresourcesAccount = false;
                    isIVRresourcesAccount = true;
                    break;
            }
        }


        /// <summary>
        /// Returns Alias, which is null for an Endpoint made by the parameterless constructor until
        /// Alias is set.
        /// </summary>
        public override string ToString()
        {
            return Alias;
        }


        /// <summary>
        /// Shallow copy: the clone shares the same VideoSystems list and the same DemoSettings
        /// instance, so adding to or editing the hardware of one also changes the other.
        /// </summary>
        public Endpoint Clone()
        {
            return (Endpoint)this.MemberwiseClone();
        }
        /// <summary>
        /// Shared comparer instance that compares endpoints through EndpointAliasComparer.
        /// </summary>
        public static IEqualityComparer<Endpoint> AliasComparer = new EndpointAliasComparer();

    }

    public class DemoSettings
    {
        public string SystemURI { get; set; }
        public string SystemUsername { get; set; }
        public string SystemPassword { get; set; }
        public string SystemIPAddress { get; set; }
        public EndpointType SystemType { get; set; }
    }

    /// <summary>
    /// Outcome of a status check on an endpoint. The constructor creates both collections, so
    /// callers can add values and messages without null checks.
    /// </summary>
    public class EndpointStatusCheckResults
    {
        public bool ConnectionOK { get; set; }
        public bool AuthorisationOK { get; set; }

        public Dictionary<string, string> StatusValues { get; set; }

        public List<EndpointDiagnosticMessage> DiagnosticMessages { get; set; }

        public EndpointStatusCheckResults()
        {
            StatusValues = new Dictionary<string, string>();
            DiagnosticMessages = new List<EndpointDiagnosticMessage>();
        }


        public class EndpointDiagnosticMessage
        {
            public string Description { get; set; }
            public string Level { get; set; }
            public string References { get; set; }
            public string Type { get; set; }
        }
    }

    /// <summary>
    /// Rule used by the join-matching logic. Its fields are filled through the constructors or the
    /// setters.
    /// </summary>
    public class MatchingRule : DorviLia.Appliance.Core.Library.Models.Join.JoinMatchingRuleInterface
{
        public MatchingruleEnum matchingRuleType { get; set; }

        public string coreMatchingType { get; set; }

        public string matchingValue { get; set; }

        public string replaceValue { get; set; }

        public int matchingRulePriority { get; set; }

        public RuleappliestoEnum matchingRuleAppliesToEnum { get; set; }

        
        public MatchingRule()
        {
        }

        /// <summary>
        /// Leaves coreMatchingType null. The overload below is the only constructor that sets it.
        /// </summary>
        public MatchingRule(MatchingruleEnum MatchingRuleType, string MatchingValue, string ReplaceValue, int MatchingRulePriority, RuleappliestoEnum AppliesTo)
        {
            matchingRuleType = MatchingRuleType;
            matchingValue = MatchingValue;
            replaceValue = ReplaceValue;
            matchingRulePriority = MatchingRulePriority;
            matchingRuleAppliesToEnum = AppliesTo;
        }

        public MatchingRule(MatchingruleEnum MatchingRuleType,string CoreMatchingType, string MatchingValue, string ReplaceValue, int MatchingRulePriority, RuleappliestoEnum AppliesTo)
        {
            matchingRuleType = MatchingRuleType;
            coreMatchingType = CoreMatchingType;
            matchingValue = MatchingValue;
            replaceValue = ReplaceValue;
            matchingRulePriority = MatchingRulePriority;
            matchingRuleAppliesToEnum = AppliesTo;
        }

    }
}

namespace DorviLia.SMS.Library.Models
{
    /// <summary>
    /// Start, end and original start of a single occurrence of a recurring meeting, keyed by its
    /// native calendar id.
    /// </summary>
    public class RecurringMeetingInstanceInfo
    {
        
        public string NativeID { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public DateTime OriginalStart { get; set; }


    }

    /// <summary>
    /// A calendar meeting in the form the library works with. Its subject is masked to "Private"
    /// whenever the meeting is private.
    /// </summary>
    public class Meeting
    {
        private readonly static string _subjectToUseWhenPrivate = "Private";
        /// <summary>
        /// While isPrivate is true, any value assigned here is replaced by "Private". With
        /// isPrivate false, the value is stored as given.
        /// </summary>
        public string subject
        {
            get
            {
                return _subject;
            }
            set
            {
                _subject = (isPrivate == true ? _subjectToUseWhenPrivate : value);
            }
        }
        private string _subject;

        public string invitebody { get; set; }
        public string organizer_firstname { get; set; }
        public string organizer_lastname { get; set; }
        public string organizer_email { get; set; }

        public bool IsOrganizerExternal { get; set; }

        /// <summary>
        /// Setting true also overwrites the stored subject with "Private". Setting false later does
        /// not bring the old subject back. So if Subject="Board" is assigned and isPrivate=true
        /// comes next, the subject ends up "Private" in either order.
        /// </summary>
        public bool isPrivate
        {
            get
            {
                return _isPrivate;
            }
            set
            {
                _isPrivate = value;
                if (_isPrivate)
                {
                    _subject = _subjectToUseWhenPrivate;
                }
            }
        }
        private bool _isPrivate;
        /// <summary>
        /// Both times start as DateTime.MinValue marked as UTC, so an unset time still has UTC
        /// kind.
        /// </summary>
        public DateTime starttime { get; set; } = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        public DateTime endtime { get; set; } = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        public ChangeType LastChange { get; set; }
        public bool Deleted { get; set; }
        public string UniqueIdToDelete { get; set; }
        public string Location { get; set; }

        /// <summary>
        /// With Populate, Newtonsoft fills in Exchange when the JSON has no CalendarOrigin value.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(APIMeeting.CalendarOriginType.Exchange)]
        public APIMeeting.CalendarOriginType CalendarOrigin { get; set; }

        public string CalendarOriginId { get; set; }


        public string iCalUid { get; set; }
        public string NativeID { get; set; }
        public string cleanGlobalObjectId { get; set; }
        public long AppointmentSequenceNumber { get; set; } 

        [DefaultValue(MeetingVariantType.LiveMeeting)]
        public MeetingVariantType MeetingVariant { get; set; }

        public bool IsRecurring { get; set; }
        public RecurringInfo RecurringInfo { get; set; } 

        /// <summary>
        /// A meeting that carries a UniqueIdToDelete is always valid, whatever its status.
        /// Otherwise it is valid only when MeetingStatus is ok. Because MeetingStatus starts as
        /// none, a new meeting without a delete id is invalid until its status is set to ok.
        /// </summary>
        public bool IsMeetingValid()
        {
            if (string.IsNullOrEmpty(UniqueIdToDelete))
            {
                
                if (MeetingStatus == MeetingStatusType.ok)
                {
                    return true;
                }
                else
                    return false;
            }
            else
                return true;
        }

        public int RecurringInstanceIndex { get; set; }

        public MeetingStatusType MeetingStatus = MeetingStatusType.none;

        public string OrganizerDomain
        {
            get
            {
                string _domain = "";
                try
                {
                    var _address = new System.Net.Mail.MailAddress(this.organizer_email);
                    _domain = _address.Host;
                }
                catch (Exception ex)
                {

                }
                return _domain;
            }
        
        
        
        }
        
        public List<string> Invitees { get; set; }

        [JsonIgnore]
        public List<ScheduledInvitee> ScheduledInvitees { get; set; } = new List<ScheduledInvitee>();


        [JsonIgnore]
        public MatchingResult Matchingresult { get; set; }
        /// <summary>
        /// True only when there is a primary matching result whose meeting type is neither MCU URI
        /// nor VMR pool URI and whose VideoconferenceUri is non-empty. A missing result or primary
        /// gives false.
        /// </summary>
        [JsonIgnore]
        public bool HasNonVmrPoolUri
        {
            get
            {
                var _result = this.Matchingresult;
                if (_result?.MatchingResults_primary == null)
                    return false; // no matching result?
                if (_result.MatchingResults_primary.Basicmeetingtype == Basicmeetingtype.BasicmeetingtypeEnum.MCUUriType ||
                    _result.MatchingResults_primary.Basicmeetingtype == Basicmeetingtype.BasicmeetingtypeEnum.vmrPoolUriType)
                    return false;
                return (string.IsNullOrEmpty(_result.MatchingResults_primary.VideoconferenceUri) == false);
            }
        }

        /// <summary>
        /// Sets subject to an empty string (isPrivate is still false here, so it is not masked) and
        /// creates an empty invitee list.
        /// </summary>
        public Meeting()
        {
            subject = "";
            Invitees = new List<string>();
        }

        /// <summary>
        /// Builds a minimal meeting that stands for a deletion: the delete id also becomes
        /// NativeID. LastChange is set to Deleted only when deleted is true. Subject is left null
        /// because this constructor does not set it.
        /// </summary>
        public Meeting(string calendarOriginId, bool deleted, string uniqueIdToDelete)
        {
            CalendarOriginId = calendarOriginId;
            UniqueIdToDelete = uniqueIdToDelete;
            NativeID = uniqueIdToDelete;
            Deleted = deleted;
            if (Deleted)
                    LastChange = ChangeType.Deleted;
            Invitees = new List<string>();
        }


        /// <summary>
        /// Builds a newly seen meeting with LastChange set to New. Subject is assigned before
        /// isPrivate, so a private meeting ends with "Private" as its subject. A null recurringinfo
        /// is replaced by an empty RecurringInfo, so RecurringInfo is never null after this
        /// constructor. Invitees is not initialized here and stays null.
        /// </summary>
        public Meeting(APIMeeting.CalendarOriginType calendarorigin, string nativeid, string ICalUid, DateTime Starttime, DateTime Endtime, string Subject, string InviteBody,
            string Organizer_firstname, string Organizer_lastname, string Organizer_email, bool isOrganizerExternal, bool IsPrivate, RecurringInfo recurringinfo, MeetingVariantType meetingtype, string CalendarOriginId,
            string CleanGlobalObjectId = "", bool isRecurring = false, int recurringInstanceIndex = 1, List<RecurringMeeting> deletedoccurrences = null, List<RecurringMeeting> modifiedoccurrences = null)
        {
            LastChange = ChangeType.New;
            CalendarOrigin = calendarorigin;
            this.CalendarOriginId = CalendarOriginId;
            NativeID = nativeid;
            iCalUid = ICalUid;
            starttime = Starttime;
            endtime = Endtime;
            subject = Subject;
            invitebody = InviteBody;
            organizer_firstname = Organizer_firstname;
            organizer_lastname = Organizer_lastname;
            organizer_email = Organizer_email;
            IsOrganizerExternal = isOrganizerExternal;
            isPrivate = IsPrivate;
            cleanGlobalObjectId = CleanGlobalObjectId;
            this.Deleted = false;
            this.RecurringInstanceIndex = recurringInstanceIndex;

            if (recurringinfo == null)
                this.RecurringInfo = new RecurringInfo();
            else
                this.RecurringInfo = recurringinfo;

            IsRecurring = isRecurring;

            MeetingVariant = meetingtype;

        }


        /// <summary>
        /// Shallow copy: the clone shares the Invitees and ScheduledInvitees lists, the
        /// RecurringInfo and the Matchingresult with the original.
        /// </summary>
        public Meeting Clone()
        {
            return (Meeting)this.MemberwiseClone();
        }

        public override string ToString()
        {
            return subject;
        }

    }

    /// <summary>
    /// Invitees added to a meeting after its first invitation, stamped with the UTC time the object
    /// was created.
    /// </summary>
    public class PostInitialInvitees
    {
        public List<PostInitialInvitee> invitees { get; set; }
        public string meetingId { get; set; }
        public DateTime createdAt { get; set; }

        /// <summary>
        /// Appends to the existing list. A null argument makes AddRange throw
        /// ArgumentNullException.
        /// </summary>
        public void AddPostInitInviteesList(List<PostInitialInvitee> listOfInvitees)
        {
            invitees.AddRange(listOfInvitees);
        }

        public PostInitialInvitees()
        {
            invitees = new List<PostInitialInvitee>();
            createdAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Flat record with public fields for a recording session on the QuickChannel service.
    /// errormessage, version and servertimestamp are also present in QuickChannelSession.
    /// </summary>
    public class QuickChannelRecording
    {
        public string errormessage;
        public string vmr;
        public string destination_cam;
        public string destination_vga;
        public string presentationuri;
        public string t1;
        public string t2;
        public string t3;
        public string t4;
        public DateTime eventdatetime;
        public DateTime endtime;
        public int filmid;
        public string producer_id;

        public string version;
        public DateTime servertimestamp;
    }

    public class QuickChannelSession
    {
        public string errormessage;
        public string version;
        public DateTime servertimestamp;
        public string sessionid;
        public string producer_id;
    }

    /// <summary>
    /// Internal field-only record holding the event details sent for a film, identified by filmid.
    /// </summary>
    class QuickChannelUpdate
    {
        public int filmid;
        public string eventname;
        public string eventdescription;
        public string eventdatetime;
        public string eventcontact;
        public int eventduration;
        public string eventtopic;
        public string showlink;
    }

    /// <summary>
    /// Recurrence details of a series. HasEnd defaults to true, and the occurrence count and
    /// recurrence dates stay null when not known.
    /// </summary>
    public class RecurringInfo
    {
        public RecurringInfo()
        {
        }

        /// <summary>
        /// Stores both lists and derives the counts from them, using 0 for a null list. With two
        /// deleted and null modified occurrences, this gives DeletedOccurrences 2 and
        /// ModifiedOccurrences 0.
        /// </summary>
        public RecurringInfo(List<RecurringMeetingInstanceInfo> deletedocc, List<RecurringMeetingInstanceInfo> modifedocc)
        {
            DeletedOccurrencesList = deletedocc;
            ModifiedOccurrencesList = modifedocc;

            if (modifedocc != null)
                ModifiedOccurrences = modifedocc.Count;
            else
                ModifiedOccurrences = 0;

            if (deletedocc != null)
                DeletedOccurrences = deletedocc.Count;
            else
                DeletedOccurrences = 0;

        }

        public string Id { get; set; }

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public DateTime OriginalStart { get; set; }

        public bool HasEnd { get; set; } = true;

        public int? NumberOfOccurrences { get; set; }

        public DateTime? RecurrenceStartDate { get; set; }
        public DateTime? RecurrenceEndDate { get; set; }

        public DateTime LastOccurrenceOriginalStart { get; set; }

        public int ModifiedOccurrences { get; set; }

        public int DeletedOccurrences { get; set; }

        public int DurationMinutes { get; set; }

        public string RecurrenceType { get; set; }

        public string RecurrencePattern { get; set; }

       /// <summary>
       /// Get-only and [JsonIgnore]: these lists are set only by the two-list constructor and are
       /// not serialized. After deserialization or the parameterless constructor they are null,
       /// while the count properties keep whatever value they were given.
       /// </summary>
       [JsonIgnore]
        public List<RecurringMeetingInstanceInfo> DeletedOccurrencesList { get;}

        [JsonIgnore]
        public List<RecurringMeetingInstanceInfo> ModifiedOccurrencesList { get; }

        [JsonIgnore]
        public MeetingChangeTypeEnum ChangeType { get; set; }

    }

    /// <summary>
    /// Per-series data for a recurring meeting. The constructor creates RecurringMasterUniqueIds so
    /// that ids can be added to it directly.
    /// </summary>
    public class RecurringMeeting
    {
        public object UniqueGlobalMeetingId { get; set; }
        public List<string> RecurringMasterUniqueIds { get; set; } 
        public string FoundURI { get; set; }
        public string GlobalVMRURI { get; set; }
        public string VmrPoolId { get; set; }
        public int GuestPin { get; set; }

        public int HostPin { get; set; }
        
        public string MeetingTitle { get; set; }

        public long AppointmentSequenceNumber { get; set; }

        public RecurringInfo RecurringInfo { get; set; }

        public RecurringMeeting()
        {
            RecurringMasterUniqueIds = new List<string>();
        }
    }

    /// <summary>
    /// One invitee of a scheduled meeting, including whether the address is a configured room and
    /// whether it is the organizer.
    /// </summary>
    public class ScheduledInvitee
    {
        public string Address { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public bool IsConfiguredRoom { get; set; }
        public bool IsOrganizer { get; set; }
    }

    /// <summary>
    /// Lowercase string values for invitee kinds: resource, optional and required.
    /// </summary>
    public static class ScheduledInviteeTypes
    {
        public static string Resource = "resource";
        public static string Optional = "optional";
        public static string Required = "required";
    }

    /// <summary>
    /// Treats two ScheduledMeeting objects as equal when their Id values are equal, for use with
    /// Distinct, HashSet and similar. Equal Ids give equal hash codes. A null meeting, or a null Id
    /// in GetHashCode, throws NullReferenceException.
    /// </summary>
    public class IdComparer : IEqualityComparer<ScheduledMeeting>
    {
        public bool Equals(ScheduledMeeting x, ScheduledMeeting y)
        {
            return x.Id == y.Id;
        }

        public int GetHashCode(ScheduledMeeting obj)
        {
            return obj.Id.GetHashCode();
        }
    }


}
