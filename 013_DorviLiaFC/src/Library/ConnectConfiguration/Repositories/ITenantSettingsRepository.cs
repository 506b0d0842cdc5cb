/*
 * Tenant settings by tenant id and key. Save takes the raw value, which may be null, and returns
 * the row or null.
 */
using DorviLia.FC.Database.TenantConfiguration;

namespace DorviLia.FC.Library.ConnectConfiguration.Repositories;

public interface ITenantSettingsRepository
{
    Task<TenantSettingRow?> GetByTenantIdAndKey(string tenantId, string settingKey);
    Task<IEnumerable<TenantSettingRow>> GetAll();
    Task<TenantSettingRow?> Save(string tenantId, string settingKey, string? settingValue);
    Task Delete(string tenantId, string settingKey);
}
