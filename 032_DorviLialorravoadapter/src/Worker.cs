/*
 * Background service that calls Run on the three adapters once at start without awaiting them. It
 * then logs a heartbeat every minute until the host asks it to stop.
 */
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.lorravoadapter.DataAdapters;

namespace DorviLia.lorravoadapter;


public class Worker : BackgroundService
{

    private readonly JoinDataAdapter _joinDataAdapter;
    private readonly GraphMailboxMessageDataAdapter _graphMailboxMessageDataAdapter;
    private readonly EndpointEventsDataAdapter _endpointEventsDataAdapter;
    private readonly ILogger<Worker> _logger;

    public Worker(JoinDataAdapter joinDataAdapter, GraphMailboxMessageDataAdapter graphMailboxMessageDataAdapter, EndpointEventsDataAdapter endpointEventsDataAdapter, ILogger<Worker> logger)
    {
        _joinDataAdapter = joinDataAdapter;
        _graphMailboxMessageDataAdapter = graphMailboxMessageDataAdapter;
        _endpointEventsDataAdapter = endpointEventsDataAdapter;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _joinDataAdapter.Run();
        _graphMailboxMessageDataAdapter.Run();
        _endpointEventsDataAdapter.Run();

        while (!stoppingToken.IsCancellationRequested)
        {
            _logger.JalviviaInformation($"Worker running at: {DateTimeOffset.UtcNow}");
            // When the host stops, the delay throws on cancellation, which ends ExecuteAsync.
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
        }
    }
}
