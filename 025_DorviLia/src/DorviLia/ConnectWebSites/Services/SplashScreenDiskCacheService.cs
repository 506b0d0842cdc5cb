using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Caching;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.QuickConnect;

namespace DorviLia.ConnectWebSites.Services;

/// <summary>
/// A service that ensures that the splash screen disk cache is up to date with the database.
/// </summary>
public partial class SplashScreenDiskCacheService(
    IThemeRepository themeRepository,
    SplashScreenDiskCache splashScreenDiskCache,
    ILogger<SplashScreenDiskCacheService> logger)
    : BackgroundService
{
    /// <summary>
    /// The disk cache is brought in line with the database every five minutes.
    /// </summary>
    private TimeSpan _interval = TimeSpan.FromMinutes(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first sync runs as soon as the service starts. When the host stops, the interrupted
        // delay is ignored and this check ends the loop.
        while (!stoppingToken.IsCancellationRequested)
        {
            // Execute the logic to sync the disk cache with the database
            await SyncDiskCache();

            // Wait for the specified interval before repeating
            await Task.Delay(_interval, stoppingToken).IgnoreExceptions();
        }
    }
}
