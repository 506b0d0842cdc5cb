/*
 * Returns each given ID unchanged instead of looking up or serializing any endpoint data.
 */
using DorviLia.Core.Integrations;

namespace DorviLia.SMS.Library
{
    public class EndpointConfigInformationNoConfig : IEndpointConfigInformation
    {
        public string GetEndpointInformation(string uniqueId)
        {
            return uniqueId;
        }

        public string GetWebexEndpointInformation(string webexDeviceId)
        {
            return webexDeviceId;
        }
    }
}
