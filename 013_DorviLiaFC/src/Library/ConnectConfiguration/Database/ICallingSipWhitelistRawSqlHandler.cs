/*
 * Row-level access to calling SIP whitelist rows: all rows, one tenant's rows, a single row by id,
 * insert, update and delete.
 */
using DorviLia.FC.Database.TenantConfiguration;

namespace DorviLia.FC.Library.ConnectConfiguration.Database;

public interface ICallingSipWhitelistRawSqlHandler
{
    Task<List<CallingSipWhitelistRow>> FetchAllCallingSipWhitelists();
    Task<List<CallingSipWhitelistRow>> FetchAllCallingSipWhitelistsForTenant(string tenantId);
    /// <summary>
    /// Both the id and the result are nullable, so callers must handle the case where no row is
    /// returned.
    /// </summary>
    Task<CallingSipWhitelistRow?> FetchSingleCallingSipWhitelist(int? itemId);
    Task<CallingSipWhitelistRow> InsertCallingSipWhitelist(CallingSipWhitelistRow row);
    Task<CallingSipWhitelistRow> UpdateCallingSipWhitelist(CallingSipWhitelistRow row);
    Task<bool> DeleteCallingSipWhitelistItem(string tenantId, int itemId);
}
