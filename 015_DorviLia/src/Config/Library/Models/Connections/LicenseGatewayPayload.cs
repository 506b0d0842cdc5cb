/*
 * Carries a gateway type, a list of cloud user details and a security object, and maps them to the
 * camel-case JSON names gatewayType, gatewayClouds and gatewaySecurity.
 */
using Newtonsoft.Json;
using DorviLia.DalroTra;
using DorviLia.DalroTra.Models;
using System.Collections.Generic;

namespace DorviLia.Config.Library.Models.Connections
{
    public class LicenseGatewayPayload
    { 
        [JsonProperty("gatewayType")]
        public string GatewayType { get; set; }

        [JsonProperty("gatewayClouds")]
        public List<GatewayCloudUserDetail> gatewayClouds { get; set; }

        [JsonProperty("gatewaySecurity")]
        public SynergyCloudSecurity gatewaySecurity { get; set; }
    }
}
