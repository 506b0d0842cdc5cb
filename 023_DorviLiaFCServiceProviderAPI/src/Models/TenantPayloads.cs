using DorviLia.FC.Library.Models;

namespace DorviLia.FC.ServiceProviderAPI.Models
{
    /// <summary>
    /// The request of every tenant route. Unlike 028's Spapi payload, Active stays null when left
    /// out, so create defaults it to true and update keeps the stored value.
    /// </summary>
    public class TenantRequestPayload
    {
        public string? TenantId { get; set; }
        public string? ContractId { get; set; }
        public string? CustomerName { get; set; }
        public bool? Active { get; set; }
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
