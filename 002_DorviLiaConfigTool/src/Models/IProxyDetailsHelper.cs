/*
 * Declares applying proxy details to a payload and looking them up per config id; the lookup may
 * return null.
 */
using DorviLia.Config.Library.Models;
using DorviLia.Appliance.Core.Library.Config;

namespace DorviLia.ConfigTool.Models
{
    public interface IProxyDetailsHelper {
        void SetProxyDetails(PayloadBase payload, ConfigIds configId);
        ProxyServerDetails? GetProxyServerDetails(ConfigIds configId);
    }
}
