/*
 * Repository over calling SIP whitelist rows. Save takes an item model and returns a row or null;
 * delete needs the tenant id with the row id.
 */
using DorviLia.FC.Database.TenantConfiguration;

namespace DorviLia.FC.Library.ConnectConfiguration.Repositories;

public interface ICallingSipWhitelistRepository
{
    Task<List<CallingSipWhitelistRow>> GetAllCallingSipWhitelists();
    Task<List<CallingSipWhitelistRow>> GetCallingSipWhitelistForSingleTenant(string tenantId);
    Task<CallingSipWhitelistRow?> SaveCallingSipWhitelistItem(CallingSipWhitelistitem item);
    Task DeleteCallingSipWhitelistItem(string tenantId, int id);
}
