/*
 * Gives JSON views of single video endpoints from the Config's "endpoints" list, which
 * ConfigAdapter fills with enabled endpoints only. An endpoint is found either by its unique id or
 * by its Webex device id. The first match is serialized with Newtonsoft.Json, and an empty string
 * is returned when there is no match.
 */
using Newtonsoft.Json;
using DorviLia.ConferenceControl.Models.Config;
using DorviLia.Core.Integrations;
using System.Linq;

namespace DorviLia.ConferenceControl.ConfigManagement
{
    public class EndpointConfigInformation : IEndpointConfigInformation
    {
        private Models.Config.Config _config;

        public EndpointConfigInformation(Models.Config.Config config)
        {
            _config = config;
        }

        public string GetEndpointInformation(string uniqueId)
        {
            // An empty list or no matching UniqueId gives string.Empty; when several endpoints
            // share the id, the first in list order is returned.
            if (_config.CoreDBvideoEndpoints["endpoints"].Count == 0 ||
                !_config.CoreDBvideoEndpoints["endpoints"].Any(v => v.UniqueId == uniqueId))
            {
                return string.Empty;
            }
            return JsonConvert.SerializeObject(_config.CoreDBvideoEndpoints["endpoints"].First(v => v.UniqueId == uniqueId));
        }

        public string GetWebexEndpointInformation(string webexDeviceId)
        {
            // Same lookup as above, matched on WebexDeviceId instead of UniqueId.
            if (_config.CoreDBvideoEndpoints["endpoints"].Count == 0 ||
                !_config.CoreDBvideoEndpoints["endpoints"].Any(v => v.WebexDeviceId == webexDeviceId))
            {
                return string.Empty;
            }
            return JsonConvert.SerializeObject(_config.CoreDBvideoEndpoints["endpoints"].First(v => v.WebexDeviceId == webexDeviceId));
        }
    }

}
