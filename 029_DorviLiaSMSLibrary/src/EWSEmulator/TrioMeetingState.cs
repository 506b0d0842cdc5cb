/*
 * Three states for a Trio meeting: kept, set to the past, or deleted.
 */
namespace DorviLia.SMS.Library.EWSEmulator
{
	public enum TrioMeetingState
	{
		Ok,
		SetToThePast,
		Delete
	}
}
