/*
 * Holds one calendar meeting as the scheduler tracks it: the source Meeting, the configured rooms
 * taking part (participants), the wider invitee list, and VMR, PIN and sync state. It is built
 * from a Meeting plus one Endpoint, and later sightings for other rooms go through updateMeeting
 * or addParticipant. These keep participants unique by alias, rebuild invitees and reset the
 * meeting window to span all participants, and removeParticipant undoes this for one alias.
 * assignVmr writes a join entry point into CoreMeeting, so CoreMeeting must be set first.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Core.Library.Models.APIMeeting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using static DorviLia.Appliance.Core.Library.ExtensionMethods.StringExtensions;

namespace DorviLia.SMS.Library.Models
{
    public class ScheduledMeeting
    {

        /// <summary>
        /// Gives a fresh Id and an empty ExternalId but leaves meeting null, so meeting must be set
        /// before MeetingTitle, BasicMeetingType, IsAllDay or ToString are read.
        /// </summary>
        public ScheduledMeeting()
        {

            Id = Guid.NewGuid();
            ExternalId = "";
        }



        public Guid Id { get; set; }

        /// <summary>
        /// When the subject is null or empty, falls back to the organizer's first and last name
        /// joined by a space.
        /// </summary>
        public string MeetingTitle
        {
            get
            {
                if (string.IsNullOrEmpty(meeting.subject))
                    return meeting.organizer_firstname + " " + meeting.organizer_lastname;
                return meeting.subject;
            }
        }

        public Meeting meeting { get; set; }

        public List<ScheduledParticipant> participants { get; set; } = new List<ScheduledParticipant>();

        public List<ScheduledInvitee> invitees { get; set; } = new List<ScheduledInvitee>();

        public bool InvitationSentToParticipants { get; set; }

        public bool InvitationSentToParticipantsAtStartupBuffer { get; set; }

        public DateTime LastConferenEndNotificationSent { get; set; }

        public bool VMRProvisioned { get; set; }

        public bool VMRProvisioningInProgress { get; set; }

        public DateTime VMRProvisionedTimestamp { get; set; }

        public bool VMRDeProvisioned { get; set; }

        public bool DoNotProvisionVMR { get; set; }

        public bool ProvisioningErrorMessageSentToAdmin { get; set; }

        public bool DeProvisioningErrorMessageSentToAdmin { get; set; }

        public string ExternalId { get; set; }

        public string VMRUniqueId { get; set; }

        public string VMRMetadata { get; set; }

        public string VMRName { get; set; }

        public string NumericVMRURI { get; set; }

        public string VMRURI { get; set; }

        public string RecordingPath { get; set; }

        public string StreamingPath { get; set; }

        public Guid RecordingID { get; set; }

        public int QuickChannelFilmID { get; set; }




        public DateTime? ExtendedEndTime { get; set; }


        public string HostPin { get; set; }
        public string GuestPin { get; set; }
        public string HostSecret { get; set; }
        public string GuestSecret { get; set; }

        public string VMRPoolId { get; set; }


        public bool IsOrganizerExternal { get; set; }


        public bool UsesGateway { get; set; }



        /// <summary>
        /// True only when every participant is checked; with no participants, All returns true.
        /// </summary>
        [JsonIgnore]
        public bool IncompatibilityChecked
        {
            get
            {
                return participants.All(p => p.IncompatibilityChecked);
            }
        }

        /// <summary>
        /// The mailbox whose calendar holds the meeting as the organizer sees it: the organizer's
        /// address.
        /// </summary>
        [JsonIgnore]
        public string CalendarAccountEmail => meeting?.organizer_email;

        public string Filename { get; set; }

        public int FirstSyncGen { get; set; }

        public int LastSyncGen { get; set; }

        [JsonIgnore]
        public DateTime Created { get; set; }


        public bool HasBeenPushedToOBTPAtLeastOnce { get; set; }

        [JsonIgnore]
        public bool IsVmrPoolMeeting
        {
            get
            {
                // Counts ZERO, ONE, TWO and THREE. Because BasicMeetingType falls back to ZERO, a
                // meeting with no matching result and no CoreMeeting counts as a pool meeting.
                return (BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.THREE ||
                        BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.TWO ||
                        BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.ZERO ||
                        BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.ONE);
            }
        }

        [JsonIgnore]
        public bool IsNonUCmeeting
        {
            get
            {
                // ZERO and ONE are in both this set and IsVmrPoolMeeting, so both flags can be
                // true at once.
                return (BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.ZERO ||
                        BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.ONE ||
                        BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.NEGATIVEONE);
            }
        }

        public Basicmeetingtype.BasicmeetingtypeEnum BasicMeetingType
        {
            get
            {
                // Resolves in order: the primary matching result on the source meeting, else
                // CoreMeeting's entry point type, else ZERO.
                var ret = meeting.Matchingresult?.MatchingResults_primary?.Basicmeetingtype;

                if (ret != null)
                {
                    return ret.Value;
                }
                else if (CoreMeeting != null)
                {
                    return CoreMeeting.MeetingEntrypoint_getBasicmeetingtype();
                }
                else
                {
                    return Basicmeetingtype.BasicmeetingtypeEnum.ZERO;
                }
            }
        }

        [JsonIgnore]
        public CoreMeeting CoreMeeting { get; set; }

        /// <summary>
        /// Uses the source meeting span, not the participants. A span of 00:00 to 23:00 is 23 h,
        /// more than 22 h, so it is true; exactly 22 h gives false.
        /// </summary>
        public bool IsAllDay { get { return (this.meeting.endtime - this.meeting.starttime) > System.TimeSpan.FromHours(22); } }

        [JsonIgnore]
        public string Hash { get; set; }

        /// <summary>
        /// Keeps participants whose email matches a configured endpoint alias, ignoring case, so
        /// rooms dropped from configuration are left out.
        /// </summary>
        public List<ScheduledParticipant> GetMeetingRoomParticipants(ApplicationSettings appSettings)
        {
            var list = new List<ScheduledParticipant>();
            foreach (var part in participants)
                if (appSettings.endpoints.Find(x => x.Alias.EqualsIgnoreCase(part.EmailAddress)) != null)
                    list.Add(part);
            return list;
        }

        /// <summary>
        /// Returns every participant's email, with no configuration check, unlike
        /// GetMeetingRoomParticipants.
        /// </summary>
        public List<string> GetMeetingRoomParticipantEmails()
        {
            var list = new List<string>();
            foreach (var part in participants)
                list.Add(part.EmailAddress.ToString());
            return list;
        }

        public string URI
        {
            get
            {
                // An assigned VMR URI wins. When VMRURI is null, empty or whitespace, the
                // CoreMeeting entry point URI is used, and that may be null.
                if (!string.IsNullOrWhiteSpace(VMRURI))
                    return VMRURI;
                else
                {
                    return this.CoreMeeting?.MeetingEntrypoint?.VideoConferenceUri;
                }
            }
        }

        public string GatewayCommonDialUri { get; set; }

        public string URL
        {
            get
            {
                return CoreMeeting?.MeetingEntrypoint?.MeetingUrl;
            }
        }


        /// <summary>
        /// Single shared instance, so callers need not create a comparer each time.
        /// </summary>
        public static IEqualityComparer<ScheduledMeeting> IdComparer = new IdComparer();

        public override string ToString()
        {
            return meeting.subject + " (" + meeting.starttime.ToString("yyyy-MM-dd HH:mm") + "-" + meeting.endtime.ToString("yyyy-MM-dd HH:mm") +
                " - participants: " + participants.Count.ToString() + ")";
        }

        /// <summary>
        /// Starts with exactly one participant, whose unique id is participantsUniqueId when given
        /// and the meeting's NativeID otherwise. UpdateInvitees runs after the add so that room is
        /// listed as a configured resource. ExternalId stays null here, unlike the parameterless
        /// constructor.
        /// </summary>
        public ScheduledMeeting(Meeting meetinginstance, Endpoint endpoint, string participantsUniqueId = "")
        {
            this.Id = Guid.NewGuid();
            this.meeting = meetinginstance;
            this.participants.Add(new ScheduledParticipant(endpoint, string.IsNullOrWhiteSpace(participantsUniqueId) ? meetinginstance.NativeID : participantsUniqueId, meetinginstance.starttime, meetinginstance.endtime, meetinginstance.subject, endpoint.RoomSize));
            this.UpdateInvitees(meetinginstance);

        }

        public void SyncParticipantDialInfoWithConfig(ApplicationSettings applicationSettings)
        {
            foreach (var participant in participants)
            {
                // When no endpoint alias matches, null is passed and that participant's dial info
                // is left unchanged.
                var ep = applicationSettings.endpoints.FirstOrDefault(x => x.Alias.EqualsIgnoreCase(participant.EmailAddress));
                participant.SyncParticipantDialInfoWithConfig(ep);
            }
        }

        /// <summary>
        /// Rebuilds invitees in order: take the meeting's invitee list, drop entries whose address
        /// is a participant's, re-add every participant as a configured Resource, drop blank
        /// addresses, then mark the organizer or append one as Required.
        /// </summary>
        private void UpdateInvitees(Meeting meetinginstance)
        {
            invitees = meetinginstance.ScheduledInvitees;
            invitees.RemoveAll(x => participants.Any(y => y.EmailAddress.EqualsIgnoreCase(x.Address)));
            invitees.AddRange(participants.Select(x => new ScheduledInvitee() { Address = x.EmailAddress, Name = x.DisplayName, Type = ScheduledInviteeTypes.Resource, IsConfiguredRoom = true }));
            invitees.RemoveAll(x => String.IsNullOrEmpty(x.Address));
            // The organizer is found by exact, case-sensitive address comparison, unlike the
            // participant matching above.
            var organizer = invitees.FirstOrDefault(x => x.Address == meetinginstance.organizer_email);
            if (organizer != null)
                organizer.IsOrganizer = true;
            else
                invitees.Add(new ScheduledInvitee() { Address = meetinginstance.organizer_email, Name = meetinginstance.organizer_firstname + " " + meetinginstance.organizer_lastname, Type = ScheduledInviteeTypes.Required, IsOrganizer = true });
        }

        /// <summary>
        /// The stored Meeting is replaced by a clone of the incoming one only for a handshake
        /// request or a higher appointment sequence number; otherwise the stored data is kept. In
        /// both cases the matching result is taken from the incoming meeting, and the endpoint is
        /// then added or refreshed.
        /// </summary>
        public void updateMeeting(Meeting meetinginstance, Endpoint endpoint, string participantsUniqueId = "")
        {
            var idx = this.meeting.RecurringInstanceIndex;
            if (meetinginstance.CalendarOrigin == CalendarOriginType.HandshakeRequest || meetinginstance.AppointmentSequenceNumber > this.meeting.AppointmentSequenceNumber)
                this.meeting = meetinginstance.Clone();
            // Restores the index captured before a possible replacement, so a replacement never
            // changes it.
            this.meeting.RecurringInstanceIndex = idx;
            this.meeting.Matchingresult = meetinginstance.Matchingresult;
            this.addParticipant(meetinginstance, endpoint, participantsUniqueId);
        }

        /// <summary>
        /// Resets the meeting window to the earliest participant start and the latest participant
        /// end. While the meeting is running (DateTime.UtcNow between the original start and end),
        /// if the earliest start equals the original start and the latest end is earlier, the
        /// original window is kept. Example: original 10:00-11:00, now 10:30, participants
        /// 10:00-10:45 keeps 10:00-11:00; at 09:30 it would become 10:00-10:45.
        /// </summary>
        private void updateStartEndTime()
        {
            var ogStart = this.meeting.starttime;
            var ogEnd = this.meeting.endtime;
            // Runs only when some participant has both times, which also ensures Min and Max see
            // at least one value; otherwise the window is untouched.
            if (this.participants.Any(x => x.StartTime != null && x.EndTime != null))
            {
                var min = this.participants.Where(x => x.StartTime != null).Select(x => x.StartTime.Value).Min();
                var max = this.participants.Where(x => x.EndTime != null).Select(x => x.EndTime.Value).Max();

                if (min == ogStart && max < ogEnd && DateTime.UtcNow > ogStart && DateTime.UtcNow < ogEnd)
                {
                    this.meeting.starttime = ogStart;
                    this.meeting.endtime = ogEnd;
                }
                else
                {
                    this.meeting.starttime = min;
                    this.meeting.endtime = max;
                }
            }

        }



        /// <summary>
        /// Adds a participant when the alias is non-empty and not yet present. Otherwise it updates
        /// the existing participant's id, name, times, title and room size in place, keeping its
        /// DialInfo. Invitees and the window are then recomputed.
        /// </summary>
        public void addParticipant(Meeting meetinginstance, Endpoint endpoint, string participantsUniqueId = "")
        {
            var id = string.IsNullOrWhiteSpace(participantsUniqueId) ? meetinginstance.NativeID : participantsUniqueId;
            if (!this.participants.Exists(x => x.EmailAddress.EqualsIgnoreCase(endpoint.Alias)) && !String.IsNullOrEmpty(endpoint.Alias))
                this.participants.Add(new ScheduledParticipant(endpoint, id, meetinginstance.starttime, meetinginstance.endtime, meetinginstance.subject, endpoint.RoomSize));
            else
            {
                var participant = this.participants.Find(x => x.EmailAddress.EqualsIgnoreCase(endpoint.Alias));
                participant.uniqueId = id;
                participant.DisplayName = endpoint.Name;
                participant.StartTime = meetinginstance.starttime;
                participant.EndTime = meetinginstance.endtime;
                participant.MeetingTitle = meetinginstance.subject;
                participant.RoomSize = endpoint.RoomSize;
            }
            this.UpdateInvitees(meetinginstance);
            updateStartEndTime();
        }

        /// <summary>
        /// Removes the participant and the invitee with that address, both ignoring case; unknown
        /// aliases are ignored. If no participant with both times is left, the window stays as it
        /// was.
        /// </summary>
        public void removeParticipant(string endpointExchangeAlias)
        {
            var part = participants.Find(x => x.EmailAddress.EqualsIgnoreCase(endpointExchangeAlias));
            if (part != null)
                participants.Remove(part);
            var inv = invitees.FirstOrDefault(x => x.Address.EqualsIgnoreCase(endpointExchangeAlias));
            if (inv != null)
                invitees.Remove(inv);
            updateStartEndTime();
        }

        /// <summary>
        /// Copies pool id, URI and numeric URI unconditionally. PINs are copied only when positive,
        /// so a VMR with PIN 0 leaves any existing PIN in place. CoreMeeting must be non-null,
        /// because an entry point of type THREE (pre-provisioned) or TWO is added or updated with
        /// the VMR URI.
        /// </summary>
        public void assignVmr(VMRInfo vmrInfo)
        {
            VMRPoolId = vmrInfo.VMRPoolId;
            VMRURI = vmrInfo.Uri;
            NumericVMRURI = vmrInfo.NumericUri;
            if (vmrInfo.GuestPin > 0)
                GuestPin = vmrInfo.GuestPin.ToString();
            if (vmrInfo.HostPin > 0)
                HostPin = vmrInfo.HostPin.ToString();
            if (vmrInfo.IsPreProvisioned)
                this.CoreMeeting.AddOrUpdateSpecialJoinEntryPoint(Basicmeetingtype.BasicmeetingtypeEnum.THREE, vmrInfo.Uri);
            else
                this.CoreMeeting.AddOrUpdateSpecialJoinEntryPoint(Basicmeetingtype.BasicmeetingtypeEnum.TWO, vmrInfo.Uri);

        }

        public ScheduledMeeting Clone()
        {
            // Shallow copy: meeting, CoreMeeting, participants and invitees are the same objects
            // as the original's, so editing those lists through the clone changes the original
            // too.
            return MemberwiseClone() as ScheduledMeeting;
        }

        /// <summary>
        /// Compiled on the first CopyPropertiesFrom call and reused for every instance afterward.
        /// </summary>
        static Action<ScheduledMeeting, ScheduledMeeting> propertyCopier = null;
        public void CopyPropertiesFrom(ScheduledMeeting scheduledMeeting)
        {
            if (ScheduledMeeting.propertyCopier == null)
            {
                var source = typeof(ScheduledMeeting);
                // Only public properties with both getter and setter are copied. Computed ones
                // such as MeetingTitle, URI and IsAllDay are skipped, while settable JsonIgnore'd
                // ones such as CoreMeeting, Hash and Created are included. Lists are assigned by
                // reference, so both instances then share them.
                var properties = source.GetProperties().Where(x => x.CanRead && x.CanWrite);
                var src = Expression.Parameter(typeof(ScheduledMeeting));
                var dst = Expression.Parameter(typeof(ScheduledMeeting));
                ScheduledMeeting.propertyCopier = Expression.Lambda<Action<ScheduledMeeting, ScheduledMeeting>>(
                    Expression.Block(
                        properties.Select(x =>
                        {
                            return Expression.Assign(
                                Expression.Property(dst, x), Expression.Property(src, x)
                            );                        
                        })
                    ), src, dst
                ).Compile();
            }

            // The first argument is the source, so values flow from scheduledMeeting into this
            // instance.
            ScheduledMeeting.propertyCopier(scheduledMeeting, this);
        }
    }
}
