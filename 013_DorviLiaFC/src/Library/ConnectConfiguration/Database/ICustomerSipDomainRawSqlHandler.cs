/*
 * Row-level access to customer SIP domain rows: all rows, one tenant's rows, a single row by id,
 * insert, update and delete.
 */
using DorviLia.FC.Database.TenantConfiguration;

namespace DorviLia.FC.Library.ConnectConfiguration.Database;

public interface ICustomerSipDomainRawSqlHandler
{
    Task<List<CustomerSipDomainRow>> FetchAllCustomerSipDomains();
    Task<List<CustomerSipDomainRow>> FetchAllCustomerSipDomainsForTenant(string tenantId);
    Task<CustomerSipDomainRow?> FetchSingleCustomerSipDomain(int? itemId);
    Task<CustomerSipDomainRow> InsertCustomerSipDomain(CustomerSipDomainRow row);
    Task<CustomerSipDomainRow> UpdateCustomerSipDomain(CustomerSipDomainRow row);
    /// <summary>
    /// Delete needs both the tenant id and the item id, and reports the outcome as a bool.
    /// </summary>
    Task<bool> DeleteCustomerSipDomainItem(string tenantId, int itemId);
}
