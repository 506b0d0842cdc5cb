/*
 * Finds a configured video system in the application settings by its video system ID or Webex
 * device ID and returns it serialized as JSON. When no endpoint contains a match, it returns an
 * empty string. The internal lookups return the EndpointHardware itself, or null, for use inside
 * this library.
 */
using DorviLia.Core.Integrations;
using Newtonsoft.Json;
using DorviLia.SMS.Library.Models;
using System.Linq;

namespace DorviLia.SMS.Library
{
    public class EndpointConfigInformation : IEndpointConfigInformation
    {
        private readonly ApplicationSettings _applicationSettings;

        public EndpointConfigInformation(ApplicationSettings applicationSettings)
        {
            _applicationSettings = applicationSettings;
        }

        internal EndpointHardware GetEndpoint(string uniqueId)
        {
            // Endpoints group video systems: the first endpoint holding a match is found, then the
            // first matching video system inside it, so duplicate IDs resolve to the earliest one
            // in configuration order.
            Endpoint endpoint = _applicationSettings.endpoints.FirstOrDefault(e => e.VideoSystems.Any(v => v.VideoSystemId == uniqueId));

            if (endpoint == null)
            {
                return null;
            }
            
            return _applicationSettings.endpoints.First(e => e.VideoSystems.Any(v => v.VideoSystemId == uniqueId)).VideoSystems.First(v => v.VideoSystemId == uniqueId);
        }

        public string GetEndpointInformation(string uniqueId)
        {
            EndpointHardware endpoint = GetEndpoint(uniqueId);
            
            if (endpoint == null)
            {
                return string.Empty;
            }
            
            // Serialized with Json.NET's default settings.
            return JsonConvert.SerializeObject(endpoint);
        }

        internal EndpointHardware GetWebexEndpoint(string webexDeviceId)
        {
            Endpoint endpoint = _applicationSettings.endpoints.FirstOrDefault(e => e.VideoSystems.Any(v => v.WebexDeviceId == webexDeviceId));

            if (endpoint == null)
            {
                return null;
            }

            return _applicationSettings.endpoints.First(e => e.VideoSystems.Any(v => v.WebexDeviceId == webexDeviceId)).VideoSystems.First(v => v.WebexDeviceId == webexDeviceId);
        }

        public string GetWebexEndpointInformation(string webexDeviceId)
        {
            EndpointHardware endpoint = GetWebexEndpoint(webexDeviceId);

            if (endpoint == null)
            {
                return string.Empty;
            }

            return JsonConvert.SerializeObject(endpoint);
        }
    }
}
