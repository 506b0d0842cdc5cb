/*
 * Gathers values used to render the nginx config: whether Keycloak auth is active, which TLS
 * versions are enabled, and the Suite portal's per-second rate limit and burst, taken from
 * advanced config values. The constructor marks TLS 1.2 and 1.3 as enabled and reads the Keycloak
 * flag from the configuration set; running in SuiteCloud forces that flag on. ApplyTlsConfigset
 * and the rate methods read _configset, which is only assigned when the constructor receives a
 * non-null set. CreateTlsString_ssl_protocols turns the enabled versions into an ssl_protocols
 * value.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Deployer.Configbot.Crossplatform;
using DorviLia.Core.Library;

namespace DorviLia.Appliance.Core.Library.Deployer.Configbot.ConfigManagers;

using DorviLia.Core.Library.Log.ModernLog;

public class NginxConfigParameters
{
    private readonly ILogger<NginxConfigParameters> _logger;

    public bool IsKeyCloakActive = false;
    private ChangedConfigurationSet _configset { get; set; }
    public const string TLSv1_2 = "TLSv1.2";
    public const string TLSv1_3 = "TLSv1.3";

    /// <summary>
    /// Seeded by tlsPopulateDefaults. Dictionary.Add throws on a duplicate key, so seeding must run
    /// only once; here it runs only from the constructor.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, bool> Tls_VersionsEnabled = new System.Collections.Generic.Dictionary<string, bool>();

    private void tlsPopulateDefaults()
    {
        Tls_VersionsEnabled.Add(TLSv1_2, true);
        Tls_VersionsEnabled.Add(TLSv1_3, true);
    }

    private SuiteCloudHelper suiteCloudHelper = new SuiteCloudHelper();

    public NginxConfigParameters(ChangedConfigurationSet configset,ILogger<NginxConfigParameters> logger)
    {
        _logger = logger;
        tlsPopulateDefaults();
        if (configset != null)
        {
            _configset = configset;
            IsKeyCloakActive = _configset.IsKeycloakAuthActive;
        }

        // SuiteCloud overrides whatever flag the configuration set carried.
        if (suiteCloudHelper !=  null && suiteCloudHelper.IsInSuiteCloud() == true)
        {
            IsKeyCloakActive = true;
        }
    }
    
    
    public void ApplyTlsConfigset()
    {
        // When the advanced key exists, TLS 1.2 is disabled exactly when its value is a true/yes
        // name; when the key is absent, TLS 1.2 is re-enabled. TLS 1.3 is never touched here.
        if(_configset.GetSingleAdvancedconfigvalue(AdvancedConfigNameHelper.Suite.SuiteNginxTls1_2_Off) != null)
        {
            if (_configset.GetSingleAdvancedconfigvalue(AdvancedConfigNameHelper.Suite.SuiteNginxTls1_2_Off).isName_trueYes == true)
            {
                Tls_VersionsEnabled[TLSv1_2] = false;
            }
            else
            {
                Tls_VersionsEnabled[TLSv1_2] = true;
            }
            _logger.JalviviaDebug($"Advanced config parameter applied. SuitNginxTls1_2_Off : {Tls_VersionsEnabled[TLSv1_2]}");
            return;
        }
        Tls_VersionsEnabled[TLSv1_2] = true;
    }

    /// <summary>
    /// Limit Suite Portal REST Api request count per second for nginx. Default value is 1000
    /// </summary>
    public string GetSuiteNginxPerSecondRateLimit()
    {
        string suiteNginxPerSecondRateLimit = "1000"; //Default value is 1000
        if (_configset.GetSingleAdvancedconfigvalue(AdvancedConfigNameHelper.Suite.SuiteNginxRateLimitPerSecond) != null)
        {
            // The stored Name is returned as a string. A blank or null Name is returned as is, and
            // a number below 100, including a negative one, is still returned and only logged as
            // an error. A non-numeric value falls back to "1000".
            suiteNginxPerSecondRateLimit = _configset.GetSingleAdvancedconfigvalue(AdvancedConfigNameHelper.Suite.SuiteNginxRateLimitPerSecond)?.Name;
            if (!string.IsNullOrWhiteSpace(suiteNginxPerSecondRateLimit))
            {
                if (int.TryParse(suiteNginxPerSecondRateLimit, out int _ratelimit))
                {
                    if (_ratelimit >= 100)
                    {
                        _logger.JalviviaInformation($"suite.nginxratelimit.per.second rate limit: {suiteNginxPerSecondRateLimit}");
                    }
                    else
                    {
                        _logger.JalviviaError($"suite.nginxratelimit.per.second rate limit is probably to low,and will create issues: {suiteNginxPerSecondRateLimit}. Please change advanced key.");
                    }
                }
                else
                {
                    _logger.JalviviaError("suite.nginxratelimit.per.second has a non numeric value and will be ignored");
                    suiteNginxPerSecondRateLimit = "1000";
                }
            }
        }

        return suiteNginxPerSecondRateLimit;
    }

    /// <summary>
    /// Calculate burst rate. Default is 20% of implicite suite.nginxratelimit.per.second
    /// </summary>
    public string CalculateSuiteNginxBursRate()
    {
        //Sets to 20% of suiteNginxPerSecondRateLimit
        string suiteNginxBursRate = "50"; //Default value is 50;
        // The burst is 20% of the limit, truncated. Examples: 1000 gives "200" and 250 gives "50".
        // A limit of 4 gives 0, and a null, blank, non-numeric, zero or negative limit gives no
        // result at all; both fall back to the default "50".
        var limit = GetSuiteNginxPerSecondRateLimit();
        if (!string.IsNullOrEmpty(limit))
        {
            int.TryParse(limit, out int suiteNginxPerSecondRateLimit);
            if (suiteNginxPerSecondRateLimit > 0)
            {
                int suiteNginxbursRateCalc = (int)((double)suiteNginxPerSecondRateLimit * 0.20);
                if (suiteNginxbursRateCalc > 0)
                {
                    return suiteNginxbursRateCalc.ToString();
                }
            }
        }

        return suiteNginxBursRate;
    }
    
    #region Helpers
    internal string CreateTlsString_ssl_protocols()
    {
        // Joins only the enabled versions with spaces; for example, with TLS 1.2 turned off the
        // result is "TLSv1.3".
        string returnstring = string.Join(" ",Tls_VersionsEnabled.Where(item => item.Value).Select(x=>x.Key));
        return returnstring;
    }
    #endregion
}
