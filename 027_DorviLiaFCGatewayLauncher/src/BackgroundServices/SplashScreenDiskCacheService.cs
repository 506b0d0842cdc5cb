/*
 * Runs a hosted loop that keeps the splash screen disk cache in step: each pass calls
 * SyncDiskCache, then waits _interval before the next pass, until the host signals shutdown. The
 * first sync runs at startup, before any wait.
 */
using Microsoft.Extensions.Hosting;
using DorviLia.Appliance.Core.Library.Caching;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.QuickConnect;

namespace DorviLia.FC.GatewayLauncher.BackgroundServices;

public partial class SplashScreenDiskCacheService : BackgroundService
{
    private readonly IThemeManager _themeManager;
    private readonly ILogger<SplashScreenDiskCacheService> _logger;
    private readonly SplashScreenDiskCache _splashScreenDiskCache;
    private TimeSpan _interval = TimeSpan.FromMinutes(5);

    public SplashScreenDiskCacheService(IThemeManager themeManager, SplashScreenDiskCache splashScreenDiskCache, ILogger<SplashScreenDiskCacheService> logger)
    {
        _themeManager = themeManager;
        _logger = logger;
        _splashScreenDiskCache = splashScreenDiskCache;
    }
    
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await SyncDiskCache();
            // Cancelling stoppingToken cuts this wait short, so shutdown need not sit out the
            // five-minute interval.
            await Task.Delay(_interval, stoppingToken).IgnoreExceptions();
        }
    }
}
