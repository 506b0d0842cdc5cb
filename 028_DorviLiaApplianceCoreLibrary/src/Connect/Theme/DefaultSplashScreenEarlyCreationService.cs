/*
 * Runs as a hosted background service that reads each default splash and logo property once, so
 * the handler's lazy bitmaps are built at startup instead of on their first real use. Each read is
 * skipped once cancellation is requested. Any exception is logged as a warning and not rethrown,
 * so a failed image build does not stop the host.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Connect.Theme;

public class DefaultSplashScreenEarlyCreationService : BackgroundService
{
    private readonly ILogger<DefaultSplashScreenEarlyCreationService> _logger;
    private readonly IDefaultSplashScreenHandler _defaultSplashScreenHandler;

    public DefaultSplashScreenEarlyCreationService(ILogger<DefaultSplashScreenEarlyCreationService> logger,
    IDefaultSplashScreenHandler defaultSplashScreenHandler)
    {
        _logger = logger;
        _defaultSplashScreenHandler = defaultSplashScreenHandler;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Awaiting an already completed task does not yield, so the reads below run
            // synchronously as part of the service's start.
            await Task.CompletedTask;

            if (!stoppingToken.IsCancellationRequested)
            {
                // Reading the property forces the lazy bitmap to be built; the returned bitmap
                // itself is not used.
                var img = _defaultSplashScreenHandler.SplashJoinScreen;
            }

            if (!stoppingToken.IsCancellationRequested)
            {
                var img = _defaultSplashScreenHandler.SplashLogin;
            }

            if (!stoppingToken.IsCancellationRequested)
            {
                var img = _defaultSplashScreenHandler.SplashQr;
            }

            if (!stoppingToken.IsCancellationRequested)
            {
                var img = _defaultSplashScreenHandler.SplashSelectMeeting;
            }

            if (!stoppingToken.IsCancellationRequested)
            {
                var img = _defaultSplashScreenHandler.ImageLogo;
            }
        }
        catch (Exception ex)
        {
            // Stops at the first failing image, so the images after it are then built lazily on
            // first use.
            _logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to pre-trigger creation of default splash screens.");
        }
    }
}
