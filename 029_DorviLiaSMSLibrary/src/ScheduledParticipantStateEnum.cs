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
		Idle = 5
	}
}
