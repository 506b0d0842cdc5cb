/*
 * Records counters and start and end times for one calendar sync iteration of an application.
 */
namespace DorviLia.Appliance.Core.Library.Config.Dashboard;

public class CalendarSyncIterationMetrics
{
    public required string Application { get; set; }

    public DateTimeOffset StartTime { get; set; }

    public DateTimeOffset? EndTime { get; set; }

    public int TotalCalendars { get; set; }

    public int ProcessedCalendars { get; set; }

    public int ProcessedMeetings { get; set; }

    public int CalendarApiErrors { get; set; }

    public int CalendarApiSuccesses { get; set; }

    /// <summary>
    /// A new GUID is created once per instance. The property has no setter, so the value cannot be
    /// assigned afterwards.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString();
}
