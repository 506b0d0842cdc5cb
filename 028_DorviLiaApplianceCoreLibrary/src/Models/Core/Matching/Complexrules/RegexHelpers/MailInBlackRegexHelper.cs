/*
 * Builds regex text for links rewritten by MailInBlack: a securelink on an mibc- cluster host,
 * followed by a url parameter that must point at an original domain pattern supplied by the
 * caller.
 */
using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers;

public static class MailInBlackRegexHelper
{
    private static readonly string _protocol = "https:\\/\\/";
    private static readonly string _clusterPart = "mibc-[a-zA-Z0-9-]{1,15}";

    public static readonly string MailInBlackDomain = ".mailinblack.com";
    
    private static readonly string _mailInBlackDomainWithSecurelinkPart = $"{MailInBlackDomain.Replace(".", "\\.")}/securelink/";
    
    public static readonly string ContainsMailInBlackLink =
        $"{_protocol}{_clusterPart}{_mailInBlackDomainWithSecurelinkPart}";

    private static readonly string _urlParamProtocol = "(?:https?[:%]{1,3}[\\\\/]{0,3})?";
    
    private static readonly string _restOfTheLink = "[a-zA-Z0-9\\-\\._~%&/=\\?\\+]{0,2000}";

    public static string GetRegexFullLinkForSpecificOriginalDomain(string regexOriginalDomains)
    {
        return $"{ContainsMailInBlackLink}\\?url={_urlParamProtocol}{regexOriginalDomains}{_restOfTheLink}";
    }
}
