/*
 * Runs as a hosted background loop that saves calendar sync metrics and prunes old dashboard data.
 * If the dashboard is disabled in the advanced settings, it switches metrics collection off and
 * ends at once. Otherwise it wakes every 30 seconds and writes each pending calendar sync
 * iteration metric to the dashboard repository. At most once an hour it also removes stored Join
 * data older than the configured retention period. Each repository failure is logged and the loop
 * continues, so one bad save or prune never stops the service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Metrics;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.SMS.Library;

public class JoinMetricsSaveService(ApplicationSettings applicationSettings, CalendarSyncMetrics calendarSyncMetrics, IDashboardMetricsRepository joinByIdMetricsRepository, ILogger<JoinMetricsSaveService> logger, TimeProvider timeProvider) : BackgroundService
{
    readonly TimeSpan _saveInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Converts the retention setting from days to a span, so 30 days gives a cutoff of now minus
    /// 30 days on each prune.
    /// </summary>
    readonly TimeSpan _removeOldDataMaxAge = TimeSpan.FromDays(applicationSettings.AdvancedSettings.DataRetentionDays);
    readonly TimeSpan _removeOldDataInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// Starts at DateTime's default minimum value, so the first loop pass always prunes.
    /// </summary>
    DateTime _lastRemovedOldData;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken) // Called at program start
    {
        if (applicationSettings.AdvancedSettings.DisableDashboard)
        {
            calendarSyncMetrics.Enabled = false;
        }
        else
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(_saveInterval, timeProvider, stoppingToken).IgnoreExceptions();
                // Stops here if cancellation arrived during the wait, so shutdown does not trigger
                // one more save.
                if (stoppingToken.IsCancellationRequested) return;
                UpsertCalendarSyncIterationMetrics();
                RemoveOldData();
            }
        }
    }
    
    void RemoveOldData()
    {
        if (_lastRemovedOldData.Add(_removeOldDataInterval) < DateTime.UtcNow)
        {
            // The timestamp is set before the attempt, so a failed prune waits a full hour before
            // it is tried again.
            _lastRemovedOldData = DateTime.UtcNow;
            try
            {
                joinByIdMetricsRepository.RemoveOldData(CalendarSyncApplication.Join, DateTime.UtcNow.Add(-1*_removeOldDataMaxAge));
            }
            catch (Exception e)
            {
                logger.JalviviaError(e, $"Failed to remove old data. {e.Message}");
            }
        }
    }
    
    void UpsertCalendarSyncIterationMetrics()
    {
        // Each metric is upserted in its own try, so one failing record does not block the rest.
        foreach (CalendarSyncIterationMetrics calendarSyncIterationMetrics in calendarSyncMetrics.GetCalendarSyncIterationMetricsToSave())
        {
            try
            {
                joinByIdMetricsRepository.UpsertCalendarSyncIterationMetrics(calendarSyncIterationMetrics);
            }
            catch (Exception e)
            {
                logger.JalviviaError(e, $"Failed when saving metrics. {e.Message}");
            }
        }
    }
}
