/*
 * Flattens a live conference, a scheduled meeting, or both into one display model for the
 * conference views. Every constructor that takes a Conference runs PopulateConferenceViewModel
 * first, which copies the live state and sets IsStarted to true. The two-argument constructor then
 * overlays scheduled figures from the meeting, replacing ShowWarning and, when the meeting has a
 * subject, Name. The meeting-only constructor builds a not-yet-started entry from scheduling data
 * alone. SetType_andEntrypointinfo is shared by both paths and fills the type strings only when it
 * gets a non-null meeting.
 */
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.ConferenceControl.Models
{
    public class ConferenceViewModel
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public DateTime Start { get; set; }

        public int DurationSeconds { get; set; }

        public int ScheduledDurationSeconds { get; set; }

        public String Type { get; set; }
        public String MeetingType { get; set; }

        public int NumberOfParticipants { get; set; }

        public int ScheduledNumberOfParticipants { get; set; }

        public bool IsStarted { get; set; }

        public bool IsStartedOnMCU { get; set; }

        public bool IsLocked { get; set; }

        public bool SupportsLockingControl { get; set; }

        public bool SupportsMicControl { get; set; }

        public bool SupportsSpeakerControl { get; set; }

        public bool SupportsCamControl { get; set; }

        public DateTime? ExtendedEndTime { get; set; }

        public int ExtendedMinutes { get; set; }

        public bool ShowWarning { get; set; }

        public string NodeOverride { get; set; }

        public bool SupportsDialOutBandwidth { get; set; }

        public List<DropdownItem> AvailableDialOutNodes { get; } = new List<DropdownItem>();

        public List<DropdownItem> AvailableDialOutProtocols { get; } = new List<DropdownItem>();

        public List<DropdownItem> AvailableLayouts { get; set; } = new List<DropdownItem>();
        public string Layout { get; set; }


        public string CoremeetingType { get; set; }
        public string CoremeetingName { get; set; }

        /// <summary>
        /// Copies live state from the conference; conference, its Participants and its option
        /// collections are read without checks, so none of them may be null.
        /// </summary>
        private void PopulateConferenceViewModel(Conference conference)
        {
            Id = conference.Id;
            Name = conference.Name;
            Start = conference.Start;
            DurationSeconds = conference.GetCalculatedDurationSeconds();
            // Anything built from a Conference is treated as running, whatever its scheduled
            // state.
            IsStarted = true;
            IsStartedOnMCU = conference.IsMCUMeeting;
            SupportsMicControl = conference.SupportsMicControl;
            SupportsCamControl = conference.SupportsCamControl;
            SupportsSpeakerControl = conference.SupportsSpeakerControl;
            IsLocked = conference.IsLocked;
            SupportsLockingControl = conference.SupportsLockingControl;
            SupportsDialOutBandwidth = conference.SupportsDialOutBandwidth;
            // The list is getter-only and starts empty, so this appends; each key/value pair
            // becomes a DropdownItem with the key as Id and the value as Name.
            AvailableDialOutNodes.AddRange(conference.AvailableDialOutNodes.Select(x => new DropdownItem { Id = x.Key, Name = x.Value }));
            AvailableDialOutProtocols.AddRange(conference.AvailableDialOutProtocols.Select(x => new DropdownItem { Id = x.Key, Name = x.Value }));
            NodeOverride = conference.NodeOverride;
            // Counts the participants present right now; the scheduled count is set only by the
            // constructors that take a meeting.
            NumberOfParticipants = conference.Participants.Count;
            AvailableLayouts.AddRange(conference.AvailableLayouts.Select(x => new DropdownItem { Id = x.Key, Name = x.Value }));
            Layout = conference.Layout;

            // Ad-hoc conferences take their type from McuName, e.g. McuName "A" gives Type "Ad-Hoc
            // / A" and MeetingType "A".
            if (!conference.IsScheduledMeeting)
            {
                Type = "Ad-Hoc / " + conference.McuName;
                MeetingType = conference.McuName;
            }
            else
            {
                if (conference.ScheduledMeeting != null)
                {
                    // ShowWarning is only raised here, never cleared, so it stays false unless
                    // some resource carries WarningOnOBTP.
                    if (conference.ScheduledMeeting.Resources != null && conference.ScheduledMeeting.Resources.Exists(r => r.ResourceWarnings.WarningOnOBTP))
                        ShowWarning = true;
                }

                // With a null ScheduledMeeting this does nothing, leaving Type and MeetingType
                // null for a scheduled conference.
                SetType_andEntrypointinfo(conference.ScheduledMeeting);
            }
        }

        /// <summary>
        /// Builds Type as "Scheduled / " plus the meeting type text and stores that same text in
        /// MeetingType, CoremeetingName and CoremeetingType; a null meeting leaves all four
        /// untouched.
        /// </summary>
        private void SetType_andEntrypointinfo(SynergyControlMeeting meeting) 
        {
            if (meeting != null)
            {
                CoremeetingName = meeting.MeetingType.ToString();
                Type = "Scheduled / " + CoremeetingName;
                MeetingType = meeting.MeetingType.ToString();
                CoremeetingType = meeting.MeetingType.ToString();
            }
        }

        public ConferenceViewModel(Conference conference)
        {
            PopulateConferenceViewModel(conference);
        }

        public ConferenceViewModel(Conference conference, SynergyControlMeeting meeting)
        {
            PopulateConferenceViewModel(conference);
            // Scheduled figures fall back to zero when no meeting is given, while the live values
            // copied above stay as they are.
            ScheduledNumberOfParticipants = meeting != null ? meeting.Invitees.Count : 0;

            // Whole seconds between the scheduled start and end, e.g. a meeting from 10:00 to
            // 11:30 gives 5400; the cast drops any fraction.
            ScheduledDurationSeconds = meeting != null ? (int)(meeting.EndTime - meeting.StartTime).TotalSeconds : 0;
            // Overwrites whatever the populate step derived from the conference's own
            // ScheduledMeeting, so only this meeting's resources decide the warning.
            ShowWarning = meeting != null && meeting.Resources != null && meeting.Resources.Exists(r => r.ResourceWarnings.WarningOnOBTP) ? true : false;
            Name = meeting != null && !string.IsNullOrEmpty(meeting.Subject) ? meeting.Subject : Name;
            // Minutes the end was pushed out, truncated toward zero: an end at 11:00 extended to
            // 11:45 gives 45, and an extended end equal to the end gives 0.
            ExtendedMinutes = meeting != null ? (int)(meeting.ExtendedEndTime - meeting.EndTime).TotalMinutes : 0;
        }

        /// <summary>
        /// Builds an entry for a meeting that has not started, so live-only fields such as
        /// NumberOfParticipants, DurationSeconds and the dropdown lists keep their defaults;
        /// meeting must be non-null because its Id is read first.
        /// </summary>
        public ConferenceViewModel(SynergyControlMeeting meeting, string nodeOverride)
        {
            Id = meeting.Id;
            Name = meeting.Subject;
            Start = meeting.StartTime;
            ScheduledDurationSeconds = (int)(meeting.EndTime - meeting.StartTime).TotalSeconds;
            IsStarted = false;
            ScheduledNumberOfParticipants = meeting.Invitees.Count;
            NodeOverride = nodeOverride;
            ExtendedEndTime = meeting.ExtendedEndTime;
            ShowWarning = meeting != null && meeting.Resources != null && meeting.Resources.Exists(r => r.ResourceWarnings.WarningOnOBTP) ? true : false;
            ExtendedMinutes = meeting != null ? (int)(meeting.ExtendedEndTime - meeting.EndTime).TotalMinutes : 0;
            SetType_andEntrypointinfo(meeting);
        }
    }
}
