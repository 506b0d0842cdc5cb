/*
 * Fills in meeting details for a match that the base rule class has already produced. It takes the
 * base class's washed content and collects every URL in it. It picks a meeting URL when the match
 * lacks one, then derives a meeting id from that URL or from text that follows it. Last, it reads
 * a SIP-style URI and numeric id from the text after a SIP marker. ExtractRemainingData is the
 * entry point, and the id search runs after the URL search because it anchors on the meeting URL;
 * exceptions inside the id and videoconference steps are logged as warnings and not rethrown.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules;

/// <summary>
///     Will find the available data for this match.
///     Remember that more data might exist than available here, since this instance will not
///     block the further execution of matches.
/// </summary>
public class GoogleMeet : ComplexruleBase, IComplexrule
{
    /// <summary>
    /// The same logger is handed to the base constructor and is used here for the URL search and
    /// for the warnings this class writes.
    /// </summary>
    private ILogger<GoogleMeet> _logger;

    public GoogleMeet(ILogger<GoogleMeet> logger) : base (nameof(GoogleMeet), logger)
    {
        this._logger = logger;
    }

    /// <summary>
    /// Compiled, case-insensitive matcher for the meeting domain; FindMeetingUrl applies it to each
    /// raw URL and keeps the first URL in which it matches anywhere.
    /// </summary>
    private readonly Regex _findGoogleMeetDomain = new Regex(DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers.GoogleMeetRegexHelper.RexexGoogleMeetDomain,
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Compiled, case-insensitive matcher whose matched value is taken as the meeting id, both from
    /// the meeting URL and from candidate texts after it.
    /// </summary>
    private readonly Regex _findMeetingId = new Regex(DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers.GoogleMeetRegexHelper.RegexGoogleMeetingId,
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// GetStartPos searches these markers in list order, and the first marker found anywhere wins,
    /// even if a later marker occurs earlier in the content.
    /// </summary>
    private static readonly List<string> _textBeforeSip = new List<string>
    {
        " SIP:",
        "\nsip:",
        " SIP\n"
    };

    protected override void ExtractRemainingData(MatchingresultItem match, Matchinginput input)
    {
        // The content comes from the base class; when it is null nothing is extracted and the
        // match keeps what it already has.
        var washedInnerContent = TryGetWashedContent(match, input);
        if (washedInnerContent == null) return;

        // URLs are collected once, up front, so the meeting URL search works on this list.
        List<UrlHelper.UrlContainerClass> allUrls =
            DorviLia.Appliance.Core.Library.Helpers.Text.UrlHelper.GetAllUrls_complex(washedInnerContent, _logger);

        // The videoconference step does not depend on the meeting properties and runs even when no
        // meeting URL was found.
        FindMeetingProperties(washedInnerContent, match, allUrls);
        FindVideoConferenceProperties(match, washedInnerContent);
    }

    private void FindMeetingProperties(string washedInnerContent, MatchingresultItem match, List<UrlHelper.UrlContainerClass> allUrls)
    {
        // A URL already set on the match is kept; only an empty or whitespace value triggers the
        // search over the collected URLs.
        if (string.IsNullOrWhiteSpace(match.MeetingUrl))
        {
            // Meeting url not found by ContinuousTextSeriesFinder
            // Trying its own search
            match.MeetingUrl = FindMeetingUrl(allUrls);

            if (string.IsNullOrWhiteSpace(match.MeetingUrl))
            {
                // This should never happen
                _logger.JalviviaWarning(
                    "Unexpected sceario! A GoogleMeet match that missed the GoogleMeet url, and was not able to find it with extra search.");
                // Without a meeting URL the id search has nothing to anchor on, so MeetingId is
                // left untouched.
                return; // The other values will not be found either
            }
        }

        // An existing MeetingId is never overwritten.
        if (string.IsNullOrWhiteSpace(match.MeetingId))
            match.MeetingId = TryGetMeetingId(washedInnerContent, match);
    }

    private string FindMeetingUrl(List<UrlHelper.UrlContainerClass> allUrls)
    {
        // Returns the raw string of the first URL that the domain regex matches, or null for an
        // empty list or no match.
        return allUrls.Where(u => _findGoogleMeetDomain.Match(u.UrlString_RAW).Success)
            .Select(u => u.UrlString_RAW).FirstOrDefault();
    }

    private string TryGetMeetingId(string washedInnerContent, MatchingresultItem match)
    {
        string meetingId = null;
        List<string> candidateStrings = null;
        List<string> urlsWithId = null;
        try
        {
            // The first attempt applies the id regex directly to the meeting URL.
            meetingId = TryExtractMeetingIdFromUrl(match.MeetingUrl);

            if (meetingId == null)
            {
                // The fallback takes the texts that continue after each occurrence of the meeting
                // URL in the content; the first one the id regex matches supplies the id.
                candidateStrings =
                    TextHelper.GetAllContinuousTextsAfterAllOccurencesOfText(washedInnerContent, match.MeetingUrl,
                        true);
                urlsWithId = candidateStrings.Where(txt => !string.IsNullOrEmpty(TryExtractMeetingIdFromUrl(txt))).ToList();
                if (urlsWithId.Count > 0) return TryExtractMeetingIdFromUrl(urlsWithId.First());
            }
        }
        catch (Exception exc)
        {
            // The lists gathered so far are attached to the exception data, showing which
            // candidates were being tested when it failed.
            if (candidateStrings != null)
                DorviLia.Core.Library.Log.ExceptionHelper.AddData_withUniqueKey(exc, "candidate_strings",
                    string.Join(Environment.NewLine, candidateStrings));
            if (urlsWithId != null)
                DorviLia.Core.Library.Log.ExceptionHelper.AddData_withUniqueKey(exc, "urls_with_meetingid",
                    string.Join(Environment.NewLine, urlsWithId));

            _logger.JalviviaWarning(exc,
                "Failed with '" + exc.Message +
                "' when trying to extract the MeetingId from all the join meeting url(s) found in the content.");
        }

        // This is null unless the first attempt succeeded; a fallback hit has already returned
        // above.
        return meetingId;
    }

    private string TryExtractMeetingIdFromUrl(string url)
    {
        try
        {
            // Null or whitespace input skips the regex and yields null.
            if (!string.IsNullOrWhiteSpace(url))
            {
                var matches = _findMeetingId.Match(url);
                // Returns only the matched substring, not the whole URL.
                if (matches.Success) return matches.Value;
            }
        }
        catch (Exception exc)
        {
            _logger.JalviviaWarning(exc,
                $"Failed with '{exc.Message}' when trying to find MeetingId in the Google Meet URL; {url}.");
        }

        return null;
    }

    private void FindVideoConferenceProperties(MatchingresultItem match, string washedInnerContent)
    {
        try
        {
            // The area holds up to 300 characters right after the first SIP marker found.
            var searchArea =
                GetVideoconferenceArea(washedInnerContent, _textBeforeSip);
            if (searchArea == null) return;

            // URIs in that area are read as mail addresses, so a user@host form splits into User
            // and Address.
            List<System.Net.Mail.MailAddress> allUris =
                UriHelper.GetAllUris_asEmail(searchArea, _logger, false);

            // Only the first URI is used; an empty list makes First throw, which the catch below
            // logs, leaving both properties as they were.
            match.VideoconferenceUri = allUris.First()?.Address;
            // The id is the user part of that first URI and is taken only if it consists of
            // digits, e.g. 123456789@host gives 123456789.
            if (!string.IsNullOrWhiteSpace(match.VideoconferenceUri) &&
                TextHelper.IsOnlyDigits(allUris.First().User))
                match.VideoConferenceId = allUris.First().User;
        }
        catch (Exception exc)
        {
            _logger.JalviviaWarning(exc,
                "Failed with '" + exc.Message +
                "' when trying to take out VideoConferenceUri and VideoConferenceId from the content.");
        }
    }

    private string GetVideoconferenceArea(string content, List<string> textBeforeSip, int maxLength = 300)
    {
        // This is the position just past the marker, or -1 when no marker occurs.
        int startPos = GetStartPos(content.AsSpan(), textBeforeSip);

        if (startPos < 0) return null;

        // Takes out the area after sip (which hopefully inclused a sip-uri)
        if (content.Length > startPos + maxLength)
            return content.Substring(startPos, maxLength);
        // Example: with a start of 15, 200 characters of content give the last 185, while 1000
        // characters give characters 15 to 314.
        return content.Substring(startPos);
    }

    private int GetStartPos(ReadOnlySpan<char> content, List<string> startTexts)
    {
        var startPos = -1;

        for (var i = 0; i < startTexts.Count; i++)
        {
            // The span search is ordinal; e.g. " SIP:" at index 40 returns 45, the first character
            // after the colon.
            startPos = content.IndexOf(startTexts[i].AsSpan());
            if (startPos > -1) return startPos + startTexts[i].Length;
        }

        return -1;
    }
}
