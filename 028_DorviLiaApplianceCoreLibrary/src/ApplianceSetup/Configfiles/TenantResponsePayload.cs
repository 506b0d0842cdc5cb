/*
 * Holds a tenant's id, client secret, compact id and active flag, with an empty constructor and
 * one that fills all but the compact id.
 */
namespace DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles
{
    public class TenantResponsePayload
    {
        public string TenantId { get; set; }
        public string ClientSecret { get; set; }
        public string CompactTenantId { get; set; }
        /// <summary>
        /// Nullable, so an unset flag stays null rather than false; the three-argument constructor
        /// always gives it a value.
        /// </summary>
        public bool? Active { get; set; }
        public TenantResponsePayload()
        {

        }
        /// <summary>
        /// CompactTenantId is left null here and must be assigned separately.
        /// </summary>
        public TenantResponsePayload(string tenantId, string clientSecret, bool active)
        {
            TenantId = tenantId;
            ClientSecret = clientSecret;
            Active = active;
        }
    }
}
