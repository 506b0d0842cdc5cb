/*
 * Holds the filters for a custom view of meetings. Subject, owner, dial-in URI and meeting type
 * are plain text. Invitees, participants, domains, rooms and warning types are string lists. A
 * MeetingTiming window converts both of its ends to UTC on assignment. The full constructor copies
 * each list argument into its own list and parses the two date strings through MeetingTiming.
 */
using System;
using System.Collections.Generic;

namespace DorviLia.ConferenceControl.Models
{
    public class CustomViewCriteria
    {
        public string MeetingOwner { get; set; }
        public string MeetingSubject { get; set; }
        public MeetingTiming MeetingTiming { get; set; }
        public List<string> Invitees { get; set; } = new List<string>();
        public List<string> WarningTypes { get; set; } = new List<string>();
        public List<string> Participants { get; set; } = new List<string>();
        public List<string> Domains { get; set; } = new List<string>();
        public List<string> Rooms { get; set; } = new List<string>();
        public string DialInUri { get; set; }
        public string MeetingType { get; set; }
        /// <summary>
        /// Each list argument is copied element by element, so later changes to the caller's lists
        /// don't reach this object; a null list makes AddRange throw ArgumentNullException.
        /// </summary>
        public CustomViewCriteria(string meetingSubject, string meetingOwner, string dialInUri, string meetingType, List<string> invitees ,List<string> participants, List<string> domains, List<string> rooms,string fromDate, string toDate,List<string> warningtypes)
        {
            MeetingSubject = meetingSubject;
            MeetingOwner = meetingOwner;
            DialInUri = dialInUri;
            Invitees.AddRange(invitees);
            Participants.AddRange(participants);
            Domains.AddRange(domains);
            Rooms.AddRange(rooms);
            MeetingTiming = new MeetingTiming(fromDate, toDate);
            MeetingType = meetingType;
            WarningTypes.AddRange(warningtypes);
        }
        public CustomViewCriteria() { }
        public CustomViewCriteria(List<string> filterDomains)
        {
            Domains.AddRange(filterDomains);
        }
    }
    public class MeetingTiming
    {
        private DateTime _start;
        private DateTime _end;

        public DateTime FromDate
        {
            get { return _start; }
            // A value whose Kind isn't Utc goes through ToUniversalTime, which treats Unspecified
            // like Local; e.g. a Local 10:00 on a UTC+2 machine is stored as 08:00.
            set { _start = value.Kind != DateTimeKind.Utc ? value.ToUniversalTime() : value; }
        }
        public DateTime ToDate
        {
            get { return _end; }
            set { _end = value.Kind != DateTimeKind.Utc ? value.ToUniversalTime() : value; }
        }
        /// <summary>
        /// Strings without an offset are read as UTC and strings with one are shifted to UTC, so
        /// "10:00+02:00" yields 08:00 with Kind Utc and the setters keep it as is; the current
        /// culture governs parsing, and a malformed string throws FormatException.
        /// </summary>
        public MeetingTiming(string fromDate, string toDate)
        {
            FromDate = DateTime.Parse(fromDate, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
            ToDate = DateTime.Parse(toDate, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
        }
        public MeetingTiming() { }
    }
}
