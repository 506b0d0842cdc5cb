/*
 * Which meeting insert is preferred; zero, None, is the default.
 */
namespace DorviLia.SMS.Library
{
	public enum PreferredMeetingInsert
	{
		None = 0,
		CiscoMeet = 1,
		CiscoWebex = 2,
		MicrosoftTeams = 3,
		VMRPool = 4
	}
}
