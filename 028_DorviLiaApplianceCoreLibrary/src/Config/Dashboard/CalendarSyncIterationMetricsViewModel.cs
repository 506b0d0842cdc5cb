/*
 * Wraps calendar sync iteration metrics for display, passing through the counters and adding a
 * duration in whole seconds.
 */
namespace DorviLia.Appliance.Core.Library.Config.Dashboard;

public class CalendarSyncIterationMetricsViewModel
{
    private readonly CalendarSyncIterationMetrics _dtoModel;
    private int _duration;

    public CalendarSyncIterationMetricsViewModel(CalendarSyncIterationMetrics dtoModel)
    {
        _dtoModel = dtoModel;

        var endTime = _dtoModel.EndTime ?? DateTimeOffset.UtcNow;

        // Duration is fixed at construction, and a missing EndTime counts as now. The value is
        // truncated, so a 90.7-second run shows 90.
        _duration = (int)(endTime - _dtoModel.StartTime).TotalSeconds;
    }

    /// <summary>
    /// Leaves _dtoModel null, so every getter except Duration dereferences null. Duration returns
    /// 0.
    /// </summary>
    public CalendarSyncIterationMetricsViewModel()
    {
    }

    public string Id => _dtoModel.Id;

    public DateTimeOffset StartTime => _dtoModel.StartTime;

    public DateTimeOffset? EndTime => _dtoModel.EndTime;

    public int TotalCalendars => _dtoModel.TotalCalendars;

    public int ProcessedCalendars => _dtoModel.ProcessedCalendars;

    public int ProcessedMeetings => _dtoModel.ProcessedMeetings;

    public int CalendarApiErrors => _dtoModel.CalendarApiErrors;

    public int CalendarApiSuccesses => _dtoModel.CalendarApiSuccesses;

    public int? Duration => _duration;
}
