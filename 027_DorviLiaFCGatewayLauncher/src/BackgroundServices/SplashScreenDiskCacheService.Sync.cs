using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.GatewayLauncher.BackgroundServices;

public partial class SplashScreenDiskCacheService
{
    /// <summary>
    /// Brings the disk cache in line with the splash screens that the theme manager holds: new and
    /// changed ones are fetched and written, removed ones are deleted.
    /// </summary>
    private async Task SyncDiskCache()
    {
        try
        {
            var hashes = await _themeManager.FetchSplashScreenHashes();
            await _splashScreenDiskCache.UpdateCache(hashes, _themeManager.FetchSplashScreenForTenant);
        }
        catch (Exception e)
        {
            _logger.JalviviaWarning($"Failed with '{e.Message}' when syncing the splash screen disk cache");
        }
    }
}
