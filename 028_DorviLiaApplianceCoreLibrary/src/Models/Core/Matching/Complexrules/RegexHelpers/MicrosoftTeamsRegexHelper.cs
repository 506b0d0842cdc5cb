/*
 * Assembles regex strings for finding Microsoft Teams join links. A link is found either inside a
 * block framed by a repeated separator line or as a bare business join URL. The strings cover
 * plain links, Urldefense-style rewritten paths, and links rewritten by Mimecast or MailInBlack.
 */
using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers;

public static class MicrosoftTeamsRegexHelper
{
    /// <summary>
    /// Group 1 records which of the three separator lines opens the block, and the later
    /// backreference relies on it being the first group.
    /// </summary>
    private static readonly string _teamsAreaStart = "(_{80}|\\.{137}|-::~:~::~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~:~::~:~::-)";

    /// <summary>
    /// Backreference to group 1, so the block must close with the same separator that opened it.
    /// </summary>
    private static readonly string _teamsAreaEnd = "\\1";
    
    private static readonly string _ignoreTextBetween = "[\\s\\S]*?";

    public static readonly string MeetPartInJoinLinksUnprotected = "/meet/";

    public static readonly string MeetupPartInJoinLinksUnprotected = "/l/meetup-join/";

    public static readonly string MeetupPartInJoinLinksProtectedByUrldefenseOrAvanar = "_l_meetup-2Djoin_";

    public static readonly string MeetPartInJoinLinksProtectedByUrldefenseOrAvanar = "_meet_";

    private static readonly string _meetupPartInJoinLinksAllVariants = $"(?:{MeetPartInJoinLinksUnprotected}|{MeetupPartInJoinLinksUnprotected}|{MeetupPartInJoinLinksProtectedByUrldefenseOrAvanar}|{MeetPartInJoinLinksProtectedByUrldefenseOrAvanar})";

    /// <summary>
    /// Accepts an optional label of 2 to 10 characters before teams.microsoft.com,
    /// teams.microsoft.us or teams.cloud.microsoft, or else exactly teams.sovcloud.fr.
    /// </summary>
    private static readonly string _teamsBusinessDomains =
        "(?:(?:[a-zA-Z0-9]{2,10}\\.)?(?:teams\\.microsoft\\.(?:com|us)|teams\\.cloud\\.microsoft)|teams\\.sovcloud\\.fr)";

    private static readonly string _teamsBusinessJoinUrlStart = $"https://{_teamsBusinessDomains}";
    
    private static readonly string _teamsPersonalJoinUrlStart = @"(?:https://teams\.live\.com/meet/)";

    /// <summary>
    /// The lookahead is checked right after the opening separator. Because [\s\S]* is unbounded,
    /// the business domain may lie anywhere later in the text, not only inside the block.
    /// </summary>
    private static readonly string _positiveLookaheadTeamsAreaShouldContainSomeTeamsDomain =
        $"(?=[\\s\\S]*{_teamsBusinessDomains})";
    
    public static readonly string RegexGeneric = $"{_teamsAreaStart}{_positiveLookaheadTeamsAreaShouldContainSomeTeamsDomain}{_ignoreTextBetween}{_meetupPartInJoinLinksAllVariants}{_ignoreTextBetween}{_teamsAreaEnd}";

    public static readonly string RegexMimecastProtectedMicrosoftTeamsUrl = MimecastRegexHelper.GetMimecastRegexRequiringSpecificOriginalDomain(_teamsBusinessDomains);
    
    public static readonly string RegexMailInBlackProtectedMicrosoftTeamsUrl = MailInBlackRegexHelper.GetRegexFullLinkForSpecificOriginalDomain(_teamsBusinessDomains);

    public static readonly string RegexMimecastProtectedTeamsBusinessInTeamsArea =
        $"{_teamsAreaStart}{_ignoreTextBetween}{RegexMimecastProtectedMicrosoftTeamsUrl}{_ignoreTextBetween}{_teamsAreaEnd}";
    
    public static readonly string RegexMailInBlackProtectedTeamsBusinessInTeamsArea =
        $"{_teamsAreaStart}{_ignoreTextBetween}{RegexMailInBlackProtectedMicrosoftTeamsUrl}{_ignoreTextBetween}{_teamsAreaEnd}";

    public static readonly string RegexJoinUrlWithoutUseOfTeamsArea =
        $"{_teamsBusinessJoinUrlStart}{_meetupPartInJoinLinksAllVariants}";
    
    /// <summary>
    /// Personal links are checked without the business-domain lookahead that RegexGeneric uses.
    /// </summary>
    public static readonly string RegexTeamsPersonalJoinUrl = $"{_teamsAreaStart}{_ignoreTextBetween}{_teamsPersonalJoinUrlStart}{_ignoreTextBetween}{_teamsAreaEnd}";
}
