using DorviLia.DalroTra.Models;

namespace DorviLia.Appliance.Core.Library.Config.Models
{
    /// <summary>
    /// The GatewayCloudService connection: the gateway type ("self-hosted", "partner cloud" or a
    /// cloud), its clouds and the tenant key and secret.
    /// </summary>
    public class GatewayCloudConnection : Connection
    {
        public string GatewayType { get; set; }

        public List<GatewayCloudUserDetail> GatewayClouds { get; set; }

        public SynergyCloudSecurity GatewaySecurity { get; set; }
    }
}
