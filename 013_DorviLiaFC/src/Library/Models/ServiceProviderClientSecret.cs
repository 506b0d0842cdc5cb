/*
 * Holds one client secret for a tenant, with timestamps kept by SynergyConnectBaseObject. The full
 * constructor copies its arguments into the properties and passes modifiedAt_utc, then
 * createdAt_utc, to the base.
 */
using System;

namespace DorviLia.FC.Library.Models
{
    public class ServiceProviderClientSecret : SynergyConnectBaseObject
    {
        public string? Id { get; set; }
        public string? ClientSecret { get; set; }
        public string? TenantId { get; set; }

        public ServiceProviderClientSecret(string? id, string? clientSecret, string? tenantId, DateTime? modifiedAt_utc, DateTime? createdAt_utc)
            : base(modifiedAt_utc, createdAt_utc)
        {
            Id = id;
            ClientSecret = clientSecret;
            TenantId = tenantId;
        }

        public ServiceProviderClientSecret() : base() { }
    }
}
