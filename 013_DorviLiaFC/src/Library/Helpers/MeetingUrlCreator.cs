/*
 * Builds a join URL for Teams, personal Teams, Google Meet or Zoom from a meeting type, id and
 * password, unless a URL is already given.
 */
namespace DorviLia.FC.Library.Helpers;

public static class MeetingUrlCreator
{
	private const string TeamsUrlBase = "https://teams.microsoft.com/v2/?meetingjoin=true#/meet/";
	private const string TeamsPersonalUrlBase = "https://teams.live.com/meet/";
	private const string GoogleMeetUrlBase = "https://meet.google.com/";
	private const string ZoomUrlBase = "https://us04web.zoom.us/j/";

	public static string CreateUrlBasedOnMeetingTypeOnlyIfUrlIsMissing(string meetingType, string meetingId, string meetingPassword, string meetingUrl)
	{
		// A non-blank URL is returned as is, even when the meeting type is unknown.
		if (!string.IsNullOrWhiteSpace(meetingUrl)) return meetingUrl;
		return CreateUrlBasedOnMeetingType(meetingType, meetingId, meetingPassword);
	}

	public static string CreateUrlBasedOnMeetingType(string meetingType, string meetingId, string meetingPassword)
	{
		// Spaces are stripped, so "123 456 789" becomes "123456789". A null id stays null, and
		// concatenation then treats it as empty.
		meetingId = meetingId?.Replace(" ", "");
		if ("Teams" == meetingType)
		{
			return CreateTeamsUrl(TeamsUrlBase, meetingId, meetingPassword);
		}
		else if ("TeamsPersonal" == meetingType)
		{
			return CreateTeamsUrl(TeamsPersonalUrlBase, meetingId, meetingPassword);
		}
		else if ("GoogleMeet" == meetingType)
		{
			return CreateGoogleMeetUrl(meetingId);
		}
		else if ("Zoom" == meetingType)
		{
			return CreateZoomUrl(meetingId, meetingPassword);
		}
		// Type matching is exact and case-sensitive. Any other or null type returns null.
		return null;
	}

	private static string Escape_IfHasValue(string parameterValue)
	{
		// A null or empty password passes through unchanged, so the Teams URL ends with "?p=".
		if (string.IsNullOrEmpty(parameterValue)) return parameterValue;
		return Uri.EscapeDataString(parameterValue);
	}

	private static string CreateGoogleMeetUrl(string meetingId)
	{
		return GoogleMeetUrlBase + meetingId;
	}

	private static string CreateTeamsUrl(string urlBase, string meetingId, string meetingPassword)
	{
		// Only the password is percent-escaped. The meeting id is appended raw.
		return urlBase + meetingId + "?p=" + Escape_IfHasValue(meetingPassword);
	}

	private static string CreateZoomUrl(string meetingId, string meetingPassword)
	{
		return ZoomUrlBase + meetingId;
	}
}
