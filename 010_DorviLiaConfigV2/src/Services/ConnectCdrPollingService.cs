/*
 * Runs a background loop that, when enabled, asks Connect for a batch of completed call records
 * changed after a cursor and hands any returned rows to the reports repository. The cursor is the
 * repository's latest stored modified time minus a configured overlap, so each poll asks again for
 * a window of rows already merged. When no rows are stored, the cursor is null. Options are read
 * and clamped once at construction and shared by every poll. A failed poll is logged, and the loop
 * still waits the poll interval before trying again.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Models;

namespace DorviLia.ConfigV2.Services;

/// <summary>
/// Periodically merges completed Connect CDR rows into the suite activity report database.
/// </summary>
public class ConnectCdrPollingService(
    IConnectApiClientFactory connectApiClientFactory,
    ReportsCdrRepository reportsCdrRepository,
    IConfiguration configuration,
    TimeProvider timeProvider,
    ILogger<ConnectCdrPollingService> logger) : BackgroundService
{
    private readonly IConnectApiClientFactory _connectApiClientFactory = connectApiClientFactory;
    private readonly ReportsCdrRepository _reportsCdrRepository = reportsCdrRepository;
    private readonly TimeProvider _timeProvider = timeProvider;
    private readonly ILogger<ConnectCdrPollingService> _logger = logger;
    /// <summary>
    /// Bound and clamped once here, so later configuration changes do not reach a running instance.
    /// </summary>
    private readonly ConnectCdrPollingOptions _options = LoadOptions(configuration);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_options.Enabled)
        {
            _logger.JalviviaInformation("Connect CDR polling is disabled.");
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Cancellation caused by stoppingToken is logged as a graceful stop. Any other
                // exception is logged as a warning, including a cancellation not caused by
                // stoppingToken, so one failed poll does not end the loop.
                await PollOnce(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { _logger.JalviviaInformation("Connect CDR polling stopped gracefully."); }
            catch (Exception ex) { _logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when polling completed CDRs from Connect."); }

            // Runs after both success and failure because it sits outside the try. When
            // stoppingToken fires, the delay throws and ExecuteAsync ends.
            await Task.Delay(TimeSpan.FromSeconds(_options.PollIntervalSeconds), _timeProvider, stoppingToken);
        }
    }

    private async Task PollOnce(CancellationToken cancellationToken = default)
    {
        DateTimeOffset? modifiedAtAfter = await GetModifiedAtAfter();
        IConnectApiClient client = _connectApiClientFactory.Create();
        // BatchSize caps the rows requested per call. modifiedAtAfter is null when the repository
        // has no stored rows.
        List<GatewayCallActivityCdrModel> rows = await client.GetCompletedCdrs(_options.BatchSize, modifiedAtAfter, cancellationToken);

        if (rows.Count == 0)
        {
            _logger.JalviviaDebug("No new completed CDRs returned from Connect.");
            return;
        }

        _reportsCdrRepository.AddCDRs(rows);
        _logger.JalviviaInformation($"Fetched '{rows.Count}' completed Connect CDR rows and merged them into suite DB");
    }

    private async Task<DateTimeOffset?> GetModifiedAtAfter()
    {
        DateTimeOffset? latestModifiedAt = await _reportsCdrRepository.GetMaxModifiedAt();
        // For example, a latest stored time of 10:05:00 with a 300-second overlap gives a cursor
        // of 10:00:00. A null latest time stays null.
        return latestModifiedAt?.Subtract(TimeSpan.FromSeconds(_options.CursorOverlapSeconds));
    }

    private static ConnectCdrPollingOptions LoadOptions(IConfiguration configuration)
    {
        ConnectCdrPollingOptions options = new();
        configuration.GetSection(ConnectCdrPollingOptions.SectionName).Bind(options);
        // A BatchSize of 0 becomes 1 and 10000 becomes 5000. The interval is raised to at least 5
        // seconds, and the overlap is kept within 0 to 3600 seconds.
        options.BatchSize = Math.Clamp(options.BatchSize, 1, 5000);
        options.PollIntervalSeconds = Math.Max(options.PollIntervalSeconds, 5);
        options.CursorOverlapSeconds = Math.Clamp(options.CursorOverlapSeconds, 0, 3600);
        return options;
    }
}
