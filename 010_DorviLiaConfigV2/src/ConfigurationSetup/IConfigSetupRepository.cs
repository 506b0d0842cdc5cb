namespace DorviLia.ConfigV2.ConfigurationSetup;

/// <summary>
/// The first-run choices, kept by key.
/// </summary>
public interface IConfigSetupRepository
{
    Task SaveConfigSetup<T>(string key, T value);
    Task<T?> LoadConfigSetup<T>(string key);
    Task<bool> IsConfigOptionSet(string key);
    Task ClearConfigSetup();
}
