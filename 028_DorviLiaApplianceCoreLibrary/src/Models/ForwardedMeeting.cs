/*
 * Records a meeting request seen for a room: its identifiers, time span, organizer, whether it was
 * forwarded and the response, plus a list of forwarding addresses that starts empty.
 */
using System;
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.Models
{
	public class ForwardedMeeting
	{
		public int Id { get; set; }
		public string? CleanGlobalObjectId { get; set; }
		public string? ScheduledMeetingId { get; set; }
		public string? Subject { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
		public string? RoomAddress { get; set; }
		public string? OrganizerAddress { get; set; }
		public bool WasForwarded { get; set; }
		public string? Response { get; set; }
		public List<string> ForwardedByAddresses { get; set; } = new List<string>();
	}
}
