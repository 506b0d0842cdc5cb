/*
 * Keeps the shared CalendarsToReadFrom list in step with the membership of the configured
 * Microsoft 365 groups. StartAsync loads the list once before the background loop starts, and
 * ExecuteAsync reloads it every ten minutes through IM365GroupReader. The list is replaced only
 * when the set of names changes. Failures and empty results are reported under one error key in
 * JoinByIdMetrics rather than stopping the service.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JoinById;

public class M365GroupSyncService : BackgroundService
{
    private readonly ILogger<M365GroupSyncService> _logger;
    private readonly JoinByIdMetrics _joinByIdMetrics;
    private readonly JoinByIdConfig _config;
    private readonly IM365GroupReader _groupReader;
    private readonly CalendarsToReadFrom _calendars;
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// The loop waits this long before each refresh, including the first, because StartAsync has
    /// already performed the initial load.
    /// </summary>
    private readonly TimeSpan _readGroupsInterval = TimeSpan.FromMinutes(10);

    public M365GroupSyncService(JoinByIdConfig config,
                                IM365GroupReader groupReader,
                                CalendarsToReadFrom calendars,
                                TimeProvider timeProvider,
                                ILogger<M365GroupSyncService> logger,
                                JoinByIdMetrics joinByIdMetrics
    )
    {
        _logger = logger;
        _joinByIdMetrics = joinByIdMetrics;
        _config = config;
        _groupReader = groupReader;
        _calendars = calendars;
        _timeProvider = timeProvider;
    }

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.JalviviaInformation("Loading calendar groups");
        try
        {
            // The load runs before base.StartAsync, so the list is filled before ExecuteAsync
            // begins; errors are swallowed so that startup continues with whatever list was
            // already there.
            _calendars.Calendars = await _groupReader.GetCalendarsFromGroups(cancellationToken);
            _logger.JalviviaInformation($"{_calendars.Calendars.Count} calendars found in the Microsoft 365 groups");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            var message = "Failed to get calendars from groups. " + ex.Message;
            _logger.JalviviaError(ex, message);
            _joinByIdMetrics.UpdateJoinByIdError("4B423E6A-1312-46C0-87FF-5F205448244D", message);
        }

        await base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // With no groups configured, the error is recorded and the loop never runs, so no refresh
        // is attempted for the lifetime of the service.
        if (!_config.CalendarGroupIds.Any())
        {
            _joinByIdMetrics.UpdateJoinByIdError("4B423E6A-1312-46C0-87FF-5F205448244D", "No calendar groups configured");
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            // IgnoreExceptions means cancellation ends the wait quietly, and the token is checked
            // on the next line.
            await Task.Delay(_readGroupsInterval, _timeProvider, stoppingToken).IgnoreExceptions();
            if (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            try
            {
                var calendarsFromGroups = await _groupReader.GetCalendarsFromGroups(stoppingToken);
                // Comparing as sets means a change in order or duplicates alone does not trigger
                // an update, and the error state changes only when the set differs.
                if (calendarsFromGroups.ToHashSet().SetEquals(_calendars.Calendars) == false)
                {
                    if (calendarsFromGroups.Count == 0)
                    {
                        _joinByIdMetrics.UpdateJoinByIdError("4B423E6A-1312-46C0-87FF-5F205448244D", "No calendars found in configured calendar groups");
                    }
                    else
                    {
                        _joinByIdMetrics.ClearJoinByIdError("4B423E6A-1312-46C0-87FF-5F205448244D");
                    }
                    _logger.JalviviaInformation($"{calendarsFromGroups.Count} calendars found in the Microsoft 365 groups");
                    // The list reference is replaced as a whole instead of being modified in
                    // place, so readers keep the list they already fetched.
                    _calendars.Calendars = calendarsFromGroups;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                var message = "Failed to get calendars from groups. " + ex.Message;
                _logger.JalviviaError(ex, message);
                _joinByIdMetrics.UpdateJoinByIdError("4B423E6A-1312-46C0-87FF-5F205448244D", message);
            }
        }
    }

}
