/*
 * Runs as a hosted background loop that, every 30 seconds, takes the pending data from
 * JoinByIdMetrics and CalendarSyncMetrics and writes it through IDashboardMetricsRepository. After
 * that it removes rows older than the configured retention, at most once an hour. The in-memory
 * metrics objects are filled by other code, and each getter used here returns what changed and
 * resets its pending state. On startup it first clears stored calendar sync statuses and errors.
 * When the dashboard is disabled it switches collection off and exits without saving anything.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Metrics;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JoinById;

public class JoinByIdMetricsSaveService : BackgroundService
{
    private readonly JoinByIdConfig _joinByIdConfig;
    private readonly JoinByIdMetrics _joinByIdMetrics;
    private readonly CalendarSyncMetrics _calendarSyncMetrics;
    private readonly IDashboardMetricsRepository _joinByIdMetricsRepository;
    private readonly ILogger<JoinByIdMetricsSaveService> _logger;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// The interval in which data is saved to the database.
    /// </summary>
    private readonly TimeSpan _saveInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The interval in which old data is removed after its max age in days from configuration is used as a threshold.
    /// </summary>
    private readonly TimeSpan _removeOldDataInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// Retention window, read once from DataRetentionDays at construction; for example, 30 days
    /// makes RemoveOldData delete rows dated before now minus 30 days.
    /// </summary>
    private readonly TimeSpan _removeOldDataMaxAge;
    /// <summary>
    /// Starts at MinValue so the first pass of the loop always runs the removal, about 30 seconds
    /// after the service starts.
    /// </summary>
    private DateTime _lastRemovedOldData = DateTime.MinValue;

    public JoinByIdMetricsSaveService(
        JoinByIdConfig joinByIdConfig,
        JoinByIdMetrics joinByIdMetrics,
        CalendarSyncMetrics calendarSyncMetrics,
        IDashboardMetricsRepository joinByIdMetricsRepository,
        ILogger<JoinByIdMetricsSaveService> logger,
        TimeProvider timeProvider)
    {
        _joinByIdConfig = joinByIdConfig;
        _joinByIdMetrics = joinByIdMetrics;
        _calendarSyncMetrics = calendarSyncMetrics;
        _joinByIdMetricsRepository = joinByIdMetricsRepository;
        _logger = logger;
        _timeProvider = timeProvider;
        _removeOldDataMaxAge = TimeSpan.FromDays(joinByIdConfig.DataRetentionDays);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Disabling turns off the in-memory collectors so they stop gathering data that would
        // never be saved, then ends the service; the loop below never runs.
        if (_joinByIdConfig.DisableDashboard)
        {
            _joinByIdMetrics.Enabled = false;
            _calendarSyncMetrics.Enabled = false;
            return;
        }
        // Runs once before the loop; JoinByIdMetrics counts stored calendar statuses from zero and
        // starts with no pending errors, so stored rows from a previous run are cleared to match
        // that state.
        ClearCalendarSyncStatuses();
        ClearJoinByIdErrors();
        while (!stoppingToken.IsCancellationRequested)
        {
            // We don't care about the result of the task, we just need to delay between checks,
            // the task is cancelled after all when the cancellation token is called, and above is also checked if done.
            await Task.Delay(_saveInterval, _timeProvider, stoppingToken).IgnoreExceptions();
            // The delay's outcome is ignored, so cancellation during the wait is detected here and
            // stops the loop before any save.
            if (stoppingToken.IsCancellationRequested)
                break;
            // Each step below catches exceptions per item or per call, so one failed write neither
            // stops the others nor ends the loop.
            UpsertCalendarSyncIterationMetrics();
            UpsertOrDeleteCalendarSyncStatuses();
            UpsertOrDeleteJoinByIdErrors();
            InsertMeetingSamples();
            RemoveOldData();
        }
    }

    /// <summary>
    /// Used to remove old data from the database using a set max age in the configuration.
    /// </summary>
    private void RemoveOldData()
    {
        // Throttles removal to once per _removeOldDataInterval; the timestamp is updated before
        // the call, so a removal that throws is also retried only an hour later.
        if (_lastRemovedOldData.Add(_removeOldDataInterval) < DateTime.UtcNow)
        {
            _lastRemovedOldData = DateTime.UtcNow;
            try
            {
                _joinByIdMetricsRepository.RemoveOldData(CalendarSyncApplication.JoinById, DateTime.UtcNow.Add(-_removeOldDataMaxAge));
            }
            catch (Exception exception)
            {
                _logger.JalviviaError(exception, $"Failed to remove old data. {exception.Message}");
            }
        }
    }

    /// <summary>
    /// Saves calendar sync iteration metrics if needed.
    /// </summary>
    private void UpsertCalendarSyncIterationMetrics()
    {
        var metrics = _calendarSyncMetrics.GetCalendarSyncIterationMetricsToSave();
        foreach (var metric in metrics)
        {
            try
            {
                _joinByIdMetricsRepository.UpsertCalendarSyncIterationMetrics(metric);
            }
            catch (Exception exception)
            {
                _logger.JalviviaError(exception, $"Failed when saving metrics. {exception.Message}");
            }
        }
    }

    /// <summary>
    /// Saves statuses or deletes them if there are no failures. 
    /// </summary>
    private void UpsertOrDeleteCalendarSyncStatuses()
    {
        var statuses = _joinByIdMetrics.GetCalendarSyncStatusesToSave();
        foreach (var status in statuses)
        {
            try
            {
                // Zero consecutive failures means the calendar succeeded after failing, so its
                // stored row is deleted; otherwise the current failure count and message are
                // written.
                if (status.ConsecutiveFailures == 0)
                {
                    _joinByIdMetricsRepository.DeleteCalendarSyncStatus(status);
                }
                else
                {
                    _joinByIdMetricsRepository.UpsertCalendarSyncStatus(status);
                }
            }
            catch (Exception exception)
            {
                _logger.JalviviaError(exception, $"Failed when saving calendar sync status. {exception.Message}");
            }
        }
    }

    /// <summary>
    /// Saves join by id errors or deletes them if they have no error message. 
    /// </summary>
    private void UpsertOrDeleteJoinByIdErrors()
    {
        // The getter has already cleared the pending keys, so an item whose write throws is not
        // sent again until its error changes.
        var joinByIdErrors = _joinByIdMetrics.GetJoinByIdErrorsToSave();
        foreach (var joinByIdError in joinByIdErrors)
        {
            try
            {
                // ClearJoinByIdError sets the message to null, which turns into a delete here.
                if (string.IsNullOrEmpty(joinByIdError.ErrorMessage))
                {
                    _joinByIdMetricsRepository.DeleteJoinByIdError(joinByIdError);
                }
                else
                {
                    _joinByIdMetricsRepository.UpsertJoinByIdError(joinByIdError);
                }
            }
            catch (Exception exception)
            {
                _logger.JalviviaError(exception, $"Failed when saving join by id error. {exception.Message}");
            }
        }
    }

    private void ClearJoinByIdErrors()
    {
        try
        {
            _joinByIdMetricsRepository.ClearJoinByIdErrors();
        }
        catch (Exception exception)
        {
            _logger.JalviviaError(exception, $"Failed to clear old join by id errors. {exception.Message}");
        }
    }

    private void ClearCalendarSyncStatuses()
    {
        try
        {
            _joinByIdMetricsRepository.ClearCalendarSyncStatuses();
        }
        catch (Exception exception)
        {
            _logger.JalviviaError(exception, $"Failed to clear old calendar sync statuses. {exception.Message}");
        }
    }

    /// <summary>
    /// Saves meeting samples.
    /// </summary>
    private void InsertMeetingSamples()
    {
        // Each sample is removed from JoinByIdMetrics when fetched, so a sample is inserted at
        // most once.
        var somethingToSave = _joinByIdMetrics.GetMeetingJbidProcessingTimesToSave();
        foreach (var meetingJbidProcessingTime in somethingToSave)
        {
            try
            {
                _joinByIdMetricsRepository.InsertMeetingJbidProcessingTime(meetingJbidProcessingTime);
            }
            catch (Exception exception)
            {
                _logger.JalviviaError(exception, $"Failed when saving meeting duration sample. {exception.Message}");
            }
        }
    }
}
