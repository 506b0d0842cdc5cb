/*
 * Stores how long join-by-ID processing took for one meeting.
 */
namespace DorviLia.Appliance.Core.Library.Config.Dashboard;

public class MeetingJbidProcessingTime
{
    public string? MeetingId { get; set; }

    public TimeSpan JbidProcessingTime { get; set; }

    public DateTimeOffset ModifiedAt { get; set; }
}
