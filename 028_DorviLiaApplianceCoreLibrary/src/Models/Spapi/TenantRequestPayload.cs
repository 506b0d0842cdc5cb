/*
 * Request body for a tenant, with contract id, customer name and an Active flag that defaults to
 * true.
 */
namespace DorviLia.Appliance.Core.Library.Models.Spapi
{
    public class TenantRequestPayload
    {
        public string? ContractId { get; set; }
        public string? CustomerName { get; set; }

        public bool? Active { get; set; } = true;

    }
}
