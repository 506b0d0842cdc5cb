/*
 * Sets a BlueJeans match's video conference id from its meeting URL through the DigitsAtEnd
 * helper, logging a warning instead of throwing on failure.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Core.Library.Log.ModernLog;
using System;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules
{
    public class BlueJeans : ComplexruleBase, IComplexrule
    {
        ILogger<BlueJeans> _logger;

        public BlueJeans(ILogger<BlueJeans> logger) : base (nameof(BlueJeans), logger)
        {
            this._logger = logger;
        }

        protected override void ExtractRemainingData(MatchingresultItem match, Matchinginput input)
        {
            if (match == null || input == null)
            {
                return;
            }
            this.TryExtractVideoconferenceIdFromUrl(match);
        }

        void TryExtractVideoconferenceIdFromUrl(MatchingresultItem match)
        {
            try
            {
                // A blank or missing URL leaves VideoConferenceId as it was; otherwise it is
                // overwritten with whatever DigitsAtEnd returns.
                if (!string.IsNullOrWhiteSpace(match?.MeetingUrl))
                {
                    match.VideoConferenceId = match.MeetingUrl.DigitsAtEnd();
                }
            }
            catch (Exception ex)
            {
                this._logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to take out VideoConferenceId from the URL.");
            }
        }
    }
}
