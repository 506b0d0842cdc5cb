/*
 * Validates tenant-scoped requests for calling SIP whitelist entries and passes them to the raw
 * SQL handler, which does all the storage. A save inserts when the item has no Id and updates
 * otherwise. When an update or delete affects nothing, a fetch by Id tells a row held by another
 * tenant, reported as AccessViolationException, apart from a missing one. Reads return the
 * handler's lists unchanged.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorviLia.FC.Database.TenantConfiguration;
using DorviLia.FC.Library.ConnectConfiguration.Database;

namespace DorviLia.FC.Library.ConnectConfiguration.Repositories
{
    public class CallingSipWhitelistRepository : ICallingSipWhitelistRepository
    {
        /// <summary>
        /// Set once by the constructor. Every method goes through it, and the class keeps no other
        /// state.
        /// </summary>
        private ICallingSipWhitelistRawSqlHandler _dbHandler;

        public CallingSipWhitelistRepository(ICallingSipWhitelistRawSqlHandler dbHandler)
        {
            _dbHandler = dbHandler;
        }

        public async Task<List<CallingSipWhitelistRow>> GetAllCallingSipWhitelists()
        {
            return await _dbHandler.FetchAllCallingSipWhitelists();
        }

        public async Task<List<CallingSipWhitelistRow>> GetCallingSipWhitelistForSingleTenant(string tenantId)
        {
            // Empty or whitespace ids are rejected as well as null, so the handler never gets a
            // blank tenant.
            if (string.IsNullOrWhiteSpace(tenantId))
                throw new ArgumentNullException(nameof(tenantId));
            return await _dbHandler.FetchAllCallingSipWhitelistsForTenant(tenantId);
        }

        public async Task<CallingSipWhitelistRow?> SaveCallingSipWhitelistItem(CallingSipWhitelistitem item)
        {
            ArgumentNullException.ThrowIfNull(item);
            if (string.IsNullOrWhiteSpace(item.TenantId))
                throw new ArgumentNullException(nameof(item.TenantId));

            // new item
            if (!item.Id.HasValue) return await _dbHandler.InsertCallingSipWhitelist(new CallingSipWhitelistRow { Id = null, CreatedAtUtc = DateTimeOffset.UtcNow, ModifiedAtUtc = DateTimeOffset.UtcNow, TenantId = item.TenantId, CallingSipPattern = item.CallingSipPattern });
            // Only reached when Id has a value. For example, Id 0 or -5 throws here, while Id 7
            // goes on to the update.
            if (item.Id.HasValue && item.Id < 1) throw new ArgumentOutOfRangeException(nameof(item.Id));

            // update existing:
            CallingSipWhitelistRow? updatedItem = await _dbHandler.UpdateCallingSipWhitelist(new CallingSipWhitelistRow { CreatedAtUtc = default, ModifiedAtUtc = DateTimeOffset.UtcNow, Id = item.Id.Value, TenantId = item.TenantId, CallingSipPattern = item.CallingSipPattern });
            if (updatedItem != null) return updatedItem;
            // A null update result leads to this lookup by Id. A found row means the Id exists but
            // was not updated for this tenant; no row means the Id is unknown.
            var existingItemindb = await _dbHandler.FetchSingleCallingSipWhitelist(item.Id.Value);
            if (existingItemindb != null)
                throw new AccessViolationException($"TenantId '{item.TenantId}' does not have access to update whitelist item with id '{item.Id}', it belongs to tenant '{existingItemindb?.TenantId}'.");
            throw new ArgumentException($"Can't update, the sent Id '{item.Id}' does not exist.", nameof(item.Id));
        }

        public async Task DeleteCallingSipWhitelistItem(string tenantId, int id)
        {
            if (string.IsNullOrWhiteSpace(tenantId))
                throw new ArgumentNullException(nameof(tenantId));
            if (id < 1)
                throw new ArgumentNullException(nameof(id));
            // A true result means a row was removed, and nothing more is checked.
            if (await _dbHandler.DeleteCallingSipWhitelistItem(tenantId, id))
                return;

            // if there is no data, it means we can't delete, maybe the user does not have access to delete (different tenant), maybe data was already deleted. 
            var itemInDb = await _dbHandler.FetchSingleCallingSipWhitelist(id);
            // When no row with this Id exists either, the method returns without error, so
            // deleting an already deleted Id does nothing.
            if (itemInDb != null)
                throw new AccessViolationException($"TenantId '{tenantId}' does not have access to delete whitelist item with id '{id}', it belongs to tenant '{itemInDb?.TenantId}'.");
        }
    }
}
