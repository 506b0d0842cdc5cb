using System.ComponentModel;

namespace DorviLia.SMS.Library
{
	/// <summary>
	/// Connected is 0, so a default value reads as Connected, not Idle.
	/// </summary>
	public enum ScheduledParticipantStateEnum
	{
		[Description("Connected")]
		Connected = 0,
		[Description("Disconnected")]
		Disconnected = 1,
		[Description("Connecting")]
		Connecting = 2,
		[Description("Ignored")]
		Ignored = 3,
		[Description("Aborted")]
		Aborted = 4,
		[Description("Idle")]
		Idle = 5,

		// The names 018's dial-out uses. A new dial info starts Disconnected, which is the state
		// dial-out picks up; a bridge that cannot tell or a failed dial gives Aborted.
		NOT_STARTED = Disconnected,
		NotConnected = Disconnected,
		DIALOUT_IN_PROGRESS = Connecting,
		DIALIN_CONNECTED = Connected,
		DIALOUT_FAILED = Aborted,
		UNKNOWN = Aborted
	}
}
