/*
 * Holds one meeting message with its identifiers, room and recipient addresses, message type,
 * sender and from addresses, subject, recurrence flag and start and end times; the recipient list
 * starts empty.
 */
using System;
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.Models
{
	public class GraphMessage
	{
		public string? Id { get; set; }
		public string? CleanGlobalObjectId { get; set; }
		public string? RoomAddress { get; set; }
		public List<string>? ToAddresses { get; set; } = new List<string>();
		public string? MeetingMessageType { get; set; }
		public string? Subject { get; set; }
		public bool IsRecurring { get; set; }
		public string? SenderAddress { get; set; }
		public string? FromAddress { get; set; }
		public DateTime StartTime { get; set; }
		public DateTime EndTime { get; set; }
	}
}
