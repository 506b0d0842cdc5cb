/*
 * Validates tenant id and setting key for per-tenant settings and forwards each call to the raw
 * SQL handler. A setting is addressed by the pair of tenant id and key. Only the value may be
 * null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorviLia.FC.Database.TenantConfiguration;
using DorviLia.FC.Library.ConnectConfiguration.Database;

namespace DorviLia.FC.Library.ConnectConfiguration.Repositories;

public class TenantSettingsRepository : ITenantSettingsRepository
{
    private ITenantSettingsRawSqlHandler _dbHandler;

    public TenantSettingsRepository(ITenantSettingsRawSqlHandler dbHandler)
    {
        _dbHandler = dbHandler;
    }

    public async Task<TenantSettingRow?> GetByTenantIdAndKey(string tenantId, string settingKey)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new ArgumentNullException(nameof(tenantId));
        if (string.IsNullOrWhiteSpace(settingKey))
            throw new ArgumentNullException(nameof(settingKey));
        // The result is nullable, so callers must handle a null row for the pair.
        return await _dbHandler.FetchByTenantIdAndKey(tenantId, settingKey);
    }

    public async Task<IEnumerable<TenantSettingRow>> GetAll()
    {
        return await _dbHandler.FetchAll();
    }

    /// <summary>
    /// Tenant and key are required and must not be blank. settingValue may be null and is passed on
    /// as given.
    /// </summary>
    public async Task<TenantSettingRow?> Save(string tenantId, string settingKey, string? settingValue)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new ArgumentNullException(nameof(tenantId));
        if (string.IsNullOrWhiteSpace(settingKey))
            throw new ArgumentNullException(nameof(settingKey));

        // Both timestamps are set to the same current UTC time here, and the row the handler
        // returns is passed back unchanged.
        return await _dbHandler.Save(
            new TenantSettingRow()
            {
                TenantId = tenantId,
                SettingKey = settingKey,
                SettingValue = settingValue,
                CreatedAtUtc = DateTimeOffset.UtcNow,
                ModifiedAtUtc = DateTimeOffset.UtcNow
            });
    }

    public async Task Delete(string tenantId, string settingKey)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new ArgumentNullException(nameof(tenantId));
        if (string.IsNullOrWhiteSpace(settingKey))
            throw new ArgumentNullException(nameof(settingKey));
        // Nothing is returned, so the caller cannot tell from this method whether a row was
        // removed.
        await _dbHandler.Delete(tenantId, settingKey);
    }
}
