/*
 * Background service that caches the API versions CONNECT reports and answers whether a web method
 * and version are supported. ExecuteAsync loops until shutdown, refreshing and then sleeping 24
 * hours after success or 5 minutes after failure. Each refresh replaces the list under the lock
 * that both readers take, and bumps a counter that callers can compare to notice a new refresh.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;

public class ConnectApiVersionsCacher : BackgroundService
{
    private static readonly TimeSpan _refreshInterval = TimeSpan.FromHours(24);
    private readonly Lock _papiVersionsLock = new Lock();
    private readonly List<ApiVersionInfo> _papiVersions = [];
    private readonly ILogger<ConnectApiVersionsCacher> _logger;
    private readonly IConnectApiClient _papiClient;
    /// <summary>
    /// Set once by a 404 from the versions endpoint; this class never clears it, so later
    /// successful refreshes do not change SupportsVersion's false answer.
    /// </summary>
    private bool _versioningWebMethodDoesNotExist = false;
    /// <summary>
    /// False until the first successful fetch; while false, SupportsVersion answers true for any
    /// method and version.
    /// </summary>
    private bool _hasCheckedSuccessfullyAgainstConnect = false;
    private int _refreshCount = 0;

    public ConnectApiVersionsCacher(IConnectApiClient papiClient, ILogger<ConnectApiVersionsCacher> logger)
    {
        _papiClient = papiClient;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // TryRefreshVersions catches its own failures and reports them through its return
                // value, so the choice of delay is made here.
                var isSuccessful = await TryRefreshVersions();
                if (!isSuccessful)
                {
                    await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
                    continue;
                }

                await Task.Delay(_refreshInterval, stoppingToken);
            }
            catch (TaskCanceledException)
            {
                // Do nothing, normal when shutting down the service
            }
            catch (Exception ex)
            {
                _logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to refresh info about API-versions from CONNECT.");
            }
        }
    }

    private bool IsValid(Models.Authentication.Credentials credentials)
    {
        if (credentials == null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(credentials.CloudId) || string.IsNullOrWhiteSpace(credentials.PapiUrl) ||
            string.IsNullOrWhiteSpace(credentials.ClientSecret))
        {
            return false;
        }

        return true;
    }

    public bool SupportsVersion(string webMethod, string version)
    {
        if (_versioningWebMethodDoesNotExist)
        {
            // this indicates that the version-web-method does not yet exist at CONNECT
            return false;
        }

        using (_ = _papiVersionsLock.EnterScope())
        {
            if (!_hasCheckedSuccessfullyAgainstConnect)
            {
                return true;
            }
            
            // Exact, case-sensitive string match on both method and version; deprecated entries
            // count as unsupported. With entry GetX/2/not deprecated, asking GetX/2 gives true and
            // GetX/1 gives false.
            return _papiVersions.Any(x => x.WebMethod == webMethod && x.Versionnumber == version && !x.IsDeprecated);
        }
    }

    public List<ApiVersionInfo> GetListOfRecommendedVersions()
    {
        using (_ = _papiVersionsLock.EnterScope())
        {
            // Returns a new list built under the lock, so callers can enumerate it while a refresh
            // rewrites the cached one.
            return _papiVersions.ToList();
        }
    }


    public int RefreshCounter => _refreshCount;

    /// <summary>
    /// Wraps from int.MaxValue to 1 rather than overflowing, so 0 keeps meaning no refresh has
    /// completed yet.
    /// </summary>
    private void IncrementRefreshCounter()
    {
        if (_refreshCount == int.MaxValue)
        {
            _refreshCount = 1;
        }
        else
        {
            _refreshCount++;
        }
    }

    private async Task<bool> TryRefreshVersions()
    {
        try
        {
            var papiVersionsFromConnect = await _papiClient.GetVersioninfoAll();

            using (_ = _papiVersionsLock.EnterScope())
            {
                // Clear and refill happen inside one lock, so readers never see a half-filled
                // list; if the fetch above throws, the previous list stays.
                _papiVersions.Clear();
                _papiVersions.AddRange(papiVersionsFromConnect);
                if (_hasCheckedSuccessfullyAgainstConnect == false)
                {
                    _hasCheckedSuccessfullyAgainstConnect = true;
                }

                IncrementRefreshCounter();
            }

            return true;
        }
        catch (HttpRequestException ex)
        {
            if (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // We will treat CONNECT as not to have the version-web-method. Yet!
                _versioningWebMethodDoesNotExist = true;
                _logger.JalviviaInformation("Version web method does not yet exist in CONNECT.");
                IncrementRefreshCounter();
                // Reported as success so the loop waits the full 24 hours instead of retrying
                // every 5 minutes.
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaWarning(ex, $"Failed to refresh info about API-versions from CONNECT.");
        }

        return false;
    }
}
