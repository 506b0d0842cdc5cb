/*
 * Implements endpoint information lookup with no configuration: both methods return the identifier
 * they are given, unchanged.
 */
using DorviLia.Core.Integrations;

namespace DorviLia.ConfigV2.Helpers;

public class EndpointConfigInformationNoConfig : IEndpointConfigInformation
{
    public string GetWebexEndpointInformation(string webexDeviceId)
    {
        return webexDeviceId;
    }
    public string GetEndpointInformation(string uniqueId)
    {
        return uniqueId;
    }
}
