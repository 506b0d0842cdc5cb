/*
 * Finds one endpoint in the injected Config's Endpoints list, by unique id or by Webex device id.
 * It returns that endpoint serialized to JSON with Newtonsoft, or an empty string when nothing
 * matches.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Core.Integrations;
using DorviLia.lorravo.Database.OtherRepositories;
using DorviLia.lorravo.Models;

namespace DorviLia.lorravo.ConfigManagement
{
    public class EndpointConfigInformation : IEndpointConfigInformation
    {
        public EndpointConfigInformation(
            IConfig<Config> config)
        {
            _config = (Config)config;
        }

        // Backing variables
        readonly Config _config;

        public string GetEndpointInformation(string uniqueId)
        {
            // The Count check only exits early on an empty list, since Any already returns false
            // there. When several endpoints share an id, First takes the earliest in list order.
            if (_config.Endpoints.Count == 0 || !_config.Endpoints.Any(v => v.UniqueId == uniqueId))
            {
                return string.Empty;
            }

            return JsonConvert.SerializeObject(_config.Endpoints.First(v => v.UniqueId == uniqueId));
        }
        public string GetWebexEndpointInformation(string webexDeviceId)
        {
            if (_config.Endpoints.Count == 0 || !_config.Endpoints.Any(v => v.WebexDeviceId == webexDeviceId))
            {
                return string.Empty;
            }

            return JsonConvert.SerializeObject(_config.Endpoints.First(v => v.WebexDeviceId == webexDeviceId));
        }
    }
}
