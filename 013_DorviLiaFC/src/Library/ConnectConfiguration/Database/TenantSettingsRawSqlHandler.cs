using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.FC.Database.TenantConfiguration;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace DorviLia.FC.Library.ConnectConfiguration.Database
{
    /// <summary>
    /// Handles the Tenant Settings database queries.
    /// </summary>
    public class TenantSettingsRawSqlHandler : ITenantSettingsRawSqlHandler
    {
        private readonly IDbConnectionFactory _dbConnectionFactory;

        /// <summary>
        /// The columns for the select query for the full setting list.
        /// </summary>
        private const string SelectColumnsTenantSettings = "tenantid, settingkey, settingvalue, createdat_utc CreatedAtUtc, modifiedat_utc ModifiedAtUtc";

        /// <summary>
        /// Creates a new instance of the Tenant Settings handler.
        /// </summary>
        /// <param name="dbConnectionFactory">Specifies the online connection provider.</param>
        public TenantSettingsRawSqlHandler(IDbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Fetches a setting by its tenant id and setting key.
        /// </summary>
        public async Task<TenantSettingRow> FetchByTenantIdAndKey(string tenantId, string settingKey)
        {
            // Use a connection and fetch the data.
            using var conn = _dbConnectionFactory.GetDbConnection();

            // Yields null when the tenant has no setting stored under that key.
            return await conn.QuerySingleOrDefaultAsync<TenantSettingRow>(@$"SELECT {SelectColumnsTenantSettings} FROM synergyconnect.tenantsettings WHERE tenantid = @TenantId AND settingkey = @SettingKey;", new { TenantId = tenantId, SettingKey = settingKey });
        }

        /// <summary>
        /// Fetches all of the settings across all tenants from the FC server.
        /// </summary>
        public async Task<IEnumerable<TenantSettingRow>> FetchAll()
        {
            // Use a connection and fetch the data.
            using var conn = _dbConnectionFactory.GetDbConnection();
            // Dapper buffers the rows by default, so the returned enumerable can still be read
            // after the connection is disposed.
            return await conn.QueryAsync<TenantSettingRow>(@$"SELECT {SelectColumnsTenantSettings} FROM synergyconnect.tenantsettings;");
        }

        /// <summary>
        /// Inserts and updates a single tenant setting (row) into the server.
        /// </summary>
        public async Task<TenantSettingRow> Save(TenantSettingRow row)
        {
            using var conn = _dbConnectionFactory.GetDbConnection();
            // This is an upsert keyed on (tenantid, settingkey). A second save for the same pair
            // overwrites the value and the modified time but keeps the first createdat_utc.
            // RETURNING yields one row in both cases, so QuerySingleAsync always finds one.
            return await conn.QuerySingleAsync<TenantSettingRow>(@$"INSERT INTO synergyconnect.tenantsettings
            (tenantid, settingkey, settingvalue, createdat_utc, modifiedat_utc)
     VALUES (@TenantId, @SettingKey, @SettingValue, @CreatedAtUtc, @ModifiedAtUtc)
ON CONFLICT (tenantid, settingkey) DO UPDATE
      SET settingvalue = EXCLUDED.settingvalue,
          modifiedat_utc = EXCLUDED.modifiedat_utc
  RETURNING {SelectColumnsTenantSettings}", row);
        }

        /// <summary>
        /// Deletes a tenant setting from the given tenant.
        /// </summary>
        public async Task Delete(string tenantId, string settingKey)
        {
            // Use a connection and delete the data.
            using var conn = _dbConnectionFactory.GetDbConnection();
            // Deleting a key that does not exist affects no rows and raises no error.
            await conn.ExecuteAsync(@"DELETE FROM synergyconnect.tenantsettings WHERE tenantid = @TenantId AND settingkey = @SettingKey;", new { TenantId = tenantId, SettingKey = settingKey });
        }
    }
}
