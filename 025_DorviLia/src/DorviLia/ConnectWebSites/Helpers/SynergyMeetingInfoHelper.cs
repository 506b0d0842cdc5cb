/*
 * Turns calendar meetings into matched meeting records by copying their calendar fields and, when
 * the matching engine recognises the meeting body, adding the detected meeting type, URL, IDs and
 * passwords. CreateFromMeetings calls CreateFromMeeting for each item, and CreateFromMeeting calls
 * TryMatch on the body text. Failures at either level are logged as warnings and produce null, so
 * one bad meeting is dropped instead of aborting the batch.
 */
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.ConnectWebSites.Models;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConnectWebSites.Helpers;

/// <summary>
/// Helper class to handle creation of <see cref="SynergyMeetingInfoMatched"/> objects from different inputs.
/// </summary>
public class SynergyMeetingInfoHelper
{
    private readonly IMatchingEngine _matchingEngine;
    private readonly ILogger<SynergyMeetingInfoHelper> _logger;

    /// <inheritdoc />
    public SynergyMeetingInfoHelper(IMatchingEngine matchingEngine, ILogger<SynergyMeetingInfoHelper> logger)
    {
        _matchingEngine = matchingEngine;
        _logger = logger;
    }

    /// <summary>
    /// Create a list of <see cref="SynergyMeetingInfoMatched"/> from a list of <see cref="DorviliaCalendarMeetingInfo"/>.
    /// </summary>
    /// <param name="meetings">The meetings.</param>
    /// <returns></returns>
    public List<SynergyMeetingInfoMatched> CreateFromMeetings(List<DorviliaCalendarMeetingInfo> meetings)
    {
        var meetingInfos = new List<SynergyMeetingInfoMatched>();
        // Input order is kept, but the result can be shorter than the input because meetings that
        // yield null are left out.
        foreach (var meeting in meetings)
        {
            var meetingInfo = CreateFromMeeting(meeting);
            if (meetingInfo != null) meetingInfos.Add(meetingInfo);
        }
        return meetingInfos;
    }

    /// <summary>
    /// Creates a <see cref="SynergyMeetingInfoMatched"/> from a <see cref="DorviliaCalendarMeetingInfo"/>.
    /// </summary>
    /// <param name="meeting">The meeting.</param>
    /// <returns></returns>
    public SynergyMeetingInfoMatched? CreateFromMeeting(DorviliaCalendarMeetingInfo meeting)
    {
        try
        {
            if (meeting == null) return null;

            // The calendar fields are set before matching, so a meeting whose body does not match
            // still comes back with subject, times, location, organizer and participants, only
            // without meeting-type or conference details.
            var info = new SynergyMeetingInfoMatched
            {
                Subject = meeting.Subject,
                TimeStart = meeting.Start,
                TimeEnd = meeting.End,
                Location = meeting.Location,
                OrganizerName = meeting.OrganizerName,
                OrganizerEmail = meeting.OrganizerEmail,
                Participants = meeting.Participants
            };

            var matchingInfo = TryMatch(meeting.Body);
            if (matchingInfo != null)
            {
                info.MeetingTypeSuite = matchingInfo.Basicmeetingtype;
                // The Connect meeting type is derived from the engine's basic type, not matched
                // separately, so the two type fields agree for a matched meeting.
                info.MeetingTypeConnect = ConnectMeetingTypeIdentifier.FromBasicMeetingType(matchingInfo.Basicmeetingtype);
                info.MeetingUrl = matchingInfo.MeetingUrl;
                info.MeetingId = matchingInfo.MeetingId;
                info.MeetingPassword = matchingInfo.MeetingPassword;
                info.VideoConferenceUri = matchingInfo.VideoconferenceUri;
                info.VideoConferenceId = matchingInfo.VideoConferenceId;
                info.VideoConferencePassword = matchingInfo.VideoConferencePassword;
            }

            return info;
        }
        catch (Exception ex)
        {
            _logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to match meeting info.");
            return null;
        }
    }

    private MatchingresultItem? TryMatch(string content)
    {
        try
        {
            // Empty or whitespace-only bodies skip the engine entirely and count as no match.
            if (string.IsNullOrWhiteSpace(content))
                return null;

            return _matchingEngine.MatchFromText(content);
        }
        catch (Exception ex)
        {
            _logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to match content for meeting with content length '{content?.Length}'.");
            return null;
        }
    }
}
