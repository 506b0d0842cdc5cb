/*
 * Runs as a hosted background loop: it waits for the interval, asks the call records repository to
 * recalculate the report, and repeats until the host stops. Stopping the host ends the loop
 * quietly. Any other failure is logged, and the next run still comes one interval later.
 */
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.ProvisioningAPI.Helpers;

/// <summary>
/// Once an hour, recalculates the per-tenant hourly concurrency report (synergycallrecords.concurrencyreport)
/// from the call records.
/// </summary>
public sealed class UpdateConcurrencyReport : BackgroundService
{
    private CallRecordsRepository callRecordsRepository;
    private ILogger<UpdateConcurrencyReport> logger;
    private readonly TimeSpan _updateInterval;

    public UpdateConcurrencyReport(CallRecordsRepository callRecordsRepository, ILogger<UpdateConcurrencyReport> logger)
    {
        this.callRecordsRepository = callRecordsRepository;
        this.logger = logger;
        _updateInterval = TimeSpan.FromHours(1);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // The wait comes before the work, so the first recalculation runs one hour after
                // startup, not at startup.
                await Task.Delay(_updateInterval, stoppingToken);

                // The filter on the catch below lets a cancellation raised inside the calculation
                // reach the outer catch and end the loop, rather than being logged as a failure.
                try
                {
                    await callRecordsRepository.CalculateConcurrencyData(stoppingToken);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger.JalviviaError(ex, "Failed to update the concurrency report: " + ex.Message);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Stopping
        }
    }
}
