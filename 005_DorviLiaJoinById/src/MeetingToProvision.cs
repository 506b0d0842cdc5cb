/*
 * Plain data carrier for one queued meeting: its identifiers, password, URL, type and start time.
 */
namespace DorviLia.JoinById;

public class MeetingToProvision
{
    public string MeetingId { get; set; }

    public string MeetingPassword { get; set; }

    public string MeetingUrl { get; set; }

    public string MeetingType { get; set; }

    public DateTimeOffset StartTime { get; set; }
}
