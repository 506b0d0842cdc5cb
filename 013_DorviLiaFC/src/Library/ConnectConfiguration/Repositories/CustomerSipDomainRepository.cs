/*
 * Validates tenant-scoped customer SIP domain entries and forwards them to the raw SQL handler. A
 * domain must pass a host-name check before any database call. Saving inserts when Id is null and
 * updates otherwise. If an update or delete changes nothing, a lookup by Id decides between an
 * access error naming the owning tenant and a plain not-found outcome.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorviLia.FC.Database.TenantConfiguration;
using DorviLia.FC.Library.ConnectConfiguration.Database;

namespace DorviLia.FC.Library.ConnectConfiguration.Repositories
{
    public class CustomerSipDomainRepository : ICustomerSipDomainRepository
    {
        /// <summary>
        /// Assigned only in the constructor and used by every method.
        /// </summary>
        private ICustomerSipDomainRawSqlHandler _dbHandler;

        public CustomerSipDomainRepository(ICustomerSipDomainRawSqlHandler dbHandler)
        {
            _dbHandler = dbHandler;
        }

        public async Task<List<CustomerSipDomainRow>> GetAllCustomerSipDomains()
        {
            return await _dbHandler.FetchAllCustomerSipDomains();
        }

        public async Task<List<CustomerSipDomainRow>> GetCustomerSipDomainsForSingleTenant(string tenantId)
        {
            // Blank tenant ids are rejected before the handler is called, not only null ones.
            if (string.IsNullOrWhiteSpace(tenantId))
                throw new ArgumentNullException(nameof(tenantId));
            return await _dbHandler.FetchAllCustomerSipDomainsForTenant(tenantId);
        }

        public async Task<CustomerSipDomainRow?> SaveCustomerSipDomainItem(CustomerSipDomainItem item)
        {
            ArgumentNullException.ThrowIfNull(item);
            if (string.IsNullOrWhiteSpace(item.TenantId))
                throw new ArgumentNullException(nameof(item.TenantId));
            if (string.IsNullOrEmpty(item.FromSipDomain) || !item.FromSipDomain.Contains(".") || Uri.CheckHostName(item.FromSipDomain) == UriHostNameType.Unknown)
                throw new ArgumentException($"'{item.FromSipDomain}' is not a valid sip domain.", nameof(item.FromSipDomain));

            // new item
            if (!item.Id.HasValue) return await _dbHandler.InsertCustomerSipDomain(new CustomerSipDomainRow { Id = null, CreatedAtUtc = DateTimeOffset.UtcNow, ModifiedAtUtc = DateTimeOffset.UtcNow, TenantId = item.TenantId, FromSipDomain = item.FromSipDomain });
            // Reached only with an Id. Zero or negative throws; 1 and up continue to the update.
            if (item.Id.HasValue && item.Id < 1) throw new ArgumentOutOfRangeException(nameof(item.Id));

            // update existing:
            CustomerSipDomainRow? updatedItem = await _dbHandler.UpdateCustomerSipDomain(new CustomerSipDomainRow { CreatedAtUtc = default, ModifiedAtUtc = DateTimeOffset.UtcNow, Id = item.Id.Value, TenantId = item.TenantId, FromSipDomain = item.FromSipDomain });
            if (updatedItem != null) return updatedItem;
            // Runs only when the update returned null. A found row means the Id belongs elsewhere
            // than this tenant; otherwise the Id does not exist and ArgumentException follows.
            var existingItemindb = await _dbHandler.FetchSingleCustomerSipDomain(item.Id.Value);
            if (existingItemindb != null)
                throw new AccessViolationException($"TenantId '{item.TenantId}' does not have access to update sip domain item with id '{item.Id}', it belongs to tenant '{existingItemindb?.TenantId}'.");
            throw new ArgumentException($"Can't update, the sent Id '{item.Id}' does not exist.", nameof(item.Id));
        }

        public async Task DeleteCustomerSipDomainItem(string tenantId, int id)
        {
            if (string.IsNullOrWhiteSpace(tenantId))
                throw new ArgumentNullException(nameof(tenantId));
            if (id < 1)
                throw new ArgumentNullException(nameof(id));
            // True means the row was deleted, and no further lookup is made.
            if (await _dbHandler.DeleteCustomerSipDomainItem(tenantId, id))
                return;

            // if there is no data, it means we can't delete, maybe the user does not have access to delete (different tenant), maybe data was already deleted. 
            var itemInDb = await _dbHandler.FetchSingleCustomerSipDomain(id);
            // If the row no longer exists at all, the method ends quietly, so repeating a delete
            // does not throw.
            if (itemInDb != null)
                throw new AccessViolationException($"TenantId '{tenantId}' does not have access to delete sip domain item with id '{id}', it belongs to tenant '{itemInDb?.TenantId}'.");
        }
    }
}
