/*
 * SIP domain entry for a tenant, with its whitelist. The constructor presets Type to "SIP_DOMAIN",
 * and a later assignment can still replace it.
 */
using System;

namespace DorviLia.FC.Library.Models
{
    public class TenantSipDomain : SynergyConnectBaseObject
    {
        public TenantSipDomain() : base()
        {
            Type = "SIP_DOMAIN";
        }

        public int Id { get; set; }
        public string? TenantId { get; set; }
        public string? FromSipdomain { get; set; }
        public string? Whitelist { get; set; }
        public string? Type { get; set; }
    }
}
