/*
 * Builds regex pattern strings for Google Meet links: the escaped domain, a letters-only meeting
 * id in three hyphenated groups of 3, 4 and 3, a full https join URL that may carry an extra meet/
 * segment, and Mimecast and MailInBlack wrapped variants tied to the same domain. Static fields
 * initialize in declaration order, so each piece must be declared above the fields that
 * concatenate it.
 */
namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers;

//RGX helper for handling the Google Meeting regex matching
public static class GoogleMeetRegexHelper
{
    public static readonly string RexexGoogleMeetDomain = "meet\\.google\\.com";

    private static readonly string _urlIsAlwaysHttps = "https:\\/\\/";
    private static readonly string _startOfGoogleMeetJoinUrl = $"{_urlIsAlwaysHttps}{RexexGoogleMeetDomain}/";

    private static readonly string _subPathThatCanExistAfterDomainAndBeforeMeetingId = "(?:meet/)?";

    // e.g. xqj-iakd-cco
    public static readonly string RegexGoogleMeetingId = "(?:[A-Za-z]{3}-[A-Za-z]{4}-[A-Za-z]{3})";

    //Example: https://meet.google.com/xqj-iakd-cco
    //Example: https://meet.google.com/meet/xqj-iakd-cco
    public static readonly string RegexGoogleMeetUrl = $"{_startOfGoogleMeetJoinUrl}{_subPathThatCanExistAfterDomainAndBeforeMeetingId}{RegexGoogleMeetingId}";

    //This represents an URL masked up by Mimecast protection
    public static readonly string RegexMimecastProtectedGoogleMeetUrl = MimecastRegexHelper.GetMimecastRegexRequiringSpecificOriginalDomain(RexexGoogleMeetDomain);

    public static readonly string RegexMailInBlackProtectedGoogleMeetUrl = MailInBlackRegexHelper.GetRegexFullLinkForSpecificOriginalDomain(RexexGoogleMeetDomain);
}
