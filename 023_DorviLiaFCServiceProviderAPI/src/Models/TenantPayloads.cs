using DorviLia.FC.Library.Models;

namespace DorviLia.FC.ServiceProviderAPI.Models
{
    /// <summary>
    /// 028's Spapi request payload plus the TenantId that update, activate, deactivate and delete name.
    /// </summary>
    public class TenantRequestPayload : DorviLia.Appliance.Core.Library.Models.Spapi.TenantRequestPayload
    {
        public string? TenantId { get; set; }
    }

    /// <summary>
    /// A tenant as the API returns it, without its secret.
    /// </summary>
    public class TenantBaseResponsePayload : ServiceProviderTenantBase
    {
        public TenantBaseResponsePayload(string? id, string? tenantId, string? customerName, string? contractId, bool active, DateTime? createdAt_utc, DateTime? modifiedAt_utc)
            : base(id, tenantId, customerName, contractId, active, createdAt_utc, modifiedAt_utc)
        {
        }
    }

    public class TenantsListRequest
    {
        public DateTime? FromDateUtc { get; set; }
        public int Limit { get; set; }
        public int Offset { get; set; }
    }

    public class TenantsListResponse
    {
        public List<TenantBaseResponsePayload> Tenants { get; set; }
    }
}
