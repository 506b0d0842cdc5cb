/*
 * Contract for saving gateway calls singly or in bulk, optionally with the compact tenant id
 * already resolved, looking that id up, and deleting with a boolean result.
 */
using DorviLia.FC.Library.Models;

namespace DorviLia.FC.ProvisioningAPI.Helpers
{
    public interface IProvisioningDbHelper
    {
        Task<GatewayCall> Save(GatewayCall gatewayCall);
        
        Task<GatewayCall> Save(GatewayCall gatewayCall, string compactTenantId);

        Task<List<GatewayCall>> Save(List<GatewayCall> gatewayCalls, string compactTenantId);
        
        Task<string> GetServiceProviderCompactTenantId(string tenantId);

        Task<bool> TryDelete(string tenantId, string gatewayCallId);
    }
}
