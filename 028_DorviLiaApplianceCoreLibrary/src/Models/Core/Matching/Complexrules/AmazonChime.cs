/*
 * Fills in Amazon Chime details on a match once the base class has run its shared step. The
 * HTML-washed appointment body feeds two independent lookups: an address containing the Chime
 * meeting domain, and a meeting id and password from the Chime-specific extractor, which is given
 * the match's meeting URL. Each lookup has its own try block, so a failure in the first does not
 * stop the second, and both log warnings instead of throwing.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.Net.Mail;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules
{
    public class AmazonChime : ComplexruleBase, IComplexrule
    {
        ILogger<AmazonChime> _logger;

        public AmazonChime(ILogger<AmazonChime> logger) : base (nameof(AmazonChime), logger)
        {
            this._logger = logger;
        }

        protected override void ExtractRemainingData(MatchingresultItem match, Matchinginput input)
        {
            var bodyWashed = this.TryGetWashedContent(match, input);
            // A null result means the body was missing or blank, so neither lookup has any text to
            // search.
            if (bodyWashed == null)
            {
                return;
            }

            var allEmailAddresses = UriHelper.GetAllUris_asEmail(bodyWashed, this._logger);
            this.TryFindVideoconferenceUri(match, allEmailAddresses);

            var extractor = IdAndPasswordExtractor.GetAmazonChime(bodyWashed);
            this.FindVideoConferenceProperties(match, extractor);
        }

        void TryFindVideoconferenceUri(MatchingresultItem match, List<MailAddress> allEmailAddresses)
        {
            try
            {
                // Takes the first address in list order whose text contains "@meet.chime.in",
                // using an ordinal, case-sensitive check; when none does, the property is set to
                // null, replacing any earlier value.
                match.VideoconferenceUri = allEmailAddresses.Find(e => e.Address.Contains("@meet.chime.in"))?.Address;
                if (string.IsNullOrWhiteSpace(match.VideoconferenceUri))
                {
                    this._logger.JalviviaWarning($"Was not able to find the expected '@meet.chime.in' URI.");
                }
            }
            catch (Exception ex)
            {
                this._logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to find the VideoConferenceUri in the content.");
            }
        }

        private void FindVideoConferenceProperties(MatchingresultItem match, IdAndPasswordExtractor extractor)
        {
            try
            {
                var foundVideoconference = extractor.FindBestMatch(match.MeetingUrl);
                // Id and password are assigned only when found, so values already on the match
                // survive a partial result.
                if (foundVideoconference.Id != null)
                {
                    match.MeetingId = foundVideoconference.Id;
                }
                if (foundVideoconference.Password != null)
                {
                    match.MeetingPassword = foundVideoconference.Password;
                }
            }
            catch (Exception ex)
            {
                this._logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to find the VideoConferenceId and VideoConferencePassword in the content.");
            }
        }

    }
}
