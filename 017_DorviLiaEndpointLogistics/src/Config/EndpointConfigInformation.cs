/*
 * Looks up a video system in the shared ConfigModel, either by its unique id or by its Webex
 * device id. It returns the match serialized as JSON with Newtonsoft.Json, or an empty string when
 * nothing matches.
 */
using Newtonsoft.Json;
using DorviLia.Core.Integrations;
using DorviLia.EndpointLogistics.Models;

namespace DorviLia.EndpointLogistics.Config
{
    public class EndpointConfigInformation : IEndpointConfigInformation
    {
        private ConfigModel _config;

        public EndpointConfigInformation(ConfigModel configModel)
        {
            _config = configModel;
        }
        
        public string GetEndpointInformation(string uniqueId)
        {
            // Returning early on no match keeps First from throwing; when several entries share an
            // id, the earliest one is returned.
            if (!_config.VideoSystems.Any() || !_config.VideoSystems.Any(v=> v.UniqueId == uniqueId)) 
                return string.Empty;
            
            return JsonConvert.SerializeObject(_config.VideoSystems.First(v=> v.UniqueId == uniqueId));
        }
        
        public string GetWebexEndpointInformation(string webexDeviceId)
        {
            if (!_config.VideoSystems.Any() || !_config.VideoSystems.Any(v=> v.WebexDeviceId == webexDeviceId)) 
                return string.Empty;
            
            return JsonConvert.SerializeObject(_config.VideoSystems.First(v=> v.WebexDeviceId == webexDeviceId));
        }
    }
}
