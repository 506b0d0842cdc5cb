/*
 * Shows four reorderable, resizable tiles that summarise calendar sync iterations. The first two
 * tiles show the calendars synced and new meetings processed, both taken from the last completed
 * iteration. The other two show the average duration of completed iterations and the success rate.
 * OnParametersSet works out these values and stores them in fields that BuildRenderTree reads. An
 * iteration counts as completed when its EndTime is set, and the order of the list decides which
 * one is last.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using DorviLia.ConfigV2.Helpers;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Dashboard.Shared;

[Authorize(Policy = "ConfigAccess")]
public class CalendarSyncTiles : ComponentBase
{
    // Fields
    private CalendarSyncIterationMetricsViewModel? _lastCompletedIterationMetrics;
    private TimeSpan? _avgCalendarSyncDuration;
    private string? _calendarSyncSuccessRate;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<TelerikTileLayout>(0);
        __builder.AddComponentParameter(1, "Columns", 4);
        __builder.AddComponentParameter(2, "ColumnWidth", "25%");
        __builder.AddComponentParameter(3, "RowHeight", "100px");
        __builder.AddComponentParameter(4, "Reorderable", true);
        __builder.AddComponentParameter(5, "Resizable", true);
        __builder.AddAttribute(6, "TileLayoutItems", (RenderFragment)((__builder) =>
        {
            __builder.OpenComponent<TileLayoutItem>(7);
            __builder.AddAttribute(8, "HeaderTemplate", (RenderFragment)((__builder) =>
            {
                __builder.AddMarkupContent(9, "<div class=\"k-card-title k-text-ellipsis\">Calendars Synced</div>");
            }));
            __builder.AddAttribute(10, "Content", (RenderFragment)((__builder) =>
            {
                __builder.OpenElement(11, "b");
                __builder.AddContent(12, _lastCompletedIterationMetrics?.TotalCalendars);
                __builder.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(13, "\n    ");
            __builder.OpenComponent<TileLayoutItem>(14);
            __builder.AddAttribute(15, "HeaderTemplate", (RenderFragment)((__builder) =>
            {
                __builder.AddMarkupContent(16, "<div class=\"k-card-title k-text-ellipsis\">New Meetings Processed</div>");
            }));
            __builder.AddAttribute(17, "Content", (RenderFragment)((__builder) =>
            {
                __builder.OpenElement(18, "b");
                __builder.AddContent(19, _lastCompletedIterationMetrics?.ProcessedMeetings);
                __builder.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(20, "\n    ");
            __builder.OpenComponent<TileLayoutItem>(21);
            __builder.AddAttribute(22, "HeaderTemplate", (RenderFragment)((__builder) =>
            {
                __builder.AddMarkupContent(23, "<div class=\"k-card-title k-text-ellipsis\">Calendar Sync Avg Duration</div>");
            }));
            __builder.AddAttribute(24, "Content", (RenderFragment)((__builder) =>
            {
                __builder.OpenElement(25, "b");
                // The duration is rendered with TimeSpan's default text, for example 00:02:05.
                __builder.AddContent(26, _avgCalendarSyncDuration);
                __builder.CloseElement();
            }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(27, "\n    ");
            __builder.OpenComponent<TileLayoutItem>(28);
            __builder.AddAttribute(29, "HeaderTemplate", (RenderFragment)((__builder) =>
            {
                __builder.AddMarkupContent(30, "<div class=\"k-card-title k-text-ellipsis\">Calendar Sync Success Rate</div>");
            }));
            __builder.AddAttribute(31, "Content", (RenderFragment)((__builder) =>
            {
                __builder.OpenElement(32, "b");
                // A NaN success rate arrives here as an empty string, which leaves the tile blank.
                __builder.AddContent(33, _calendarSyncSuccessRate);
                __builder.CloseElement();
            }));
            __builder.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    [Parameter]
    public required List<CalendarSyncIterationMetricsViewModel> Data { get; set; }

    protected override void OnParametersSet()
    {
        // CalculateAvgCalendarSyncDuration also sets _lastCompletedIterationMetrics, and
        // SetLastCompletedIterationMetrics runs after it. Both take the last item whose EndTime is
        // set, so they agree.
        CalculateSuccessRate();
        CalculateAvgCalendarSyncDuration();
        SetLastCompletedIterationMetrics();
    }

    private void SetLastCompletedIterationMetrics()
    {
        // A null Data list yields null through ?., which leaves the field null.
        _lastCompletedIterationMetrics = Data?.LastOrDefault(x => x.EndTime != null);
    }

    private void CalculateAvgCalendarSyncDuration()
    {
        var completedIterations = Data?.Where(x=>x.EndTime != null).ToList();

        // With no completed iteration, or a null list, the method returns early and leaves both
        // fields as they were.
        if (completedIterations == null || !completedIterations.Any()) return;

        // The cast to long drops the fraction. For example, durations of 10 and 15 average 12.5,
        // which becomes 12 and a TimeSpan of 00:00:12.
        var seconds = (long?)completedIterations.Average(x => x.Duration);

        // An average that comes back null leaves the previous duration in place.
        if (seconds != null)
        {
            _avgCalendarSyncDuration = TimeSpan.FromSeconds((long)seconds);
        }

        _lastCompletedIterationMetrics = completedIterations.LastOrDefault();
    }

    private void CalculateSuccessRate()
    {
        var successRate = DashboardDataHelper.CalculateSuccessRate(Data);

        // NaN becomes an empty string. Otherwise up to two decimals are kept and trailing zeros
        // are dropped, so 97.456 becomes "97.46 %" and 100 becomes "100 %".
        _calendarSyncSuccessRate = double.IsNaN(successRate) ? "" : $"{successRate:0.##} %";
    }
}
