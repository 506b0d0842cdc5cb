/*
 * Holds the data shapes for meetings, rooms, endpoints and invitees read from the core database
 * and the loaded configuration. Several equality methods compare objects field by field, and
 * endpoint and room lists are matched as one-way subsets. The main logic is the
 * SynergyControlMeeting conversion constructor, which turns one CoreDBMeeting row into an
 * in-memory meeting. It parses the JSON invitee, post-init invitee and participant-data columns,
 * then splits the comma-separated resource emails. Each email is matched to a configured video
 * room and its first video system, and the constructor reads OBTP health status and gateway URIs
 * for each matched room.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorviLia.ConferenceControl.Caching;
using DorviLia.ConferenceControl.NotificationsManagement;

namespace DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models
{
    /// <summary>
    /// Connection details for the core database; the Equals overload below decides whether two
    /// settings objects describe the same connection.
    /// </summary>
    public class CoreDBconnectionSettings
    {
        public string ServerAddress { get; set; }
        public string Port { get; set; }
        public string AdminPassword { get; set; }

        public string AdminPasswordCipherBase64 { get; set; }

        private String _DBname;
        public String DBname
        {
            // A null or empty stored name reads back as an empty string; any other name reads back
            // lowercased, for example "Meetings" gives "meetings", so Equals compares database
            // names case-insensitively.
            get { if (String.IsNullOrEmpty(_DBname)) { return String.Empty; } else { return _DBname.ToLower(); } }
            set { _DBname = value; }
        }
        public String AdminUsername { get; set; }

        /// <summary>
        /// This is an overload, not an override of object.Equals. It compares the ciphertext
        /// AdminPasswordCipherBase64 and ignores the plaintext AdminPassword. A null argument is
        /// dereferenced and throws.
        /// </summary>
        public bool Equals(CoreDBconnectionSettings coreDBsettings)
        {
            if(this.ServerAddress != coreDBsettings.ServerAddress
                || this.Port != coreDBsettings.Port
                || this.AdminPasswordCipherBase64 != coreDBsettings.AdminPasswordCipherBase64
                || this.DBname != coreDBsettings.DBname
                || this.AdminUsername != coreDBsettings.AdminUsername)
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Raw meeting row. The SynergyControlMeeting constructor reads Invitees as a JSON array of
    /// strings, Postinitinvitees as a JSON array of CoreDBMeetingInvitee, participantData as a JSON
    /// array of CoreDBMeetingParticipantData, and Resources as comma-separated email addresses.
    /// </summary>
    public class CoreDBMeeting
    {
        public String Id { get; set; }
        public DateTime Starttime { get; set; }
        public DateTime Endtime { get; set; }
        public String Subject { get; set; }
        public String Invitebody { get; set; }
        public String OrganizerFirstname { get; set; }
        public String OrganizerLastname { get; set; }
        public String OrganizerEmail { get; set; }
        public String Guestpin { get; set; }
        public String Hostpin { get; set; }
        public DateTime ExtendedEndTime { get; set; }
        public String Resources { get; set; }
        public String Invitees { get; set; }
        public String? participantData { get; set; }
        public String? Postinitinvitees { get; set; }
        public String? VMRName { get; set; }
        public String? DialinURI { get; set; }
        public String? DialinExtention { get; set; }
        public bool IsSkypeMeeting { get; set; }
        public bool IsTeamsMeeting { get; set; }
        public bool IsPreProvisionedVMR { get; set; }
        public string? FoundUri { get; set; }
        public bool UriFoundInMeetingInvite { get; set; }
        public Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum BasicMeetingType { get; set; }
    }

    /// <summary>
    /// Per-participant entry parsed from the meeting's participantData JSON; the meeting
    /// constructor matches entries by EmailAddress and reads NeedsGateway and GatewayId to pick a
    /// gateway URI.
    /// </summary>
    public class CoreDBMeetingParticipantData
    {
        public int state { get; set; }
        public DateTime EndTime { get; set; }
        public int RoomSize { get; set; }
        public string uniqueId { get; set; }
        public string? GatewayId { get; set; }
        public DateTime StartTime { get; set; }
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
        public string MeetingTitle { get; set; }
        public bool NeedsGateway { get; set; }
        public string DialOutUniqueId { get; set; }
        public DateTime lastDialAttempt { get; set; }

        public bool OBTPMessagePushed { get; set; }
        public bool OBTPMessageVerified { get; set; }
        public bool IncompatibilityChecked { get; set; }
    }

    public class CoreDBpeopleCountData
    {
        public string? SensorId { get; set; }
        public DateTime SensorTime { get; set; }
        public string SensorType { get; set; }
        public string Value { get; set; }
        public string CalendarId { get; set; }
        public string ScheduledMeetingId { get; set; }
        public DateTime Created { get; set; }
        public string ValueKind { get; set; }
    }

    public class CoreEndpoint
    {
        /// <summary>
        /// Copies the endpoint response into an endpoint. Name is always set to "noname", and
        /// aliases are appended to the already-initialised list.
        /// </summary>
        public CoreEndpoint(CoreEndpointResponse coreEPresponse)
        {
            Name = "noname";
            Aliases.AddRange(coreEPresponse.Aliases);
            SystemIPAddress = coreEPresponse.IpAddress;
            SystemUsername = coreEPresponse.Username;
            SystemPassword = coreEPresponse.Password;
            SerialNumber = coreEPresponse.SerialNumber;
            DialOutURI = coreEPresponse.PreferredDialOutLocation;
            Protocol = coreEPresponse.Protocol;
            IsHttps = coreEPresponse.IpAddress.ToLower().Contains("https") ? true : false;
            // DialOutURI and Location both take the same PreferredDialOutLocation value.
            Location = coreEPresponse.PreferredDialOutLocation;
            // The integer is cast without checking, so a number with no matching member, such as
            // 8, still produces a SystemTypes value, just not a named one.
            SystemType = (SystemTypes)coreEPresponse.EndpointType;

        }

        public enum SystemCapabilities
        {
            OBTP,
            DIALOUT,
            RECORDING_ACCOUNT,
            ONETIME_ACCOUNT,
            IVR_ACCOUNT,
            HTTP,
            HTTPS
        }
        /// <summary>
        /// The explicit numbers must stay as they are, because the constructor casts the response's
        /// integer EndpointType straight to this enum.
        /// </summary>
        public enum SystemTypes
        {
            CISCO_TC = 1,
            CISCO_CE = 2,
            PLCM_HDX = 3,
            PLCM_GROUP = 4,
            PLCM_GENERIC = 5,
            GENERIC = 6,
            CISCO_MXP = 7,
            VIRTUAL = 100
        }
        public string Name { get; set; }
        public string SystemIPAddress { get; set; }
        public string SystemUsername { get; set; }
        public string SystemPassword { get; set; }
        public List<String> Aliases { get; set; } = new List<String>();
        public string SerialNumber { get; set; }
        public string DialOutURI { get; set; }
        public string Protocol { get; set; }
        public bool IsHttps { get; set; }
        public List<SystemCapabilities> Caps { get; set; } = new List<SystemCapabilities>();
        public Dictionary<string, string> AdditionalAttributes { get; set; } = new Dictionary<string, string>();
        public String Location { get; set; }
        public SystemTypes SystemType { get; set; }
        public string EWSEmulationPassword { get; set; }
        /// <summary>
        /// Works as an upsert: an existing key is removed first, so a repeated name keeps only the
        /// last value and Add never throws on a duplicate key.
        /// </summary>
        public void AddAttribute(string name, string value)
        {
            if (this.AdditionalAttributes.ContainsKey(name))
            {
                this.AdditionalAttributes.Remove(name);
            }
            this.AdditionalAttributes.Add(name, value);
        }
        /// <summary>
        /// Keeps Caps free of duplicates; adding OBTP twice leaves a single entry.
        /// </summary>
        public void AddCaps(SystemCapabilities cap)
        {
            if (!this.Caps.Contains(cap))
            {
                this.Caps.Add(cap);
            }
        }
    }

    public class CoreEndpointResponse : IEquatable<CoreEndpointResponse>
    {
        public string URI { get; set; }
        public string Type { get; set; }
        public string TmsId { get; set; }
        public bool Enabled { get; set; }
        public List<String> Aliases { get; set; } = new List<String>();
        public string Password { get; set; }
        public string Protocol { get; set; }
        public string UniqueId { get; set; }
        public string Username { get; set; }
        public bool? Connected { get; set; }
        public string IpAddress { get; set; }
        public string DialOption { get; set; }
        public string RoomId { get; set; }
        public string RoomAddress { get; set; }
        public int EndpointType { get; set; }
        public string SerialNumber { get; set; }
        public string SoftwareType { get; set; }
        public string WebexDeviceId { get; set; }
        public string SoftwareVersion { get; set; }
        public bool HasFeedbackSlots { get; set; }
        public CurrentlySetFeedbackSlot CurrentlySetFeedbackSlot { get; set; } = new CurrentlySetFeedbackSlot();
        public string PreferredDialOutLocation { get; set; }
        public bool PeopleCountTracking { get; set; }
        public PolyOptions PolyOptions { get; set; }

        public Appliance.Core.Library.Config.Models.VideoSystem.VideosystemMacros VideosystemMacros { get; set; }

        /// <summary>
        /// Compares the listed scalar fields and the feedback slot. IpAddress, WebexDeviceId,
        /// PeopleCountTracking, PolyOptions and VideosystemMacros are not compared. The alias check
        /// is one-way: every alias here must appear in the other list. For example, ["a"] against
        /// ["a","b"] is equal, but ["a","b"] against ["a"] is not. A null argument throws.
        /// </summary>
        public bool Equals(CoreEndpointResponse? cer)
        {
            if (this.URI != cer.URI || this.Type != cer.Type || this.TmsId != cer.TmsId || this.Enabled != cer.Enabled || this.Password != cer.Password || this.Protocol != cer.Protocol || this.UniqueId != cer.UniqueId || this.Username != cer.Username || this.Connected != cer.Connected || this.DialOption != cer.DialOption || this.RoomId != cer.RoomId || this.RoomAddress != cer.RoomAddress || this.EndpointType != cer.EndpointType || this.SerialNumber != cer.SerialNumber || this.SoftwareType != cer.SoftwareType || this.SoftwareVersion != cer.SoftwareVersion || this.HasFeedbackSlots != cer.HasFeedbackSlots || this.CurrentlySetFeedbackSlot.Equals(cer.CurrentlySetFeedbackSlot) == false || this.PreferredDialOutLocation != cer.PreferredDialOutLocation) { return false; }
            foreach (var al in Aliases)
            {
                // Each local alias is searched for with an exact, case-sensitive string match in
                // the other endpoint's list.
                if (cer.Aliases.Exists(a => a == al) == false) { return false; }
            }
            return true;
        }
    }

    public class PolyOptions
    {
        public bool HasTouchPanel { get; set; }

        public bool UseSSH { get; set; }
    }

    public class CurrentlySetFeedbackSlot : IEquatable<CurrentlySetFeedbackSlot>
    {
        public string Url { get; set; }
        public string Status { get; set; }
        public int SlotNumber { get; set; }

        /// <summary>
        /// Two slots are equal when Url, Status and SlotNumber all match. A null argument is
        /// dereferenced and throws.
        /// </summary>
        public bool Equals(CurrentlySetFeedbackSlot? csfs)
        {
            if (this.Url != csfs.Url || this.Status != csfs.Status || this.SlotNumber != csfs.SlotNumber) { return false; }
            return true;
        }
    }

    public class CoreVideRoomResponse : IEquatable<CoreVideRoomResponse>
    {
        public string Name { get; set; }
        public int? Size { get; set; }
        public string Address { get; set; }
        public bool Enabled { get; set; }
        public string UniqueId { get; set; }
        public List<String> SensorIds { get; set; }
        public string VmrPoolId { get; set; }
        public string ClientTagId { get; set; }
        public string CountryTagId { get; set; }
        public List<String> CustomTagIds { get; set; }
        public bool DeleteSubject { get; set; }
        public string LocationTagId { get; set; }
        public string DepartementTagId { get; set; }
        public List<string> VideoSystemsIds { get; set; }
        public string SotDebookingPolicyId { get; set; }
        public bool AddOrganizerToSubject { get; set; }

        /// <summary>
        /// Compares the scalar room fields, then checks that each of the three lists is a one-way
        /// subset. A null list on this side counts as empty. A non-empty list on this side needs a
        /// non-null list on the other side, or Exists throws. Name matching is exact.
        /// </summary>
        public bool Equals(CoreVideRoomResponse? cvrr)
        {
            if (this.Name != cvrr.Name || this.Size != cvrr.Size || this.Address != cvrr.Address || this.Enabled != cvrr.Enabled || this.UniqueId != cvrr.UniqueId || this.VmrPoolId != cvrr.VmrPoolId || this.ClientTagId != cvrr.ClientTagId || this.CountryTagId != cvrr.CountryTagId || this.DeleteSubject != cvrr.DeleteSubject || LocationTagId != cvrr.LocationTagId || this.DepartementTagId != cvrr.DepartementTagId || this.SotDebookingPolicyId != cvrr.SotDebookingPolicyId || this.AddOrganizerToSubject != cvrr.AddOrganizerToSubject) { return false; }
            foreach (var sid in SensorIds ?? new List<string>())
            {
                if (cvrr.SensorIds.Exists(s => s == sid) == false) { return false; }
            }
            foreach (var ctid in CustomTagIds ?? new List<string>())
            {
                if (cvrr.CustomTagIds.Exists(c => c == ctid) == false) { return false; }
            }
            foreach (var vsids in VideoSystemsIds ?? new List<string>())
            {
                if (cvrr.VideoSystemsIds.Exists(v => v == vsids) == false) { return false; }
            }
            return true;
        }
    }

    /// <summary>
    /// Email resource for a person; the post-init fields record who added the invitee after the
    /// initial invitation, and when.
    /// </summary>
    public class CoreMeetingInvitee : ICoreEmailResource
    {
        public bool IsPostInitInvitee { get; set; }
        public string PostInitInvInvitedBy { get; set; }
        public DateTime PostInitInvInvitedAt { get; set; }
    }

    public class CoreDBMeetingInvitee
    {
        public String Email{ get; set; }
        public string PostInitInvInvitedBy { get; set; }
        public DateTime PostInitInvInvitedAt { get; set; }
    }

    public class CoreMeetingResource : ICoreEmailResource
    {
        public enum ResourceType
        {
            MeetingRoom
        };
        /// <summary>
        /// With no argument the resource is a meeting room, the only member ResourceType defines.
        /// </summary>
        public CoreMeetingResource(ResourceType resourceType = ResourceType.MeetingRoom)
        {
            this.Type = resourceType;
        }
        public string SystemIPAddress { get; set; } = "";
        public string ManufacturerType { get; set; }
        public bool PolyTouchPanelAvailable { get; set; }
        public ResourceType Type { get; set; }
        public string Email { get; set; }
        public string DisplayName { get; set; }
        public bool IsHttps { get; set; }
        public string GatewayUri { get; set; }
        public ResourceWarnings ResourceWarnings { get; set; } = new ResourceWarnings();
        /// <summary>
        /// Both nested objects start out allocated, so the meeting constructor can set their
        /// members directly without null checks.
        /// </summary>
        public ConferenceControl.Models.ResourceAsParticipantData ResourceAsPartipiantData { get; set; } = new ConferenceControl.Models.ResourceAsParticipantData();

    }

    public class ResourceWarnings
    {
        public bool WarningOnOBTP { get; set; }
    }

    public class CoreMeetingResourceBookingStatus
    {
        public string CalendarMeetingId { get; set; }
        public string CalendarId { get; set; }
        public bool IsCandidateForUnbooking { get; set; }
        public bool IsRejected { get; set; }
        public bool IsUnbooked { get; set; }
        public bool EmptyRoomCurrentlyDetected { get; set; }
        public int CurrentPoepleCount { get; set; }
        public bool HasSensors { get; set; }
        /// <summary>
        /// Copies all eight fields into a new object. They are all value types or strings, so
        /// changing the copy never affects the original.
        /// </summary>
        public CoreMeetingResourceBookingStatus Clone()
        {
            return new CoreMeetingResourceBookingStatus { CalendarMeetingId = this.CalendarMeetingId, CalendarId = this.CalendarId, IsCandidateForUnbooking = this.IsCandidateForUnbooking, IsRejected = this.IsRejected, IsUnbooked = this.IsUnbooked, EmptyRoomCurrentlyDetected = this.EmptyRoomCurrentlyDetected, CurrentPoepleCount = this.CurrentPoepleCount, HasSensors = this.HasSensors };
        }
    }

    public class ExtendMeetingPayload
    {
        public String MeetingId { get; set; }
        public int Minutes { get; set; }
    }

    public class ExtendMeetingResponse
    {
        public String Message { get; set; }
        /// <summary>
        /// Both limits are nullable, so a response can leave either one out.
        /// </summary>
        public int? MinutesUntilNextMeeting { get; set; }
        public int? MaxExtensionTime { get; set; }
    }

    public class ShareMeetingDetailsPayload
    {
        public string MeetingId { get; set; }
        public string OrganizerUsername { get; set; }
        public List<string> InvitedParticipants { get; set; }
    }

    public class ShareMeetingDetailsResponse
    {
        public string Message { get; set; }
    }

    public class SynergyControlEmail
    {
        public enum EmailResourceType
        {
            Invitee,
            Resource
        }
        /// <summary>
        /// With both constructors present, "new SynergyControlEmail()" binds to this parameterless
        /// one, because C# prefers a candidate that needs no default arguments; EmailResource
        /// therefore stays null unless it is set explicitly.
        /// </summary>
        public SynergyControlEmail() { }
        /// <summary>
        /// Only reached when a type is passed explicitly. Invitee builds an initial, not post-init,
        /// invitee stamped with the current UTC time, and Resource builds a meeting-room resource.
        /// </summary>
        public SynergyControlEmail(EmailResourceType emailResourceType = EmailResourceType.Invitee)
        {
            if (emailResourceType == EmailResourceType.Invitee)
            {
                this.EmailResource = new CoreMeetingInvitee() { IsPostInitInvitee = false, PostInitInvInvitedBy = "the meeting organizer", PostInitInvInvitedAt = DateTime.UtcNow };
            }
            if (emailResourceType == EmailResourceType.Resource)
            {
                this.EmailResource = new CoreMeetingResource(CoreMeetingResource.ResourceType.MeetingRoom);
            }
        }
        public string DisplayName;
        public string Email;
        public ICoreEmailResource EmailResource;
    }

    public class SynergyControlMeeting
    {
        public enum WarningTypes
        {
            WarningOnOBTP
        }
        /// <summary>
        /// Invitees starts empty, but Resources is left null on this path.
        /// </summary>
        public SynergyControlMeeting()
        {
            Invitees = new List<SynergyControlEmail>();
        }
        /// <summary>
        /// Converts a database meeting row into the in-memory meeting, reading endpoint data from
        /// config.CoreDBvideoEndpoints and OBTP status from healthStatusService. The steps run in
        /// order: invitees, post-init invitees, participant data, dial-in URI, then resources.
        /// Resources come last because they copy DialinURI and remove matched room emails from
        /// Invitees.
        /// </summary>
        public SynergyControlMeeting(CoreDBMeeting coreDBmeeting, ConferenceControl.Models.Config.Config config, HealthStatusService healthStatusService, GatewayUriCache gatewayUriCache)
        {
            {
                Invitees = new List<SynergyControlEmail>();
                Resources = new List<CoreMeetingResource>();
                Id = coreDBmeeting.Id;
                // SpecifyKind only relabels the value; 09:00 stored in the database stays 09:00
                // and is now treated as UTC, with no time-zone shift.
                StartTime = DateTime.SpecifyKind(coreDBmeeting.Starttime, DateTimeKind.Utc);
                EndTime = DateTime.SpecifyKind(coreDBmeeting.Endtime, DateTimeKind.Utc);
                Subject = coreDBmeeting.Subject;
                InviteBody = coreDBmeeting.Invitebody;
                OrganizerEmail = coreDBmeeting.OrganizerEmail;
                OrganizerFirstname = coreDBmeeting.OrganizerFirstname;
                OrganizerLastname = coreDBmeeting.OrganizerLastname;
                IsSkypeMeeting = coreDBmeeting.IsSkypeMeeting;
                IsTeamsMeeting = coreDBmeeting.IsTeamsMeeting;
                IsPreProvisionedVMR = coreDBmeeting.IsPreProvisionedVMR;
                UriFoundInMeetingInvite = coreDBmeeting.UriFoundInMeetingInvite;
                GuestPin = coreDBmeeting.Guestpin;
                HostPin = coreDBmeeting.Hostpin;
                MeetingType = coreDBmeeting.BasicMeetingType;
                List<String> inviteeEmails = Newtonsoft.Json.JsonConvert.DeserializeObject<List<String>>(coreDBmeeting.Invitees);

                inviteeEmails.ForEach(email =>
                {
                    Invitees.Add(new SynergyControlEmail() { Email = email, DisplayName = email, EmailResource = new CoreMeetingInvitee() { IsPostInitInvitee = false, PostInitInvInvitedBy = "the meeting organizer", PostInitInvInvitedAt = DateTime.UtcNow } });
                });
                // Post-init invitees are appended after the original ones, flagged
                // IsPostInitInvitee and keeping their stored inviter and invitation time.
                if (coreDBmeeting.Postinitinvitees != null)
                {
                    List<CoreDBMeetingInvitee> postinitinvitees = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CoreDBMeetingInvitee>>(coreDBmeeting.Postinitinvitees);
                    postinitinvitees.ForEach(inv =>
                    {
                        Invitees.Add(new SynergyControlEmail() { Email = inv.Email, DisplayName = inv.Email, EmailResource = new CoreMeetingInvitee() { IsPostInitInvitee = true, PostInitInvInvitedBy = inv.PostInitInvInvitedBy, PostInitInvInvitedAt = inv.PostInitInvInvitedAt } });
                    });
                }
                List<CoreDBMeetingParticipantData> allParticipantData = new List<CoreDBMeetingParticipantData>();
                // Defaults to an empty list when the column is null, so the gateway lookups
                // further down can still run Any and First.
                if (coreDBmeeting.participantData != null) { allParticipantData = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CoreDBMeetingParticipantData>>(coreDBmeeting.participantData); }
                ExtendedEndTime = DateTime.SpecifyKind(coreDBmeeting.ExtendedEndTime, DateTimeKind.Utc);
                FoundUri = coreDBmeeting.FoundUri;
                // A URI found in the invite wins over the stored dial-in URI. For example,
                // FoundUri "room@vc" gives DialinURI "room@vc", while a null or empty FoundUri
                // falls back to the DialinURI column.
                if (!String.IsNullOrEmpty(FoundUri))
                {
                    DialinURI = coreDBmeeting.FoundUri;
                }
                else
                {
                    DialinURI = coreDBmeeting.DialinURI;
                }
                VMRName = coreDBmeeting.VMRName;

                // DialinURI must already be set at this point, because each matched resource
                // copies it into its DestinationAddress. Entries are split on commas and not
                // trimmed, so each piece must equal a room Address exactly.
                List<String> emailAddresses = coreDBmeeting.Resources.Split(',').ToList();
                emailAddresses.ForEach(email =>
                {
                    // Matches the email to a configured video room using an exact, case-sensitive
                    // comparison. Emails with no matching room produce no resource.
                    CoreVideRoomResponse videoRoomResponse = config.CoreDBvideoRooms.FirstOrDefault(vr => vr.Address.Equals(email));
                    if (videoRoomResponse != null)
                    {
                        // Only the room's first video-system id is used; the endpoint is the
                        // configured one whose UniqueId equals it. A room with a null or empty id
                        // list gets no endpoint and is skipped.
                        CoreEndpointResponse assignedEndPoint = config.CoreDBvideoEndpoints["endpoints"].FirstOrDefault(ep => (videoRoomResponse.VideoSystemsIds != null && videoRoomResponse.VideoSystemsIds.Count > 0) && ep.UniqueId.Equals(videoRoomResponse.VideoSystemsIds[0]));
                        if (assignedEndPoint != null)
                        {
                            Appliance.Core.Library.StatusUpdating.StatusData epStatus = null;
                            // Takes the first health-status entry whose EventKey equals the
                            // endpoint's UniqueId; epStatus stays null when none exists.
                            epStatus = healthStatusService.EndpointsStatusData["endpointsstatusdata"].Find(status => status.EventKey == assignedEndPoint.UniqueId);
                            CoreMeetingResource meetingResource = new CoreMeetingResource(CoreMeetingResource.ResourceType.MeetingRoom);
                            meetingResource.DisplayName = videoRoomResponse.Name;
                            meetingResource.Email = email;
                            meetingResource.SystemIPAddress = assignedEndPoint.IpAddress;
                            // Uses the same "https" substring test as CoreEndpoint.
                            meetingResource.IsHttps = assignedEndPoint.IpAddress.ToLower().Contains("https") ? true : false;
                            meetingResource.ResourceAsPartipiantData.Id = assignedEndPoint.UniqueId;
                            meetingResource.ResourceAsPartipiantData.Name = assignedEndPoint.RoomAddress;
                            meetingResource.ResourceAsPartipiantData.DestinationAddress = this.DialinURI;
                            meetingResource.ManufacturerType = assignedEndPoint.Type;
                            meetingResource.PolyTouchPanelAvailable = false;
                            if (assignedEndPoint.PolyOptions != null)
                            {
                                meetingResource.PolyTouchPanelAvailable = assignedEndPoint.PolyOptions.HasTouchPanel;
                            }
                            // A gateway is used only when a participant entry for this email needs
                            // one and names a non-empty GatewayId. The first such entry wins, and
                            // its id is resolved to a URI through the cache.
                            if (allParticipantData.Any(p => p.EmailAddress == email && p.NeedsGateway == true && String.IsNullOrEmpty(p.GatewayId) == false))
                            {
                                string? gatewayId = allParticipantData.First(p => p.EmailAddress == email && p.NeedsGateway == true && String.IsNullOrEmpty(p.GatewayId) == false).GatewayId;

                                meetingResource.GatewayUri = gatewayUriCache.getGatewayUri(gatewayId);

                            }
                            meetingResource.ResourceAsPartipiantData.HasPeopleCount = assignedEndPoint.PeopleCountTracking ? true : false;
                            // A warning is set only when the endpoint's status event is the
                            // OBTP-success key and its value reads "false" in any letter case, for
                            // example "False". A missing status or any other event type leaves the
                            // warning off.
                            if (epStatus != null && epStatus.EventType.Equals(Appliance.Core.Library.Keys.EndpointHealthCheckKeys.ObtpSuccess))
                            {
                                meetingResource.ResourceWarnings.WarningOnOBTP = epStatus.EventValue.ToLower().Equals("false");
                            }
                            else
                            {
                                meetingResource.ResourceWarnings.WarningOnOBTP = false;
                            }
                            Resources.Add(meetingResource);
                            // Once an email becomes a room resource, every invitee with exactly
                            // that email is removed, so the room is not listed both as a resource
                            // and as an invitee.
                            this.Invitees.RemoveAll(inv => String.IsNullOrEmpty(inv.Email) == false && inv.Email.Equals(email));
                        }
                    }
                });

            }
        }
        public String Id { get; set; }
        /// <summary>
        /// Start and end default to the minimum date marked UTC for meetings built with the
        /// parameterless constructor.
        /// </summary>
        public DateTime StartTime { get; set; } = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        public DateTime EndTime { get; set; } = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        public String Subject { get; set; }
        public String InviteBody { get; set; }
        public String OrganizerFirstname { get; set; }
        public String OrganizerLastname { get; set; }
        public String OrganizerEmail { get; set; }
        public bool IsSkypeMeeting { get; set; }
        public bool IsTeamsMeeting { get; set; }
        public bool IsPreProvisionedVMR { get; set; }
        public string? FoundUri { get; set; }
        public bool UriFoundInMeetingInvite { get; set; }
        public String GuestPin { get; set; }
        public String HostPin { get; set; }
        public List<CoreMeetingResource> Resources { get; set; }
        /// <summary>
        /// Unlike StartTime and EndTime, this has no UTC default, so the parameterless constructor
        /// leaves it at default(DateTime) with an unspecified kind.
        /// </summary>
        public DateTime ExtendedEndTime { get; set; }
        public String DialinURI { get; set; }
        public String DialinExtention { get; set; }
        /// <summary>
        /// After conversion, this holds the original invitees followed by the post-init invitees,
        /// minus any email that matched a room resource.
        /// </summary>
        public List<SynergyControlEmail> Invitees { get; set; }
        public String VMRName { get; set; }
        public Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum MeetingType { get; set; }

        public class CoremeetingtypeData
        {
            public Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum Coremeetingtype { get; set; }

            public string? URI { get; set; }
            public string? URL { get; set; }
            public string? VideoConferenceId { get; set; }
            public string? VideoConferencePassword { get; set; }
        }
        /// <summary>
        /// The conversion constructor never sets this, so it stays null unless assigned afterwards.
        /// </summary>
        public SynergyControlMeeting.CoremeetingtypeData Coremeetingdata { get; set; }
    }
}
