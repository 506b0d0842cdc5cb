using DorviLia.Appliance.Core.Library.Config.Dashboard;

namespace DorviLia.ConfigV2.Helpers;

/// <summary>
/// Helper class for Dashboard data calculations.
/// </summary>
public class DashboardDataHelper
{
    /// <summary>
    /// Calculates the calendar sync success rate across all completed iterations.
    /// Success rate = (null error calendars + successful calendars) / TotalCalendars
    /// </summary>
    public static double CalculateSuccessRate(List<CalendarSyncIterationMetricsViewModel> calendarSyncIterations)
    {
        // Iterations without an EndTime are still running and are left out. A null list stays null
        // through ?. and is handled below.
        var completedIterations = calendarSyncIterations
            ?.Where(x => x.EndTime.HasValue)
            .ToList();

        if (completedIterations == null || !completedIterations.Any())
        {
            // NaN means "no data", so callers can tell it apart from a real 0%.
            return double.NaN;
        }

        // Success count: successful calendars
        var successCount = completedIterations.Sum(x => x.CalendarApiSuccesses);

        // Total attempted: successful + errored
        var totalAttempted = completedIterations.Sum(x => x.CalendarApiSuccesses + x.CalendarApiErrors);

        if (totalAttempted == 0)
        {
            // No API calls attempted
            return double.NaN;
        }

        // Add count of null error calendars (they're not attempted but still successful)
        var nullErrorCount = completedIterations.Sum(x => x.TotalCalendars) - totalAttempted;

        // Calendars with no API call count as both attempted and successful. Example: 10
        // calendars, 6 successes, 2 errors gives 8 attempted, 2 null-error, so (6+2)/(8+2) = 80.
        successCount += nullErrorCount;
        totalAttempted += nullErrorCount;

        // The result is a percentage from 0 to 100, not a fraction.
        return successCount * 100d / totalAttempted;
    }
}
