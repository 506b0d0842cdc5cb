// ReSharper disable once CheckNamespace
namespace DorviLia.Appliance.Core.Library.Config;

/// <summary>
/// Exposes ConfigDbApikeyHelper as an ILicenseApiKeyStore.
/// </summary>
public class ConfigDbLicenseApiKeyStore(IDbConnectionFactory dbConnectionFactory) : ILicenseApiKeyStore
{
    private readonly ConfigDbApikeyHelper _helper = new(dbConnectionFactory);
    /// <summary>
    /// A missing key comes back as an empty string, and saving also publishes a new configuration
    /// set.
    /// </summary>
    public string GetApiKey() => this._helper.GetApikey() ?? string.Empty;
    public void SaveApiKey(string apiKey) => this._helper.SaveApikeyAndPublish(apiKey);
}
