using DorviLia.Appliance.Core.Library.Config.Models;

namespace DorviLia.Appliance.Core.Library.Config;

public class ConfigDbApikeyHelper(IDbConnectionFactory dbConnectionFactory) : ConfigDbHelperBase(dbConnectionFactory)
{
    /// <summary>
    /// Same license config id that ConfigDbOfflinelicenseHelper overwrites with JSON null.
    /// </summary>
    private static readonly int _configidJoinlicense = 1000;

    public string GetApikey()
    {
        var license = GetCurrentConfig<LicenseViewModel>(_configidJoinlicense);
        return license?.ApiKey;
    }

    public void SaveApikeyAndPublish(string newApikey)
    {
        // Get the current config
        var currentValues = GetCurrentConfig<LicenseViewModel>(_configidJoinlicense) ?? new LicenseViewModel();
        // Only ApiKey changes; other license fields keep their stored values.
        currentValues.ApiKey = newApikey;
        SaveConfigItem(_configidJoinlicense, currentValues);

        // Remove any old offline license, else the cached license will be used in Control, and not proxied to cloud
        RemoveSpecificAdvancedkeyFromCurrentConfig(AdvancedConfigNameHelper.Suite.SuiteOfflineLicense);

        // Published last so the new set holds both writes; the steps share no transaction.
        PublishConfigurationSet();
    }
}
