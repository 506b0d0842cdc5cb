namespace DorviLia.Core.Library.Models.API.Meeting;

/// <summary>
/// Payload of the extend-meeting and max-extension-time jobs; the latter reads only MeetingId.
/// </summary>
public class ExtendMeetingPayload
{
    public string MeetingId { get; set; } = string.Empty;
    public int Minutes { get; set; }
}

/// <summary>
/// Result of the extend-meeting and max-extension-time jobs, in minutes; null when unknown.
/// </summary>
public class ExtendMeetingResponse
{
    public string Message { get; set; } = string.Empty;
    public int? MinutesUntilNextMeeting { get; set; }
    public int? MaxExtensionTime { get; set; }
}

public class ShareMeetingDetailsPayload
{
    public string MeetingId { get; set; } = string.Empty;
    public string OrganizerUsername { get; set; } = string.Empty;
    public List<string> InvitedParticipants { get; set; } = new();
}

public class ShareMeetingDetailsResponse
{
    public string Message { get; set; } = string.Empty;
}
