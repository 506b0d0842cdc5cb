/*
 * Extracts Webex meeting data from an invite's washed content. ExtractRemainingData stops when
 * there is no washed content. It then looks for a meeting URL on a webex.com host, falling back to
 * a ciscospark.com /meet/ URL only if none was found. Next it looks for an email-style
 * videoconference address on a webex host, and finally reads the meeting number and password
 * through a shared extractor. Each lookup catches and logs its own exceptions and writes only
 * values it actually found, so later steps still run after an earlier one fails.
 * IsWebex_prematchTest is a separate static check on a single URI string.
 */
using System;
using System.Linq;
using System.Net.Mail;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules;

public class Webex : ComplexruleBase, IComplexrule
{
    private readonly ILogger<Webex> logger;

    public Webex(ILogger<Webex> logger) : base (nameof(Webex), logger)
    {
        this.logger = logger;
    }
    /// <summary>
    /// Created once and shared by all Webex instances; the content is not given here but passed in
    /// on each TryGetFields call.
    /// </summary>
    private static readonly IdAndPasswordExtractorAfterFirstSubtext _meetingFieldMatchingHelper = IdAndPasswordExtractorAfterFirstSubtext.GetWebexExtractor();

    protected override void ExtractRemainingData(MatchingresultItem match, Matchinginput input)
    {
        var washedInnerContent = TryGetWashedContent(match, input);
        if (washedInnerContent == null)
        {
            return;
        }

        // The ciscospark lookup runs only when no webex.com meeting URL was found, so a matching
        // webex link always takes precedence.
        if (!TryGetMeetingUrlWebex(match, washedInnerContent))
        {
            TryGetMeetingUrlCiscospark(match, washedInnerContent);
        }

        TryGetVideoConferenceUri(match, washedInnerContent);

        TryMatchVideoConferenceIdAndPassword(match, washedInnerContent);
    }

    private bool TryGetMeetingUrlWebex(MatchingresultItem match, string washedInnerContent)
    {
        try
        {
            var allFoundUrls = UrlHelper.GetAllUrls_complex(washedInnerContent, logger, UrlFinder.UrlType.Both);
            if (allFoundUrls != null && allFoundUrls.Count > 0)
            {
                var targetMeetingUrl = allFoundUrls.Where(url =>
                        url != null && !url.UrlString.Contains("globalcallin") && (url.UrlString.Contains("/webex.com") || url.UrlString.Contains(".webex.com")))
                    .Select(url => url.UrlString_RAW).FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(targetMeetingUrl))
                {
                    match.MeetingUrl = targetMeetingUrl;
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to find a webex MeetingUrl in the invite.");
        }
        return false;
    }

    private bool TryGetMeetingUrlCiscospark(MatchingresultItem match, string washedInnerContent)
    {
        try
        {
            var allFoundUrls = UrlHelper.GetAllUrls_complex(washedInnerContent, logger, UrlFinder.UrlType.Both);
            if (allFoundUrls != null && allFoundUrls.Count > 0)
            {
                // Besides the ciscospark.com host, the URL must contain /meet/; the first one
                // found is stored in raw form.
                var targetMeetingUrl = allFoundUrls.Where(url =>
                        url != null && (url.UrlString.Contains("/ciscospark.com") || url.UrlString.Contains(".ciscospark.com")) && url.UrlString.Contains("/meet/"))
                    .Select(url => url.UrlString_RAW).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(targetMeetingUrl))
                {
                    match.MeetingUrl = targetMeetingUrl;
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to find a ciscospark MeetingUrl in the invite.");
        }
        return false;
    }

    private void TryGetVideoConferenceUri(MatchingresultItem match, string washedInnerContent)
    {
        try
        {
            var allFoundUris = UriHelper.GetAllUris_asEmail(washedInnerContent, logger, false);
            if (allFoundUris != null && allFoundUris.Count > 0)
            {
                var targetVideooconferenceUri = allFoundUris.Where(uri =>
                        uri != null && uri.Host.Contains("webex."))
                    .Select(uri => uri.Address).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(targetVideooconferenceUri))
                {
                    match.VideoconferenceUri = targetVideooconferenceUri;
                }
            }
        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to find the VideoConferenceUri in the invite.");
        }
    }

    private void TryMatchVideoConferenceIdAndPassword(MatchingresultItem match, string washedInnerContent)
    {
        try
        {
            // meeting number is the label text searched for. Id and password are written
            // independently, so an id is kept even without a password, and a null result never
            // clears an existing value.
            var fields = _meetingFieldMatchingHelper.TryGetFields(washedInnerContent, "meeting number", logger);
            if (fields.Id != null)
            {
                match.VideoConferenceId = fields.Id;
            }
            if (fields.Password != null)
            {
                match.VideoConferencePassword = fields.Password;
            }
        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to find VideoConferenceId and VideoConferencePassword in the invite.");
        }
    }

    /// <summary>
    /// Tests a url for webex URIs
    /// </summary>
    public static bool IsWebex_prematchTest(string url, string uri, ILogger logger)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(uri))
            {
                var lastPart = TextHelper.GetTextAfter(uri, "@");
                if (lastPart != null && lastPart.Contains("webex.com", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}', when trying to check if the prematched URI '{uri}' was a 'webex-URI'.");
        }
        return false;
    }
}
