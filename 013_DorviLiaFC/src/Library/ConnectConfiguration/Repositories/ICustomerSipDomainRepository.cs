/*
 * Repository over customer SIP domain rows. Save takes an item model and returns a row or null;
 * delete needs the tenant id with the row id.
 */
using DorviLia.FC.Database.TenantConfiguration;

namespace DorviLia.FC.Library.ConnectConfiguration.Repositories;

public interface ICustomerSipDomainRepository
{
    Task<List<CustomerSipDomainRow>> GetAllCustomerSipDomains();
    Task<List<CustomerSipDomainRow>> GetCustomerSipDomainsForSingleTenant(string tenantId);
    Task<CustomerSipDomainRow?> SaveCustomerSipDomainItem(CustomerSipDomainItem item);
    Task DeleteCustomerSipDomainItem(string tenantId, int id);
}
