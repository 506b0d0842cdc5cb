using DorviLia.Appliance.Core.Library.Config.Models;

namespace DorviLia.Appliance.Core.Library.Config;

public class ConfigDbOfflinelicenseHelper : ConfigDbHelperBase
{
    public ConfigDbOfflinelicenseHelper(IDbConnectionFactory dbConnectionFactory) : base(dbConnectionFactory)
    {
            
    }

    public string GetOfflineLicenseRaw()
    {
        // Null when the key is absent; surrounding whitespace is removed.
        return this.GetAdvancedConfigValue(AdvancedConfigNameHelper.Suite.SuiteOfflineLicense)?.Trim();
    }
    public void SaveOfflinelicenseAndPublish(string offlinelicense)
    {
        var toSave = new AdvancedconfigItem {Id = AdvancedConfigNameHelper.Suite.SuiteOfflineLicense, Name = offlinelicense};
        // Saved without publishing; the publish below covers it.
        this.SaveAdvancedConfigToConfig(toSave);
            
        // Remove any old apikey, else the cached apikey will be used in Control, and not proxied to cloud
        var configidApikey = 1000;
        // Nulls the whole config 1000 value, so GetApikey then returns null.
        this.DeleteConfigurationsetdata(configidApikey);

        // Published after both writes, which do not share a transaction.
        this.PublishConfigurationSet();
    }
}
