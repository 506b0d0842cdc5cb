using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers;

/// <summary>
/// Builds patterns for Mimecast-rewritten links that name the original domain in a "?domain="
/// parameter.
/// </summary>
public static class MimecastRegexHelper
{
    /// <summary>
    /// Zero or more labels of 1–15 characters, each followed by a dot, e.g. "us-example.".
    /// </summary>
    private static readonly string _optionalExtraSubDomainsMax15Char = "(?:(?:[a-zA-Z0-9-]{1,15}\\.)*)";

    private static readonly string _mimecastDomains = "(?:mimecast(?:protect)?\\.com)";

    private static readonly string _alwaysStartsWith = "https:\\/\\/";

    /// <summary>
    /// Together with the next field this forms "[^\s]{0,50}". At most 50 non-whitespace characters
    /// may sit between the Mimecast domain and "?domain=", e.g. "/s/xxxxx/".
    /// </summary>
    private static readonly string _ignoreTextBetweenExceptWhitespace = "[^\\s]";

    private static readonly string _max50CharactersLong = "{0,50}";

    private static readonly string _mimecastUrlExceptActualOriginalDomain =
        $"{_alwaysStartsWith}{_optionalExtraSubDomainsMax15Char}{_mimecastDomains}{_ignoreTextBetweenExceptWhitespace}{_max50CharactersLong}";

    /// <summary>
    /// This regex matches mimecast-transformed links as seen here in the examples:<br />
    /// https://example-example.mimecastprotect.com/s/xxxxx/?domain=doctolib.fr (Doctolib)<br />
    /// https://US-EXAMPLE.mimecastprotect.com/s/sdfsdfsdfsf/?domain=zoomgov.com (ZoomGovernment)<br />
    /// https://example-example.mimecastprotect.com/s/UNIQUEIDHERE/?domain=teams.microsoft.com (Microsoft Teams)
    /// </summary>
    private static string GetRegexForSpecificOrignalDomain(string regexOriginalDomain)
    {
        // The "?" is escaped, so this matches the literal query start. The original domain
        // fragment must begin right after "=".
        return "(?:\\?domain=" + regexOriginalDomain + ")";
    }

    /// <summary>
    /// Generates regex for MimecastProtected links from a specific original (eg. Googlemeet/Zoom), with one or more given domains
    /// </summary>
    /// <param name="regexOriginalDomains">Strings with regex options, like `(zoom\.|zoomgov\.|...)`.</param>
    /// <returns></returns>
    public static string GetMimecastRegexRequiringSpecificOriginalDomain(string regexOriginalDomains)
    {
        // The argument is used as regex, not as literal text. Callers pass a ready-made fragment.
        return $"{_mimecastUrlExceptActualOriginalDomain}{GetRegexForSpecificOrignalDomain(regexOriginalDomains)}";
    }
}
