/*
 * Base for provider-specific extraction rules, driven through the public ExtractData method.
 * ExtractData skips a null match, sets the shared token URI when the appointment has a body, then
 * calls the subclass's ExtractRemainingData; an exception from either step is caught, tagged with
 * appointment and meeting identifiers, and logged as a warning. Subclasses get the body with its
 * HTML removed from TryGetWashedContent, which uses one HTML washer shared by all rule instances.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.Propertyhelpers;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules
{
    public abstract class ComplexruleBase
    {
        private readonly string _implementationClassName;
        private readonly ILogger _logger;
        protected static readonly HtmlWasher _htmlWasher = new HtmlWasher();
        
        protected ComplexruleBase(string implementationClassName, ILogger logger)
        {
            this._implementationClassName = implementationClassName;
            this._logger = logger;
        }
        
        public void ExtractData(MatchingresultItem match, Matchinginput input)
        {
            try
            {
                if (match == null)
                {
                    return;
                }

                // Only the token lookup depends on this check; ExtractRemainingData still runs
                // with a null input or body, so subclasses must handle both.
                if (input?.AppointmentBody != null)
                {
                    this.ExtractUniversalProperties(match, input);
                }

                this.ExtractRemainingData(match, input);
            }
            catch (Exception ex)
            {
                this.LogFailInMatching(ex, match, input);
            }
        }

        protected abstract void ExtractRemainingData(MatchingresultItem match, Matchinginput input);


        private void ExtractUniversalProperties(MatchingresultItem match, Matchinginput input)
        {
            var tokenUri = DorviliahybridtokenUriurlHelper.TryGet(input.AppointmentBody);
            if (tokenUri != null)
            {
                match.DorviliatokenUri = tokenUri;
            }
        }
        
        private void LogFailInMatching(Exception ex, MatchingresultItem match, Matchinginput input)
        {
            // Identifiers are added to the exception's data only when non-blank; the catch below
            // keeps a failure while tagging or logging from escaping ExtractData.
            try
            {
                if (!string.IsNullOrWhiteSpace(input?.AppointmentId))
                {
                    ExceptionHelper.AddData_withUniqueKey(ex, "AppointmentId", input.AppointmentId);
                }
                if (!string.IsNullOrWhiteSpace(input?.AppointmentTitle))
                {
                    ExceptionHelper.AddData_withUniqueKey(ex, "AppointmentTitle", input.AppointmentTitle);
                }
                if (!string.IsNullOrWhiteSpace(match?.MeetingId))
                {
                    ExceptionHelper.AddData_withUniqueKey(ex, "MeetingId", match.MeetingId);
                }
                if (!string.IsNullOrWhiteSpace(match?.VideoConferenceId))
                {
                    ExceptionHelper.AddData_withUniqueKey(ex, "VideoConferenceId", match.VideoConferenceId);
                }
                _logger.JalviviaWarning(ex, $"The matching rule for '{this._implementationClassName}' failed with '{ex.Message}'.");
            }
            catch (Exception exx)
            {
                _logger.JalviviaWarning(exx, $"Failed with '{exx.Message}' when trying to add meetinginfo to exception for the complex rule '{this._implementationClassName}'. {exx.Message}");
            }
        }
        protected string? TryGetWashedContent(MatchingresultItem match, Matchinginput input)
        {
            var body = input?.AppointmentBody;
            // Null, empty or whitespace-only bodies give null, which subclasses treat as nothing
            // to search.
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            try
            {
                return _htmlWasher.RemoveHtml(body);
            }
            catch (Exception ex)
            {
                this._logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to simplify the content.");
                // If washing throws, the raw body with its HTML is returned so extraction can
                // still work on it.
                return body;
            }
        }
    }
}
