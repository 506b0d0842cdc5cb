/*
 * Runs a background loop that dequeues email and tenant pairs, skips tenants already in the cache,
 * and stores the downloader's result under the tenant ID. It returns at once when the search key
 * environment variable is unset, matching the downloader's own check. When the queue is empty it
 * waits one second before polling again. Errors are logged and the loop keeps going, so a failed
 * tenant is only retried if it is enqueued again.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using Microsoft.Extensions.Configuration;

namespace DorviLia.Appliance.Core.Library.ThemePicker;

public class LogoAndColorDownloadingService : BackgroundService
{
    private readonly LogoAndColorDownloader _logoAndColorDownloader;
    private readonly LogoAndColorDownloaderQueue _logoAndColorDownloaderQueue;
    private readonly ThemeLogoAndColorCache _themeLogoAndColorCache;
    private readonly ILogger<LogoAndColorDownloadingService> _logger;
    private readonly IConfiguration _config;
    private readonly ICredentialsManager _credentialsManager;

    public LogoAndColorDownloadingService(LogoAndColorDownloader logoAndColorDownloader,
        LogoAndColorDownloaderQueue logoAndColorDownloaderQueue,
        ThemeLogoAndColorCache themeLogoAndColorCache,
        ILogger<LogoAndColorDownloadingService> logger,
        IConfiguration config,
        ICredentialsManager credentialsManager)
    {
        _logoAndColorDownloader = logoAndColorDownloader;
        _logoAndColorDownloaderQueue = logoAndColorDownloaderQueue;
        _themeLogoAndColorCache = themeLogoAndColorCache;
        _logger = logger;
        _config = config;
        _credentialsManager = credentialsManager;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GOOGLE_SEARCH_API_KEY")))
        {
            _logger.JalviviaInformation(
                "Since the key for the Google Search API has not been configured, the 'auto theme picker' will not be started.");
            return;
        }

        _logger.JalviviaInformation("Running theme picker background service...");
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (_logoAndColorDownloaderQueue.TryDequeue(out var email))
                {
                    // check dictionary so we don't do it needlessly 
                    if (!_themeLogoAndColorCache.ContainsKey(email.TenantID))
                    {
                        var logoandcolor = await _logoAndColorDownloader.GetColorsAndLogo(email.Email);
                        // TryAdd keeps any existing entry; the result is stored as returned.
                        _themeLogoAndColorCache.TryAdd(email.TenantID, logoandcolor);
                    }
                }
                else
                {
                    // sleep for a second if there's nothing
                    await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken).IgnoreExceptions();
                }
            }
            catch (Exception e)
            {
                // Failures from GetColorsAndLogo, such as no images found or too many failed
                // downloads, end up here. The dequeued item is not requeued.
                _logger.JalviviaError(e, "Error downloading logo");
            }
        }
    }
}
