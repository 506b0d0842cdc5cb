/*
 * Participant meeting change kinds; Description attributes hold display text.
 */
using System.ComponentModel;

namespace DorviLia.SMS.Library
{
	public enum ParticipantMeetingOperationEnum
	{
		[Description("Add")]
		Add = 0,
		[Description("Update")]
		Update = 1,
		[Description("Delete")]
		Delete = 2
	}
}
