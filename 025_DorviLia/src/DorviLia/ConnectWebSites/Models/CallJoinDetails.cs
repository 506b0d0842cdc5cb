/*
 * Copies a matched meeting's connection fields and a call id into one flat object, which
 * CallJoinDetailsPublisher wraps in a message and routes using CallId.
 */
namespace DorviLia.ConnectWebSites.Models;

public class CallJoinDetails
{
    /// <summary>
    /// MeetingType is read from the meeting's MeetingTypeConnect property, and the other meeting
    /// fields map one to one by name. The values are read once, so later reassignments on the
    /// meeting object are not seen here.
    /// </summary>
    public CallJoinDetails(SynergyMeetingInfoMatched meeting, string callId)
    {
        MeetingType = meeting.MeetingTypeConnect;
        MeetingUrl = meeting.MeetingUrl;
        MeetingId = meeting.MeetingId;
        MeetingPassword = meeting.MeetingPassword;
        VideoConferenceUri = meeting.VideoConferenceUri;
        VideoConferenceId = meeting.VideoConferenceId;
        VideoConferencePassword = meeting.VideoConferencePassword;
        CallId = callId;
    }

    public string MeetingType { get; set; }

    public string MeetingUrl { get; set; }

    public string MeetingId { get; set; }

    public string MeetingPassword { get; set; }

    public string VideoConferenceUri { get; set; }

    public string VideoConferenceId { get; set; }

    public string VideoConferencePassword { get; set; }

    public string CallId { get; set; }
}
