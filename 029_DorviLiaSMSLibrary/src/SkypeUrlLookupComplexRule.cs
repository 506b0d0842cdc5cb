/*
 * Extends the MicrosoftSkype matcher. After the base extraction, and only when the matching rule
 * has a replaceValue, it picks the text most likely to hold the meeting link and asks
 * URIManager.FindS4BUri for the conference URI. A found URI fills the match's URI, meeting URL and
 * extra data, and a numeric conference id is then taken from the meeting headers or from the
 * searched text. The isLocalURL flag only decides whether the OnlineMeetingInfo header may replace
 * the appointment text.
 */
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
    public class SkypeUrlLookupComplexRule : MicrosoftSkype
    {
        private readonly ILogger<SkypeUrlLookupComplexRule> _logger;
        private readonly ApplicationSettings _applicationSettings;
        private readonly MatchingRule _rule;
        private readonly bool _isOutlookCallback;

        /// <summary>
        /// The local and the remote probe differ only in isLocalURL, the one flag the rule keeps.
        /// </summary>
        public SkypeUrlLookupComplexRule(ILogger<SkypeUrlLookupComplexRule> logger, ILoggerFactory loggerFactory, ApplicationSettings applicationSettings, MatchingRule rule, bool isLocalURL) : base(loggerFactory.CreateLogger<MicrosoftSkype>())
        {
            _logger = logger;
            _applicationSettings = applicationSettings;
            _rule = rule;
            _isOutlookCallback = isLocalURL;
        }

        protected override void ExtractRemainingData(MatchingresultItem match, Matchinginput input)
        {
            // Returns before the base call, so a null argument leaves the match untouched.
            if (match == null || input == null)
            {
                return;
            }

            base.ExtractRemainingData(match, input);

            // Without a replaceValue only the base extraction applies, and no lookup is made.
            if (string.IsNullOrEmpty(_rule?.replaceValue))
            {
                return;
            }

            // Priority order: an earlier finished video URL on the prematched data wins, then the
            // OnlineMeetingInfo header when the flag is set, then the content used during
            // matching, and finally the appointment body.
            var searchIn = match.InnercontentUsedWhenMatching ?? input.AppointmentBody;

            // if this is a retry we can actually use much more information.
            if (!string.IsNullOrEmpty(input.Prematched?.Video_URL_finished))
            {
                searchIn = input.Prematched.Video_URL_finished;
            }
            else
            {
                if (_isOutlookCallback)
                {
                    // Hybrid OnlineMeetingInfo is a not very readable xml inside a xml
                    if (input.Headers.TryGetValue("OnlineMeetingInfo", out var onlineMeetingInfo))
                    {
                        searchIn = onlineMeetingInfo;
                    }
                }
            }

            TryUrlLookup(searchIn, match, input);
        }

        private void TryUrlLookup(string content, MatchingresultItem match, Matchinginput input)
        {
            string sfb_gruu = null;
            string skypeMeetingUrl = null;

            string skypeOrganizerId = null;
            string skypeMeetingId = null;

            string skypeConferenceId = null;

            var usedInternet = false;
            var s4bUri = URIManager.FindS4BUri(_logger, content, _rule.replaceValue, _applicationSettings, ref sfb_gruu, ref skypeMeetingUrl, ref usedInternet);
            // Recorded whether or not a URI is found, so a lookup that went online without success
            // still counts as internet use.
            match.UsageOfInternetInMatching.UsedIt = usedInternet;

            if (!string.IsNullOrEmpty(s4bUri))
            {
                match.UsageOfInternetInMatching.FoundDataWithIt = true;
                match.VideoconferenceUri = s4bUri;
                match.MeetingUrl = skypeMeetingUrl;

                if (!string.IsNullOrEmpty(sfb_gruu))
                {
                    match.AdditionalData["SkypeGRUU"] = sfb_gruu;
                }

                if (_applicationSettings.MCUType == MCUType.CMS)
                {
                    // The URI is split into organizer and meeting ids only for CMS, and each id is
                    // stored only when it is non-empty.
                    URIManager.matchTheURI(s4bUri, ref skypeOrganizerId, ref skypeMeetingId);
                    if (!string.IsNullOrEmpty(skypeOrganizerId))
                    {
                        match.AdditionalData["SkypeOrganizerId"] = skypeOrganizerId;
                    }
                    if (!string.IsNullOrEmpty(skypeMeetingId))
                    {
                        match.AdditionalData["SkypeMeetingId"] = skypeMeetingId;
                    }
                }

                // The headers are read from the input whichever text was searched.
                input.Headers.TryGetValue("OnlineMeetingUCInband", out var ucInband);
                input.Headers.TryGetValue("OnlineMeetingUCMeetingSetting", out var ucMeetingSetting);

                // The conference id comes from the first source that yields digits:
                // participantPassCode in UCInband, then pstnId in UCMeetingSetting, then the
                // searched text. Example: "<participantPassCode>4711</participantPassCode>" gives
                // "4711".
                if (!string.IsNullOrEmpty(ucInband))
                {
                    var r = Regex.Match(ucInband, "<participantPassCode>(\\d+)</participantPassCode>", RegexOptions.IgnoreCase);
                    if (r.Success)
                    {
                        skypeConferenceId = r.Groups[1].Value;
                        _logger.JalviviaDebug("SkypeConferenceId set to {skypeConferenceId}, found in header (UCInband)");
                    }
                }
                if (string.IsNullOrWhiteSpace(skypeConferenceId) && !string.IsNullOrWhiteSpace(ucMeetingSetting))
                {
                    var r = Regex.Match(ucMeetingSetting, "<pstnId>(\\d+)</pstnId>", RegexOptions.IgnoreCase);
                    if (r.Success)
                    {
                        skypeConferenceId = r.Groups[1].Value;
                        _logger.JalviviaDebug("SkypeConferenceId is set to {skypeConferenceId}, found in header (UCMeetingSetting)");
                    }
                }
                if (string.IsNullOrWhiteSpace(skypeConferenceId) && !string.IsNullOrWhiteSpace(content))
                {
                    // Example: "Conference ID: 123456" matches "ID: 123456" case-insensitively,
                    // and group 2 gives "123456"; only the first such match in the text is used.
                    var r = Regex.Match(content, @"(id|code):\s*(\d+)", RegexOptions.IgnoreCase);
                    if (r.Success)
                    {
                        skypeConferenceId = r.Groups[2].Value;
                        _logger.JalviviaDebug("SkypeConferenceId is set to {skypeConferenceId} based upon info found in body");
                    }
                }

                // Stays null when no source matched, which overwrites any id set earlier.
                match.VideoConferenceId = skypeConferenceId;
            }
        }
    }
}
