using System;

namespace DorviLia.FC.Library
{
	/// <summary>
	/// Cache object, contains the information needed to determine if a call's state has not been updated for a while, meaning the call is dead.
	/// Call cache should hold a ConcurrentDictionary of CallInfo's, where key is GatewayCallId.
	/// </summary>
	public class MonitoredCallsession
	{
		public string GatewayCallActivityID { get; set; }
		/// <summary>
		/// Stays DateTimeOffset.MinValue until a heartbeat or a database load sets it.
		/// </summary>
		public DateTimeOffset TimeLastActive { get; set; }
		public DateTimeOffset? TimeFirstHeartbeatReceived { get; set; }
		public string MeetingUrl { get; set; }

		/// <summary>
		/// Starts empty. Sessions loaded from the database set it to null instead.
		/// </summary>
		public string[] StateHistory { get; set; } = Array.Empty<string>();
		public bool HangupPressed { get; set; }
		public bool DisconnectedFromMeetingService { get; set; }
	}
}
