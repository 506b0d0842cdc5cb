/*
 * Record with an Id, a Type and the TenantId it belongs to, plus timestamps kept by
 * SynergyConnectBaseObject. The full constructor passes createdAtUtc, then modifiedAtUtc, to the
 * base.
 */
using System;

namespace DorviLia.FC.Library.Models
{
    public class ServiceProviderTenantCompactId : SynergyConnectBaseObject
    {
        public string? Id { get; set; }
        public string? Type { get; set; }
        public string? TenantId { get; set; }

        public ServiceProviderTenantCompactId() : base()
        {
        }

        public ServiceProviderTenantCompactId(string? id, string? type, string? tenantId, DateTime? createdAtUtc, DateTime? modifiedAtUtc)
            : base(createdAtUtc, modifiedAtUtc)
        {
            Id = id;
            Type = type;
            TenantId = tenantId;
        }
    }
}
