/*
 * Gets, saves and deletes a tenant's customer SIP domain items and calling SIP whitelist items.
 * Deletes take the tenant id with the item id, while saves take only the item.
 */
using DorviLia.FC.Database.TenantConfiguration;

namespace DorviLia.FC.Library.ConnectConfiguration.Client;

public interface ITenantConfigurationRabbitClient
{
    Task<List<CustomerSipDomainItem>> GetCustomerSipDomainItemsV1(string tenantId);
    Task DeleteCustomerSipDomainItemV1(string tenantId, int itemId);
    Task<CustomerSipDomainItem> SaveCustomerSipDomainItemV1(CustomerSipDomainItem item);
    Task<List<CallingSipWhitelistitem>> GetCallingSipWhitelistV1(string tenantId);
    Task DeleteCallingSipWhitelistItemV1(string tenantId, int itemId);
    Task<CallingSipWhitelistitem> SaveCallingSipWhitelistItemV1(CallingSipWhitelistitem item);
}
