/*
 * Turns a JSON config value into gateway cloud connections and keeps only the ones that are usable
 * for the gateway.
 */
#nullable enable

using Newtonsoft.Json;

using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;

namespace DorviLia.Appliance.Core.Library.Config;

public static class ConnectionsHelper
{
    #region GatewayCloud
    public static List<GatewayCloudConnection> GetConnections_gatewaycloud(string? configValue)
    {
        if (configValue is null)
            return [];

        var configs = JsonConvert.DeserializeObject<List<GatewayCloudConnection>>(configValue);

        // A JSON null gives an empty list. Otherwise an entry is kept only if its type is GATEWAY,
        // its integrations include GATEWAY and it is enabled.
        return configs is null
            ? []
            : configs.Where(c => c.ConnectionType == ConnectionType.GATEWAY && c.ApiIntegration.Contains(APIIntegration.GATEWAY) && c.Enabled).ToList();
    }
    #endregion
}
