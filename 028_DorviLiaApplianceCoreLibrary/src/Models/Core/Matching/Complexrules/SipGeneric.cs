/*
 * Extracts SIP meeting details from an invite whose pre-matching found a SIP URI.
 * ExtractRemainingData gets the washed content from the base rule and stops when it is null. It
 * then sets VideoconferenceUri from the first SIP-URI regex hit, and afterwards asks the SIP
 * id-and-password extractor for the best id and password, passing that URI as a hint. Each of the
 * two steps catches and logs its own exceptions, so a failure leaves that step's fields unset
 * while the other step still runs.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules;

/// <summary>
/// Contains the 'standard' SIP matching. Matches if the pre-matching that was done found a SIP-URI.
/// </summary>
public class SipGeneric : ComplexruleBase, IComplexrule
{
    private readonly ILogger<SipGeneric> logger;

    public SipGeneric(ILogger<SipGeneric> logger) : base (nameof(SipGeneric), logger)
    {
        this.logger = logger;
    }

    protected override void ExtractRemainingData(MatchingresultItem match, Matchinginput input)
    {
        var washedContent = TryGetWashedContent(match, input);
        if (washedContent == null)
        {
            return;
        }

        // Order matters: the property lookup reads match.VideoconferenceUri, which this call may
        // have just set.
        TryFindVideoconferenceUri(match, washedContent);
        FindVideoConferenceProperties(match, washedContent);
    }

    private void TryFindVideoconferenceUri(MatchingresultItem match, string washedContent)
    {
        try
        {
            //Let's use a dedicated RegexHelper for SIP-uri matches here
            var visiblesipmatch = Regex.Match(washedContent, SipGenericRegexHelper.RegexSipUri,RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);
            //Strip the leading 'sip:' off
            if (visiblesipmatch.Success)
            {
                // Drops the first four characters, so sip:1234@host becomes 1234@host.
                match.VideoconferenceUri = visiblesipmatch.Value.Substring(4);
            }
        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to find the VideoConferenceUri in the content.");
        }
    }

    private void FindVideoConferenceProperties(MatchingresultItem match, string washedInnerContent)
    {
        try
        {
            var extractor = IdAndPasswordExtractor.GetSipGenericExtractor(washedInnerContent);
            var resultOfIdAndPassword = extractor.FindBestMatch(match.VideoconferenceUri);
            // Nothing is written unless an id was found. The password is stored only together with
            // an id and only when it is digits alone, so a password such as ab12 is dropped while
            // the id is kept.
            if (resultOfIdAndPassword?.Id != null)
            {
                match.VideoConferenceId = resultOfIdAndPassword.Id;
                if (resultOfIdAndPassword.Password != null && TextHelper.IsOnlyDigits(resultOfIdAndPassword.Password))
                {
                    match.VideoConferencePassword = resultOfIdAndPassword.Password;
                }
            }
        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to find the VideoConferenceId and VideoConferencePassword in the content.");
        }
    }
}
