/*
 * Builds SIP dial URIs for gateway calls: a common URI derived from the meeting, and an endpoint
 * URI with a random part.
 */
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Helpers;

namespace DorviLia.FC.ProvisioningAPI.Helpers;

public static class RandomUriHelper
{
    private const int SipUriRandomLength = 8;

    public static string CreateCommonDialUri(string meetingId, string meetingTypeIdentifier, string sipDomain, ILogger logger)
    {
        // Returns null instead of throwing when any input is unusable.
        if (string.IsNullOrWhiteSpace(meetingId) 
            || string.IsNullOrWhiteSpace(sipDomain)
            || ConnectMeetingTypeIdentifier.IsValidForProvisioning(meetingTypeIdentifier) == false)
        {
            return null;
        }

        // Uses the lowercased first letter of the type, so type 'Abc', meeting '123' and domain
        // 'd' give 'a.123@d'.
        var typeChar = meetingTypeIdentifier.ToLower().First();

        return $"{typeChar}.{meetingId}@{sipDomain}";
    }

    public static string GenerateUniqueUri(string domainPrefix, string domain, string compactTenantId, ILogger logger)
    {
        var randomChars = RandomStringGenerator.GenerateOnlySipUriCharacters(SipUriRandomLength);
        return $"{domainPrefix}{randomChars}.{compactTenantId}@{domain}";
    }
}
