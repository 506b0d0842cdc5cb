/*
 * Every 30 minutes, measured through the injected TimeProvider, drains the usage tracker and
 * writes the values to the repository in one batch. On shutdown, the finally block writes once
 * more so that values gathered since the last pass are stored.
 */
namespace DorviLia.Appliance.Core.Library.UsageReport;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

public class UsageReportWriteService : BackgroundService
{
    private static readonly TimeSpan WriteInterval = TimeSpan.FromMinutes(30);

    private UsageTracker _usageTracker;
    private UsageReportRepository _repository;
    private TimeProvider _timeProvider;
    private ILogger<UsageReportWriteService> _logger;

    public UsageReportWriteService(UsageTracker usageTracker, UsageReportRepository repository, TimeProvider timeProvider, ILogger<UsageReportWriteService> logger)
    {
        _usageTracker = usageTracker;
        _repository = repository;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(WriteInterval, _timeProvider, stoppingToken);
                WriteCachedValues();
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutting down gracefully
        }
        finally
        {
            // Runs after cancellation or any other exit from the loop, so values collected since
            // the last write still reach the database.
            WriteCachedValues();
        }
    }

    private void WriteCachedValues()
    {
        var usageTrackerValues = _usageTracker.Drain();
        // An empty drain skips the database; on a failed write the error is logged and the drained
        // values are not put back.
        if (!usageTrackerValues.Any())
        {
            return;
        }

        try
        {
            _repository.WriteBatch(usageTrackerValues);
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, $"Failed to write usage reports. {ex.Message}");
        }
    }
}
