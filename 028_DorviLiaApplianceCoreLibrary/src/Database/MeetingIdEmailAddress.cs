using DorviLia.Appliance.Core.Library.Models;

namespace DorviLia.Appliance.Core.Library.Database;

/// <summary>
/// Pairs a forwarded meeting with the address that forwarded it.
/// </summary>
public class MeetingIdEmailAddress
{
    public ForwardedMeeting ForwardedMeeting { get; set; }

    /// <summary>
    /// Email address used as ForwardedBy. This is the address used when adding the DorviLia service to the room's agenda.
    /// </summary>
    public string? ForwardedByAddress { get; set; }
}
