/*
 * Outcome of a room presence analysis; the default value is Inconclusive.
 */
namespace DorviLia.SMS.Library
{
	public enum AnalyzeResult
	{
		Inconclusive = 0,
		PresenceDetected = 1,
		EmptyRoomDetected = 2
	}
}
