/*
 * Composes regex strings for Zoom join links across several Zoom domain families. The same domain
 * pattern is reused as the required original domain for links rewritten by Mimecast and
 * MailInBlack.
 */
using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers;

/// <summary>
/// Regex helpers for matching Zoom video conferencing URLs, including support for business subdomains and other flexible domain formats.
/// </summary>
public static class ZoomRegexHelper
{
    // Detection regexes
    private static readonly string _startZoomJoinLink = "https:/(/)?";
    private static readonly string _subdomainPartMax50Characters = "([a-zA-Z0-9.-]{1,50}\\.)?";
    private static readonly string _zoomDomainWithoutTopLevel = "(zoom\\.|zoomgov\\.|zoomconnector\\.|zoomcrc\\.|zmus\\.|zmeu\\.|zmca\\.|zmcn\\.)";
    private static readonly string _domainTopLevelWithUpTo7Characters = "([a-zA-Z0-9.-]{2,7})";
    /// <summary>
    /// Only /j/ or /w/ paths count as join links.
    /// </summary>
    private static readonly string _zoomJoinPart = "/(j|w)/";
    /// <summary>
    /// Example: us02web.zoom.us splits into subdomain us02web., domain zoom. and top level us,
    /// which must be 2 to 7 characters long.
    /// </summary>
    private static readonly string _zoomDomainFlexibleSubDomain =
        $"{_subdomainPartMax50Characters}{_zoomDomainWithoutTopLevel}{_domainTopLevelWithUpTo7Characters}";

    public static readonly string RegexZoomJoinLink =
        $"{_startZoomJoinLink}{_zoomDomainFlexibleSubDomain}{_zoomJoinPart}";

    // Provider-specific transformed-link support.
    public static readonly string RegexMimecastProtectedZoomUrl =
        MimecastRegexHelper.GetMimecastRegexRequiringSpecificOriginalDomain(_zoomDomainFlexibleSubDomain);

    /// <summary>
    /// Requires a MailInBlack securelink whose url parameter points at a domain matching the Zoom
    /// domain pattern.
    /// </summary>
    public static readonly string RegexMailInBlackProtectedGoogleMeetUrl =
        MailInBlackRegexHelper.GetRegexFullLinkForSpecificOriginalDomain(_zoomDomainFlexibleSubDomain);
}
