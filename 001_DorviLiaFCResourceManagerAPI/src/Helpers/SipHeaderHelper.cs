/*
 * Reads SIP header values. Support for REFER comes from a case-insensitive match in the
 * allowed-methods value, and null gives false. The vendor label comes from User-Agent: the first
 * of zoom, lifesize or cisco found wins, otherwise "Other".
 */
namespace DorviLia.FC.ResourceManagerAPI.Helpers;

public static class SipHeaderHelper
{
    public static bool CallerSupportsSipRefer(string? allowedMethods)
    {
        return allowedMethods?.Contains("REFER", StringComparison.OrdinalIgnoreCase) ?? false;
    }

    public static string GetCallerDeviceVendor(string? userAgent)
    {
        if (string.IsNullOrEmpty(userAgent))
            return "Other";

        if (userAgent.Contains("zoom", StringComparison.OrdinalIgnoreCase))
            return "Zoom";

        if (userAgent.Contains("lifesize", StringComparison.OrdinalIgnoreCase))
            return "LifeSize";

        if (userAgent.Contains("cisco", StringComparison.OrdinalIgnoreCase))
            return "Cisco";

        return "Other";
    }
}
