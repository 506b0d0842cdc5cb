using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Models;
using System;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// This rule behaves the same way as the MicrosoftTeams complex rule in Join 3.x.
    /// Differences are:
    ///     - The logging is different (as per the general rule for moved code)
    /// </summary>
    public class MicrosoftTeamsHeaderComplexRule : MicrosoftTeams
    {
        ILogger<MicrosoftTeamsHeaderComplexRule> _logger;

        MatchingRule? _matchingRule;

        public MicrosoftTeamsHeaderComplexRule(ILogger<MicrosoftTeamsHeaderComplexRule> logger, ILoggerFactory loggerFactory, MatchingRule? matchingRule) : base(loggerFactory.CreateLogger<MicrosoftTeams>())
        {
            _logger = logger;
            _matchingRule = matchingRule;
        }

        /// <summary>
        /// Base extraction runs first. A URI is built only when the base left VideoconferenceUri
        /// empty and found a meeting ID.
        /// </summary>
        protected override void ExtractRemainingData(MatchingresultItem match, Matchinginput input)
        {
            if (match == null || input == null)
            {
                // Nothing to do in this case
                return;
            }

            base.ExtractRemainingData(match, input);

            if (string.IsNullOrEmpty(_matchingRule?.replaceValue))
            {
                // Customer hasn't set a replaceValue
                return;
            }

            // We have a valid replaceValue to work with
            if (string.IsNullOrEmpty(match.VideoconferenceUri) && !string.IsNullOrEmpty(match.VideoConferenceId))
            {
                // Use the provided replacement URI
                match.VideoconferenceUri = _matchingRule.replaceValue.Replace("(TeamsMeetingId)", match.VideoConferenceId);
                _logger.JalviviaDebug($"Used customer matching rule to construct uri {match.VideoconferenceUri}");
            }
        }
    }
}
