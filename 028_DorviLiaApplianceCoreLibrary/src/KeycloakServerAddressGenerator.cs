/*
 * Builds an https Keycloak address ending in "/keycloak" from the trimmed external address, or
 * from the local IP when none is given; returns null when neither is non-blank.
 */
using DorviLia.Appliance.Core.Library.Network;

namespace DorviLia.Appliance.Core.Library;

public static class KeycloakServerAddressGenerator
{
    public static string? GetKeycloakServerAddress(string externalAddress)
    {
        string ip = string.IsNullOrWhiteSpace(externalAddress) ? NetworkHelper.GetMyIpAddress() : externalAddress.Trim();
        if (string.IsNullOrWhiteSpace(ip))
        {
            return null;
        }

        return "https://" + NetworkHelper.WrapIPv6Address(ip) + "/keycloak";
    }
}
