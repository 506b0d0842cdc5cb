/*
 * Provides regex strings for Webex join URLs on webex.com or ciscospark.com, and for Webex SIP
 * addresses. Each allows one optional subdomain prefix of up to 30 characters.
 */
using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers
{
    public static class WebexRegexHelper
    {
        private static readonly string _startWebexUrl = "https:/(/)?";
        private static readonly string _subdomainPartMax30Characters = "([a-zA-Z0-9.-]{1,30}\\.)?";
        private static readonly string _webexUrlDomains = "(webex\\.com|ciscospark\\.com)";

        public static readonly string RegexWebexJoinUrl =
            $"{_startWebexUrl}{_subdomainPartMax30Characters}{_webexUrlDomains}";

        // Webex SIP regex: `sip:<userpart>@<webex-domain>` — userpart 1–30, domain optional
        // subdomains (1–30) followed by `webex.com`, with the `lynx.` label rejected via negative lookahead.
        private static readonly string _webexSipDomain = "webex\\.com";
        private static readonly string _sipUsernameMax30Pattern = "([a-zA-Z0-9.-]{1,30})";
        private static readonly string _validWebexSipDomainPattern =
            $"(?!(([a-zA-Z0-9.-]*\\.)?lynx\\.{_webexSipDomain})$){_subdomainPartMax30Characters}{_webexSipDomain}";

        public static readonly string RegexWebexSipWithProtocol =
            $"sip:{_sipUsernameMax30Pattern}@{_validWebexSipDomainPattern}";
    }
}
