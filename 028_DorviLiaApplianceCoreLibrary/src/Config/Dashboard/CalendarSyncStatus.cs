/*
 * Tracks the latest success, the latest failure and the consecutive failure count for one
 * calendar's sync.
 */
namespace DorviLia.Appliance.Core.Library.Config.Dashboard;

public class CalendarSyncStatus
{
    public string? Calendar { get; set; }

    public DateTimeOffset? LastSuccess { get; set; }

    public DateTimeOffset? LastFailure { get; set; }

    public int ConsecutiveFailures { get; set; }

    public string? LastErrorMessage { get; set; }
}
