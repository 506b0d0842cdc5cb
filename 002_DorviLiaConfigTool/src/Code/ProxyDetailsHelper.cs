/*
 * Decides whether a payload carries proxy server settings for a given config id. Both methods
 * consult the database's per-config proxy option. When the option is off the details are null;
 * otherwise the stored proxy details are returned or attached to the payload.
 */
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models;
using DorviLia.ConfigTool.Models;

namespace DorviLia.ConfigTool.Code
{
    public class ProxyDetailsHelper : IProxyDetailsHelper
    {
        private readonly IDbHandler _dbHandler;

        public ProxyDetailsHelper(IDbHandler dbHandler)
        {
            _dbHandler = dbHandler;
        }

        /// <summary>
        /// The proxy details are read before the option is checked, so both database calls run even
        /// when null is returned.
        /// </summary>
        public ProxyServerDetails GetProxyServerDetails(ConfigIds configId)
        {
            var proxyServerDetails = _dbHandler.GetProxyDetails();
            var useProxy = _dbHandler.GetProxyOptions(configId);


            if (!useProxy)
            {
                return null;
            }

            return proxyServerDetails;
        }

        public void SetProxyDetails(PayloadBase payload, ConfigIds configId)
        {
            // Cleared first so that a payload never keeps earlier proxy details when the option is
            // off.
            payload.ProxyServerDetails = null;
            bool useProxy = _dbHandler.GetProxyOptions(configId);
            if (useProxy)
            {
                payload.ProxyServerDetails = GetProxyServerDetails(configId);
            }
        }
    }
}
