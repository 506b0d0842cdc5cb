/*
 * Complex matching rule that, after a match, pulls a conference id and a conference URI out of the
 * match's content with HTML removed. ExtractRemainingData picks the content, removes HTML, reads
 * the id after the "CONFERENCE ID:" label and then chooses a URI, preferring one that contains
 * that id. Each step catches and logs its own exceptions as warnings, so a failure leaves the
 * related fields unset instead of ending the rule.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Linq;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules
{
    public class MicrosoftSkype : ComplexruleBase, IComplexrule
    {
        ILogger<MicrosoftSkype> Logger;

        public MicrosoftSkype(ILogger<MicrosoftSkype> logger) : base (nameof(MicrosoftSkype), logger)
        {
            this.Logger = logger;
        }

        protected override void ExtractRemainingData(MatchingresultItem match, Matchinginput input)
        {
            var washedInnerContent = TryGetInnerWashedContent(match, input);
            if (washedInnerContent == null) { return; }
            // The id must be set before the URI step, which uses it to choose among the URIs and
            // as the last fallback.
            TryMatchVideoconferenceId(match, washedInnerContent);
            TryMatchVideoconferenceUri(match, washedInnerContent);
        }

        protected string TryGetInnerWashedContent(MatchingresultItem match, Matchinginput input)
        {
            // The ?? operators fall back only on null. An empty InnercontentUsedWhenMatching does
            // not fall through to ContentSub and gives null at the whitespace check below.
            var inner = match?.InnercontentUsedWhenMatching ?? match?.ContentSub ?? input?.AppointmentBody;
            if (string.IsNullOrWhiteSpace(inner))
            {
                return null;
            }

            try
            {
                return _htmlWasher.RemoveHtml(inner);
            }
            catch (Exception ex)
            {
                Logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to simplify the content.");
                // On failure the raw content is still returned, HTML included, so extraction
                // continues on unwashed text.
                return inner;
            }
        }

        private void TryMatchVideoconferenceId(MatchingresultItem match, string washedInnerContent)
        {
            try
            {
                var found = TextHelper.GetTextAfterUntilFirstBreak(
                    washedInnerContent,
                    onlyTextAfterThis: "CONFERENCE ID:"
                );

                // Values of 20 or more characters are ignored, leaving VideoConferenceId as it
                // was. Shorter values replace any earlier id.
                if (found != null && found.Length < 20)
                {
                    // can be followed by "Forgot your PIN?" (or translated equivalent) which should be excluded.
                    match.VideoConferenceId = TextHelper.DigitsAtEnd(found);
                }
            }
            catch (Exception ex)
            {
                Logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to take out VideoConferenceId from content.");
            }
        }
        private void TryMatchVideoconferenceUri(MatchingresultItem match, string washedInnerContent)
        {
            try
            {
                // An existing VideoconferenceUri is never replaced. Otherwise the order is: a URI
                // containing the id, then the first URI found, then the id itself.
                if (string.IsNullOrEmpty(match.VideoconferenceUri))
                {
                    var uris = UriHelper.GetAllUris(washedInnerContent, false);
                    if (uris?.Count > 0)
                    {
                        if (!string.IsNullOrWhiteSpace(match.VideoConferenceId))
                        {
                            match.VideoconferenceUri = uris.Where((u) => u != null && u.Contains(match.VideoConferenceId)).FirstOrDefault();

                            if (!string.IsNullOrEmpty(match.VideoconferenceUri)) { return; }
                        }

                        // If the first URI is null or empty, control falls through to the id
                        // fallback below.
                        match.VideoconferenceUri = uris.First();

                        if (!string.IsNullOrEmpty(match.VideoconferenceUri)) { return; }
                    }
                    if (!string.IsNullOrWhiteSpace(match.VideoConferenceId))
                    {
                        match.VideoconferenceUri = match.VideoConferenceId; // just as a placeholder for better than nothing
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to take out URI from content.");
            }
        }
    }
}
