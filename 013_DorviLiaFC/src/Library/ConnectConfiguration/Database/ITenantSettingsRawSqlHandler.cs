/*
 * Reads, saves and deletes tenant settings rows, which are addressed by the pair of tenant id and
 * setting key.
 */
using DorviLia.FC.Database.TenantConfiguration;

namespace DorviLia.FC.Library.ConnectConfiguration.Database;

public interface ITenantSettingsRawSqlHandler
{
    Task<TenantSettingRow> FetchByTenantIdAndKey(string tenantId, string settingKey);
    Task<IEnumerable<TenantSettingRow>> FetchAll();
    Task<TenantSettingRow> Save(TenantSettingRow row);
    Task Delete(string tenantId, string settingKey);
}
