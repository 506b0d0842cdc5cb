using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConnectWebSites.Services;

public partial class SplashScreenDiskCacheService
{
    /// <summary>
    /// Brings the disk cache in line with the splash screens that the database holds: new and
    /// changed ones are fetched and written, removed ones are deleted.
    /// </summary>
    private async Task SyncDiskCache()
    {
        try
        {
            var hashes = await themeRepository.FetchSplashScreenHashes();
            await splashScreenDiskCache.UpdateCache(hashes, themeRepository.FetchSplashScreenForTenant);
        }
        catch (Exception e)
        {
            logger.JalviviaWarning($"Failed with '{e.Message}' when syncing the splash screen disk cache");
        }
    }
}
