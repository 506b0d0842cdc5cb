/*
 * Both public getters refresh first and then return a copy of the cached credentials taken under
 * the lock. RefreshPapiList reloads when a configuration set is passed or the last successful load
 * is over an hour old, picking the license or device configuration as the source.
 * LoadPapiCredentials then rebuilds the dictionary keyed by cloud id. Failures are logged, not
 * thrown, and do not move the refresh timestamp.
 */
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;
using DorviLia.Appliance.Core.Library.Config;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config.Models;
using System.Globalization;
using DorviLia.DalroTra.Models;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;

/// <summary>
/// Builds one credentials entry per cloud, from the license when the gateway type is "dorvilia
/// cloud" and from device configuration otherwise. Results are cached for an hour.
/// </summary>
public class CredentialsManager : ICredentialsManager
{
    readonly ILicenseReader _licenseReader;
    readonly IConfigReader _configReader;
    readonly ILogger<CredentialsManager> _logger;

    /// <summary>
    /// Starts at MinValue so the first call always loads; it is only set after a successful load,
    /// so failures retry on the next call.
    /// </summary>
    private DateTime _lastPapiCredentialsRefresh = DateTime.MinValue;

    private readonly Lock _lock = new Lock();
    private readonly Dictionary<string, Credentials> _papiCredentials = [];

    public CredentialsManager(ILicenseReader licenseReader, IConfigReader configReader, ILogger<CredentialsManager> logger)
    {
        _licenseReader = licenseReader;
        _configReader = configReader;
        _logger = logger;
    }

    public List<Credentials> GetAllPapiCredentials(ChangedConfigurationSet configurationSet)
    {
        RefreshPapiList(configurationSet);
            
        using (_ = _lock.EnterScope())
        {
            return _papiCredentials.Values.ToList();
        }
    }
        
    public List<Credentials> GetAllPapiCredentials()
    {
        RefreshPapiList(null);
            
        using (_ = _lock.EnterScope())
        {
            return _papiCredentials.Values.ToList();
        }
    }

    private void RefreshPapiList(ChangedConfigurationSet? configurationSet = null)
    {
        // A passed configuration set forces a reload regardless of age; with null, the reload
        // happens only when more than an hour has passed since the last successful one.
        if (configurationSet != null || _lastPapiCredentialsRefresh.Add(TimeSpan.FromHours(1)) < DateTime.UtcNow)
        {
            try
            {
                List<GatewayCloudUserDetail>? clouds;
                SynergyCloudSecurity? cloudSecurity;
                
                var license = _licenseReader.GetCurrentLicense();
                // The gateway type is compared lowercased, so any casing of dorvilia cloud selects
                // the license as the source.
                if (license is not null && _licenseReader.GetGatewayType(license).ToLower() == "dorvilia cloud")
                {
                    clouds = _licenseReader.GetClouds(license);
                    cloudSecurity = _licenseReader.GetCloudSecurity(license);
                }
                else
                {
                    // First get all settings on this device
                    if (configurationSet == null)
                    {
                        // No set passed: read the current configuration directly instead of using
                        // a change set.
                        configurationSet = _configReader.GetConfigDirect();
                    }

                    var configGatewayClouds = ConnectionsHelper.GetConnections_gatewaycloud(configurationSet.GetSingleConfigurationJson(ConfigIds.Connections));
                    // Only the first gateway-cloud connection is used; any others are ignored.
                    var configGatewayCloud = configGatewayClouds.FirstOrDefault();
                    if (configGatewayCloud == null)
                    {
                        _logger.JalviviaInformation("Could not find any configuration for CONNECT-gateway, nothing configured?");
                        // Nothing more to do, perhaps not configured for connect-cloud yet.    
                        
                        clouds = null;
                        cloudSecurity = null;
                    }
                    else
                    {
                        clouds = configGatewayCloud.GatewayClouds;
                        cloudSecurity = configGatewayCloud.GatewaySecurity;
                        
                        // Make sure we've got decrypted values locally
                        cloudSecurity.GatewayTenantSecret = EncryptionHelper.tryDecrypt(cloudSecurity.GatewayTenantSecret);
                    }
                }

                // Nothing configured: return without touching the cache or timestamp, so the next
                // call tries again.
                if (cloudSecurity is null)
                {
                    return;
                }
                
                LoadPapiCredentials(clouds, cloudSecurity);

                _lastPapiCredentialsRefresh = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                _logger.JalviviaWarning(ex, "Failed to load license");
            }
        }
    }

    private void LoadPapiCredentials(List<GatewayCloudUserDetail> clouds, SynergyCloudSecurity cloudSecurity)
    {
        using (_ = _lock.EnterScope())
        {
            _papiCredentials.Clear();

            foreach (var papi in clouds)
            {
                // Indexer assignment, so a duplicate CloudId keeps only the last cloud's entry,
                // and every entry shares the same tenant key and secret. Coordinates accept a
                // comma decimal separator: 59,91 becomes 59.91 before invariant parsing.
                _papiCredentials[papi.CloudId] = new Credentials
                {
                    PapiUrl = papi.APIUrl,
                    CloudId = papi.CloudId,
                    Latitude = Double.Parse(papi.Latitude.Replace(",", "."), CultureInfo.InvariantCulture),
                    Longitude = Double.Parse(papi.Longitude.Replace(",", "."), CultureInfo.InvariantCulture),
                    TenantId = cloudSecurity.GatewayTenantKey,
                    ClientSecret = cloudSecurity.GatewayTenantSecret
                };
            }
        }
    }
}
