using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers;

/// <summary>
/// Regex helpers for extracting a video SIP URI.
/// </summary>
/// <remarks>
/// This helper intentionally models only the SIP address shape. Video systems append many
/// different suffixes after the address (transport parameters, dial-in digits after `.#`,
/// separators such as `,`, or arbitrary trailing text), so those suffixes must not be part
/// of the matched SIP address.
/// </remarks>
public static class SipGenericRegexHelper
{
    /// <summary>
    /// Separators that cannot appear inside a SIP username or domain in our generic user@domain shape.
    /// Stop the regex as soon as any of these is encountered.
    /// </summary>
    private static readonly string _boundaryCharacters = @"@\s""'<> \(\)\[\]";

    /// <summary>The URI scheme that introduces a SIP video address.</summary>
    private static readonly string _startSipUri = "sip:";

    /// <summary>Captures the username part of the SIP address, stopping before any separator or suffix marker.</summary>
    private static readonly string _userpartMax50Characters =
        $"([^{_boundaryCharacters}]{{1,50}})";

    /// <summary>Captures the domain part of the SIP address, requiring at least one internal dot.</summary>
    private static readonly string _domainMax50Characters =
        @"([^\.@\s]{1,50}\.[^\.@\s]{1,50})";

    /// <summary>
    /// Captures any remaining non-separator characters that are directly attached to the
    /// matched SIP address, e.g. when a vendor does not include a space after the address.
    /// </summary>
    private static readonly string _continueUntilSeparator = @"([^@\s""'<> \(\)\[\]]*)";

    /// <summary>Full SIP video URI pattern (`sip:user@domain` + directly attached non-separator characters).</summary>
    public static readonly string RegexSipUri =
        $"{_startSipUri}{_userpartMax50Characters}@{_domainMax50Characters}{_continueUntilSeparator}";
}
