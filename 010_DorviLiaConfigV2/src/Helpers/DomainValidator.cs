/*
 * Checks whether a string is a dot-separated host name, accepting one trailing dot and rejecting
 * blank input, a lone dot, and anything that parses as an IP address.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace DorviLia.ConfigV2.Helpers;

public static class DomainValidator
{
    private static readonly Regex FqdnRegex = new(
        @"^(?=.{1,253}$)(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));

    public static bool IsValidFqdn(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.EndsWith(".", StringComparison.Ordinal)
            ? value[..^1]
            : value;

        if (normalized.Length == 0)
        {
            return false;
        }

        if (IPAddress.TryParse(normalized, out _))
        {
            return false;
        }

        return FqdnRegex.IsMatch(normalized);
    }
}
