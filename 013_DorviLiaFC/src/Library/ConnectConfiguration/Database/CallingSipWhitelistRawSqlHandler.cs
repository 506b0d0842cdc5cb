using Dapper;
using Npgsql;
using DorviLia.Appliance.Core.Library;
using DorviLia.FC.Database.TenantConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace DorviLia.FC.Library.ConnectConfiguration.Database
{
    /// <summary>
    /// Reads and writes each tenant's calling SIP address patterns, opening a new connection per
    /// call. The snake_case timestamp columns are aliased to CreatedAtUtc and ModifiedAtUtc so that
    /// Dapper can map them onto the row's properties.
    /// </summary>
    public class CallingSipWhitelistRawSqlHandler : ICallingSipWhitelistRawSqlHandler
    {
        readonly IDbConnectionFactory _dbConnectionFactory;

        /// <summary>
        /// The columns for the fulll list.
        /// </summary>
        private const string SelectColumnsTenantCallingSipWhitelists = "id, createdat_utc CreatedAtUtc, modifiedat_utc ModifiedAtUtc, tenantid, calling_sip_pattern CallingSipPattern";

        /// <summary>
        /// Creates a new instance of the calling sip whitelist raw sql handler.
        /// </summary>
        /// <param name="dbConnectionFactory">Specifies the online connection provider.</param>
        public CallingSipWhitelistRawSqlHandler(IDbConnectionFactory dbConnectionFactory)
        {
            //Save the argument
            this._dbConnectionFactory = dbConnectionFactory;
        }


        /// <summary>
        /// Fetches a list of items.
        /// </summary>
        public async Task<List<CallingSipWhitelistRow>> FetchAllCallingSipWhitelists()
        {
            //Fetch the items with no filter
            using var conn = _dbConnectionFactory.GetDbConnection();
            return (await conn.QueryAsync<CallingSipWhitelistRow>(@$"SELECT {SelectColumnsTenantCallingSipWhitelists} FROM synergyconnect.tenantcallingsipwhitelists;")).ToList();
        }


        /// <summary>
        /// Fetches a list of items just for the given tenant.
        /// </summary>
        public async Task<List<CallingSipWhitelistRow>> FetchAllCallingSipWhitelistsForTenant(string tenantId)
        {
            //Fetch the items of the tenant
            using var conn = _dbConnectionFactory.GetDbConnection();
            return (await conn.QueryAsync<CallingSipWhitelistRow>(@$"SELECT {SelectColumnsTenantCallingSipWhitelists} FROM synergyconnect.tenantcallingsipwhitelists WHERE tenantId = @TenantId;", new { TenantId = tenantId })).ToList();
        }


        /// <summary>
        /// Fetches only a single item.
        /// </summary>
        public async Task<CallingSipWhitelistRow?> FetchSingleCallingSipWhitelist(int? itemId)
        {
            //Fetch the item with the given id or return null if not found
            using var conn = _dbConnectionFactory.GetDbConnection();
            // A null itemId matches no row, because Id = NULL is never true in SQL, so the result
            // is null. A missing id also gives null.
            return await conn.QuerySingleOrDefaultAsync<CallingSipWhitelistRow>(@$"SELECT {SelectColumnsTenantCallingSipWhitelists} FROM synergyconnect.tenantcallingsipwhitelists WHERE Id = @ItemId;", new { ItemId = itemId });
        }



        /// <summary>
        /// Saves an item into the server.
        /// </summary>
        public async Task<CallingSipWhitelistRow> InsertCallingSipWhitelist(CallingSipWhitelistRow row)
        {
            using var conn = _dbConnectionFactory.GetDbConnection();
            // Id is not in the column list, so its value comes from the table. RETURNING hands
            // back the stored row, including that id, in the same shape as the selects.
            return await conn.QuerySingleOrDefaultAsync<CallingSipWhitelistRow>(@$"INSERT INTO synergyconnect.tenantcallingsipwhitelists
            (createdat_utc, modifiedat_utc, tenantid, calling_sip_pattern)
     VALUES (@CreatedAtUtc,@ModifiedAtUtc,@TenantId,@CallingSipPattern)
  RETURNING {SelectColumnsTenantCallingSipWhitelists}", row);
        }


        /// <summary>
        /// Updates an item already in the server.
        /// </summary>
        /// <param name="row">Specifies the row to update in the server.</param>
        public async Task<CallingSipWhitelistRow> UpdateCallingSipWhitelist(CallingSipWhitelistRow row)
        {
            //Update the item and return it, or null if not found
            using var conn = _dbConnectionFactory.GetDbConnection();
            // Matching on both id and tenantid means an id owned by another tenant updates
            // nothing, and the call then returns null instead of a row.
            return await conn.QuerySingleOrDefaultAsync<CallingSipWhitelistRow>(@$"   UPDATE synergyconnect.tenantcallingsipwhitelists
      SET calling_sip_pattern = @CallingSipPattern,
          modifiedat_utc = @ModifiedAtUtc
    WHERE id = @Id
      AND tenantid = @TenantId
RETURNING {SelectColumnsTenantCallingSipWhitelists}", row);
        }



        /// <summary>
        /// Deletes the given item from the server.
        /// </summary>
        /// <param name="tenantId">Specifies the tenant id owning the item.</param>
        /// <param name="itemId">Specifies the item id.</param>
        /// <returns>Returns true if item was deleted.</returns>
        public async Task<bool> DeleteCallingSipWhitelistItem(string tenantId, int itemId)
        {
            using var conn = _dbConnectionFactory.GetDbConnection();
            // Returns false when no row matched. This includes an existing id that belongs to
            // another tenant.
            return (await conn.ExecuteAsync(@$"DELETE FROM synergyconnect.tenantcallingsipwhitelists WHERE id = @Id AND tenantid = @TenantId", new { Id = itemId, TenantId = tenantId })) > 0;
        }
    }
}
