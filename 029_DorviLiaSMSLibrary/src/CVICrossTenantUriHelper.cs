/*
 * Builds a cross-tenant interop dial URI for Teams-type meetings that have no conferencing URI of
 * their own, using the meeting ID, password and tenant domain. Both public overloads pull the ID
 * and password from their input and pass them to the private overload, which applies the shared
 * checks and formats the result. Any missing piece yields null rather than an exception.
 */
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library;

public static class CVICrossTenantUriHelper
{
    public static string? GenerateUri(Meeting meeting, string tenantDomain)
    {
        MatchingresultItem? primary = meeting.Matchingresult?.MatchingResults_primary;
        if (primary == null)
            return null;

        // A meeting that already has a conferencing URI needs no generated one.
        if (!string.IsNullOrEmpty(primary.VideoconferenceUri))
            return null;

        string meetingId = primary.MeetingId;
        string meetingPassword = primary.MeetingPassword;
        return GenerateUri(meetingId, meetingPassword, tenantDomain, primary.Basicmeetingtype);
    }

    public static string? GenerateUri(ScheduledMeeting scheduledMeeting, string tenantDomain)
    {
        if (!string.IsNullOrEmpty(scheduledMeeting.URI))
            return null;

        MatchingresultItem? primary = scheduledMeeting.meeting.Matchingresult?.MatchingResults_primary;

        // The primary matching result wins, with the core meeting's entry point as the fallback
        // for each value on its own, so the ID and password can come from different sources.
        string? meetingId = primary?.MeetingId
            ?? scheduledMeeting.CoreMeeting?.MeetingEntrypoint?.MeetingId;
        string? meetingPassword = primary?.MeetingPassword
            ?? scheduledMeeting.CoreMeeting?.MeetingEntrypoint?.MeetingPassword;

        return GenerateUri(meetingId, meetingPassword, tenantDomain, scheduledMeeting.BasicMeetingType);
    }

    private static string? GenerateUri(string? meetingId, string? meetingPassword, string tenantDomain, Basicmeetingtype.BasicmeetingtypeEnum meetingType)
    {
        if (!ConnectMeetingTypeIdentifier.IsTeamsMeeting(meetingType)
            || string.IsNullOrEmpty(tenantDomain)
            || string.IsNullOrEmpty(meetingId)
            || string.IsNullOrEmpty(meetingPassword))
        {
            return null;
        }

        return $"1&{meetingId}&{meetingPassword}&{tenantDomain}@m.webex.com";
    }
}
