/*
 * Plain data holder for one calendar meeting; Participants uses Microsoft Graph's Attendee type
 * and starts empty, not null.
 */
using Microsoft.Graph.Models;

namespace DorviLia.ConnectWebSites.Models;

public class DorviliaCalendarMeetingInfo
{
    public string? Subject { get; set; }

    public string? Body { get; set; }

    public DateTimeOffset? Start { get; set; }

    public DateTimeOffset? End { get; set; }

    public string? Location { get; set; }

    public string? OrganizerName { get; set; }

    public string? OrganizerEmail { get; set; }

    public List<Attendee> Participants { get; set; } = [];

    public string? ImageSource { get; set; }
}
