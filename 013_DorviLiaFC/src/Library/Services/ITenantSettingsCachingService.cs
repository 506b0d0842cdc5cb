namespace DorviLia.FC.Library.Services;

public interface ITenantSettingsCachingService
{
    /// <summary>
    /// The caller chooses settingKey, and a plain bool cannot signal a missing setting.
    /// </summary>
    public bool GetIsJoinByIdAndPasswordEnabled(string tenantId, string settingKey);

    /// <summary>
    /// Gets the subset of tenant settings whose keys start with the specified prefix as a read-only dictionary.
    /// </summary>
    /// <param name="tenantId">The result is scoped to the specified tenant id.</param>
    /// <param name="settingKeyPrefix">The prefix used to filter setting keys.</param>
    /// <returns>A read-only dictionary of matching setting key/value pairs.</returns>
    IReadOnlyDictionary<string, string> GetSettingsByPrefix(string tenantId, string settingKeyPrefix);
}
