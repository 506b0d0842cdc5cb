/*
 * Holds the tracked state of one call, with identifiers, timestamps and caller details, and
 * derives a coarse CallState from the State string and the hangup flag.
 */
using System;

namespace DorviLia.Appliance.Core.Library.Models
{
	public class CallMonitorDataClass
	{
		public string? DisplayName { get; set; }
		public string? MeetingURL { get; set; }
		public string? HostName { get; set; }
        public string? GatewayCallId { get; set; }
		public string? State { get; set; }
		public string[]? StateHistory { get; set; }
		public string? MeetingType { get; set; }
		public bool HangupPressed { get; set; }
		public DateTime CreatedAt { get; set; }
		public DateTime ModifiedAt { get; set; }
		public DateTimeOffset TimeStamp { get; set; }
		public string? GatewayCallActivityID { get; set; }
		public string? CallerDeviceVendor { get; set; }
		public bool CallerSupportsSipRefer { get; set; }
		public string? TenantId { get; set; }
		public string? MeetingPlatformOrganizerId { get; set; }
		public string? MeetingPlatformTenantId { get; set; }
		public CallState CallState
		{
			get
			{
				// Hangup wins over State, so HangupPressed true with State
				// "ConnectedToMeetingService" gives End. Any other State, including null, gives
				// Connecting when hangup was not pressed.
				return this != null && (HangupPressed || State == "DisconnectedFromMeetingService") ? CallState.End :
					   this != null && State == "ConnectedToMeetingService" ? CallState.Active :
																												 CallState.Connecting;
			}
		}
		
	}
}
