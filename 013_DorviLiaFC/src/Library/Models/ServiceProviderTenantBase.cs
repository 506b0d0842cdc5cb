/*
 * Base record of a service provider tenant: its ids, customer name, contract id and whether it is
 * active, with timestamps kept by SynergyConnectBaseObject. The full constructor passes
 * createdAt_utc, then modifiedAt_utc, to the base. It sets every property except CompactTenantId,
 * which stays null until it is assigned.
 */
using System;

namespace DorviLia.FC.Library.Models
{
    public class ServiceProviderTenantBase : SynergyConnectBaseObject
    {

        public string? Id { get; set; }
        public string? TenantId { get; set; }
        public string? CompactTenantId {  get; set; }
        public string? CustomerName { get; set; }
        public string? ContractId { get; set; }
        public bool Active { get; set; }

        public ServiceProviderTenantBase(string? id, string? tenantId, string? customerName, string? contractId, bool active, DateTime? createdAt_utc, DateTime? modifiedAt_utc)
            : base(createdAt_utc, modifiedAt_utc)
        {
            Id = id;
            TenantId = tenantId;
            CustomerName = customerName;
            ContractId = contractId;
            Active = active;
        }

        public ServiceProviderTenantBase() : base()
        {
        }
    }
}
