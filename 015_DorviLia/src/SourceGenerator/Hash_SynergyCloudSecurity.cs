/*
 * Holds a gateway tenant key and secret as immutable strings, with null source values becoming
 * empty and a null object leaving both null.
 */
using DorviLia.DalroTra.Models;

namespace DorviLia.SourceGenerator
{
    public readonly struct Hash_SynergyCloudSecurity
    {
        public readonly string GatewayTenantKey;
        public readonly string GatewayTenantSecret;

        public Hash_SynergyCloudSecurity(SynergyCloudSecurity obj)
        {
            GatewayTenantKey = default; 
            GatewayTenantSecret = default;
            if (obj == null)
                return;
            
                GatewayTenantKey = obj.GatewayTenantKey ?? string.Empty;
                GatewayTenantSecret = obj.GatewayTenantSecret ?? string.Empty;
        }
    }
}
