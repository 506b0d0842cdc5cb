/*
 * States of a scheduled meeting, numbered 0 to 5 with Pending as the default; Description
 * attributes hold display names.
 */
using System.ComponentModel;

namespace DorviLia.SMS.Library
{
	public enum ScheduledMeetingStateEnum
	{
		[Description("Pending")]
		Pending = 0,
		[Description("Starting")]
		Starting = 1,
		[Description("Started")]
		Started = 2,
		[Description("Failed")]
		Failed = 3,
		[Description("Ended")]
		Ended = 4,
		[Description("Cancelled")]
		Cancelled = 5
	}
}
