/*
 * Recognises Zoom links and addresses and extracts Zoom meeting data from an invite. The two
 * static prematch tests check a URI's part after @, or a URL's host, against a shared list of Zoom
 * domains. ExtractRemainingData runs a fixed sequence on one MatchingresultItem: meeting URL, then
 * meeting id and password, then the email-style videoconference address, then a fallback
 * meeting-password search. Only once a videoconference address exists does it go on to that
 * address's id, its password and finally the password embedded into the address. Each step reads
 * fields that earlier steps set, so reordering changes results, and most steps fill only fields
 * that are still empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.Propertyhelpers;
using DorviLia.Core.Library.Helpers.Text;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules;

public class Zoom : ComplexruleBase, IComplexrule
{
    private readonly ILogger<Zoom> logger;

    public Zoom(ILogger<Zoom> logger) : base (nameof(Zoom), logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Domain fragments matched as substrings of the text after @ in URIs and of raw URLs, and as
    /// host suffixes of parsed URLs; adding a domain here widens all three checks.
    /// </summary>
    private static readonly List<string> _zoomIndentifiers = new()
    {
        "zoom.com",
        "zoom.us",
        "zoomgov.com",
        "zoomcrc.com",
        "zmus.us",
        "zmin.us",
        "am.zmeu.us",
        "fr.zmeu.us",
        "zmau.us",
        "sg.zmvc.us",
        "zmbr.us",
        "zmca.us",
    };

    /// <summary>
    /// Tests a url for zoom URLs
    /// </summary>
    public static bool IsZoomUri_prematchTest(string uri, ILogger logger)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(uri))
            {
                var lastPart = uri.GetTextAfter("@");
                if (lastPart != null)
                {
                    var result = _zoomIndentifiers.Where(i => lastPart.Contains(i, StringComparison.InvariantCultureIgnoreCase)).Any();
                    if (result)
                    {
                        logger.JalviviaDebug($"URI '{uri}' was identified as a Zoom URI, with idenficationstring '{result}'.");
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}', when trying to check if the prematched URI '{uri}' was a 'zoom-URI'.");
        }
        return false;
    }

    /// <summary>
    /// Tests a url for zoom URLs
    /// </summary>
    public static bool IsZoomUrl_prematchTest(string url, ILogger logger)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
                // The Uri constructor throws for relative or malformed strings; that lands in the
                // catch and the test returns false.
                var uri = new Uri(url);
                if (uri.Host.Length > 0)
                {
                    // Suffix test on the host only, so us02web.zoom.us matches through zoom.us,
                    // while a Zoom domain that appears only in the path or query does not.
                    var result = _zoomIndentifiers.Where(i => uri.Host.EndsWith(i, StringComparison.InvariantCultureIgnoreCase)).Any();
                    if (result)
                    {
                        logger.JalviviaDebug($"URL '{url}' was identified as a Zoom URL, with idenficationstring '{result}'.");
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}', when trying to check if the prematched URL '{url}' was a 'zoom-URL'.");
        }
        return false;
    }

    protected override void ExtractRemainingData(MatchingresultItem match, Matchinginput input)
    {
        var washedContent = TryGetWashedContent(match, input);
        // The extractor scans the washed content once; its recorded occurrences are then split by
        // TextType into URL containers and mail addresses.
        var idAndPasswordExtractor = IdAndPasswordExtractor.GetZoomExtractor(washedContent);

        var allHttpsUrls = UrlHelper.UrlStringsToUrlContainerClass(
            idAndPasswordExtractor.EmailsAndUrlsWithPositions
                .Where(x => x.TextType == UrlAndUriOccurencesFinder.TextEnum.Url)
                .Select(x => x.SearchText).ToList(), logger);

        var allEmailaddresses = UriHelper.UriStringsToMailAddress(
            idAndPasswordExtractor.EmailsAndUrlsWithPositions
                .Where(x => x.TextType == UrlAndUriOccurencesFinder.TextEnum.Email)
                .Select(x => x.SearchText).ToList(), logger);

        // Order matters: the id step reads MeetingUrl, the address step needs MeetingId, and the
        // fallback password search uses both MeetingUrl and VideoconferenceUri.
        SetMeetingUrlFromBodyIfShould(match, allHttpsUrls);
        MatchMeetingidAndPassword(match, idAndPasswordExtractor);
        MatchVideoconferenceUri(match, allEmailaddresses);
        AlternativeLanguageAndUriMatchingForMeetingpasswordIfNotFoundYet(match, washedContent);

        // The remaining steps all work on the videoconference address, so they are skipped without
        // one. TryFindVideoconferenceidInUri must run first because the other two compare against
        // VideoConferenceId.
        if (!string.IsNullOrWhiteSpace(match.VideoconferenceUri))
        {
            TryFindVideoconferenceidInUri(match);
            MatchVideoconferencePassword(match, washedContent);
            InjectVideoconferencepasswordIntoUri(match);
        }
    }

    private void AlternativeLanguageAndUriMatchingForMeetingpasswordIfNotFoundYet(MatchingresultItem match, string washedInnerContent)
    {
        // Only an empty MeetingPassword triggers the search, which is given both the meeting URL
        // and the videoconference address.
        if (string.IsNullOrWhiteSpace(match.MeetingPassword))
        {
            match.MeetingPassword = ZoomPasswordSearcher.TryFind(match, washedInnerContent, logger, match.MeetingUrl, match.VideoconferenceUri);
        }
    }

    private void MatchVideoconferencePassword(MatchingresultItem match, string washedInnerContent)
    {
        try
        {
            // A password already present is kept. Otherwise the searcher's result is only a first
            // guess that the two checks below can overwrite.
            if (!string.IsNullOrWhiteSpace(match.VideoConferencePassword))
            {
                return;
            }

            match.VideoConferencePassword = ZoomPasswordSearcher.TryFind(match, washedInnerContent, logger, match.VideoconferenceUri);

            if (!string.IsNullOrWhiteSpace(match.VideoconferenceUri) && !string.IsNullOrWhiteSpace(match.VideoConferenceId) && match.VideoconferenceUri.StartsWith(match.VideoConferenceId + "."))
            {
                var retrievedPassword = match.VideoconferenceUri.GetTextBetween(match.VideoConferenceId + ".", "@");
                if (ZoomPasswordSearcher.IsValidVideoconferencePassword(retrievedPassword))
                {
                    match.VideoConferencePassword = retrievedPassword;
                    return;
                }
            }

            // Reached when the address holds no valid password; a valid MeetingPassword then
            // replaces whatever the searcher returned.
            if (ZoomPasswordSearcher.IsValidVideoconferencePassword(match.MeetingPassword))
            {
                match.VideoConferencePassword = match.MeetingPassword;
            }
        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}'  when trying to match the videoconference password.");
        }
    }

    private void SetMeetingUrlFromBodyIfShould(MatchingresultItem match, List<UrlHelper.UrlContainerClass> allHttpsUrls)
    {
        var currentMeetingUrlContainer = TryFindMeetingUrl(allHttpsUrls);
        if (currentMeetingUrlContainer != null)
        {
            // A found URL replaces the current one only when there is none or the found one is
            // longer; for example, a 60-character link replaces a 40-character one.
            if (match.MeetingUrl == null || match.MeetingUrl.Length < currentMeetingUrlContainer.UrlString.Length)
            {
                match.MeetingUrl = currentMeetingUrlContainer.UrlString;
            }
        }
    }

    private UrlHelper.UrlContainerClass TryFindMeetingUrl(List<UrlHelper.UrlContainerClass> allHttpsUrls)
    {
        UrlHelper.UrlContainerClass result = null;
        try
        {
            // A URL qualifies in one of two ways. It may have a /j/ or /w/ path, not end with
            // Meeting, and contain a Zoom domain. Or it may be a Mimecast or MailInBlack wrapper
            // whose raw text still contains a Zoom domain. These substring checks are
            // case-sensitive, and LastOrDefault picks the last qualifying URL in list order.
            result = allHttpsUrls.Where(u =>
                u != null
                && (
                        ((u.UrlString_RAW.Contains("/j/") || u.UrlString_RAW.Contains("/w/")) && !u.UrlString_RAW.EndsWith("Meeting") && _zoomIndentifiers.Any(identifier => u.UrlString_RAW.Contains(identifier)))
                        || (u.UrlString_RAW.Contains("mimecastprotect.com") && _zoomIndentifiers.Any(identifier => u.UrlString_RAW.Contains(identifier)))// Double checking the original and forwarded domains
                        || (u.UrlString_RAW.Contains("mailinblack.com") && _zoomIndentifiers.Any(identifier => u.UrlString_RAW.Contains(identifier)))// Double checking the original and forwarded domains
                    )
            ).LastOrDefault();

        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to find Zoom the meeting url among the URLs found in the invite.");
        }

        return result;
    }

    private string MailaddressWithMeetingidInUserpart(string meetingId, List<MailAddress> allEmailaddresses)
    {
        try
        {
            //we found a mailaddress, that starts with the meetingid. So we grab that one as the matching VideoConferenceUri for this match
            var foundPossibleMailAddress = allEmailaddresses.Where(m => m.User.Equals(meetingId) || m.User.StartsWith(meetingId + ".")).FirstOrDefault();
            if (foundPossibleMailAddress != null)
            {
                return foundPossibleMailAddress.Address.Trim();
            }
        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to find the VideoConferenceUri in the list of mail addresses parsed from the content.");
        }
        return null;
    }

    private void MatchVideoconferenceUri(MatchingresultItem match, List<MailAddress> allEmailaddresses)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(match.VideoconferenceUri))
            {
                return;
            }
            // A meeting id is required because it is compared with the user part of each parsed
            // address.
            if (string.IsNullOrWhiteSpace(match.MeetingId) || allEmailaddresses == null || allEmailaddresses.Count == 0)
            {
                return;
            }
            var newValueFromEmailaddresses = MailaddressWithMeetingidInUserpart(match.MeetingId,allEmailaddresses);
            if(newValueFromEmailaddresses != null)
            {
                match.VideoconferenceUri = newValueFromEmailaddresses;
            }
        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to match the VideoConferenceUri.");
        }
    }

    private void TryFindVideoconferenceidInUri(MatchingresultItem match)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(match.VideoConferenceId) || match.VideoconferenceUri == null)
            {
                //VideoConferenceId already matched, or input data not enough to try find it.
                return;
            }   
            if(match.VideoconferenceUri.StartsWith(match.MeetingId +"@") || match.VideoconferenceUri.StartsWith(match.MeetingId +"."))
            {
                match.VideoConferenceId = match.MeetingId;
            }
        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to find the VideoConferenceId in the VideoConferenceUri.");
        }
    }

    /// <summary>
    /// Also first tries to find the MeetingId in the MeetingUrl
    /// </summary>
    private void MatchMeetingidAndPassword(MatchingresultItem match, IdAndPasswordExtractor extractor)
    {
        // Runs only while MeetingId is empty. The id parsed from the URL takes priority, and ??=
        // lets the extractor fill only values still null, using the meeting URL as its hint.
        if(string.IsNullOrWhiteSpace(match.MeetingId))
        { 
            match.MeetingId = TryFindMeetingidInUrl(match.MeetingUrl);

            var bestIdAndPassWord = extractor.FindBestMatch(match.MeetingUrl);
            match.MeetingId ??= bestIdAndPassWord?.Id;
            match.MeetingPassword ??= bestIdAndPassWord?.Password;
        }
    }

    private string TryFindMeetingidInUrl(string url)
    {
        string result = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(url))
           {
                // Cuts off any query string before taking the trailing digits; when GetTextBefore
                // returns null the whole URL is used.
                var foundIdString = url.GetTextBefore("?");
                if (foundIdString != null)
                {
                    result = foundIdString.DigitsAtEnd();
                }
                else
                {
                    result = url.DigitsAtEnd();
                }
            }
        }
        catch(Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}', when trying to extract the MeetingId from the URL '{url}'.");
        }
        //sanity check
        if(result?.Length > 8 && result.Length < 16)
        {
            // Reached only for 9 to 15 characters, such as an 11-digit id; shorter, longer or null
            // results return null.
            return result;
        }
        return null;
    }

    private void InjectVideoconferencepasswordIntoUri(MatchingresultItem match)
    {
        try
        {
            if (match.VideoconferenceUri != null && !string.IsNullOrWhiteSpace(match.VideoConferencePassword) && match.VideoConferencePassword.IsOnlyDigits() && match.VideoconferenceUri.StartsWith(match.VideoConferenceId + "@"))
            {
                var partAfterAtsymbol = match.VideoconferenceUri.Substring(match.VideoconferenceUri.IndexOf('@') + 1);//We already know a @symbol is there.
                match.VideoconferenceUri = $"{match.VideoConferenceId}.{match.VideoConferencePassword}@{partAfterAtsymbol}";
            }
        }
        catch (Exception ex)
        {
            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to inject a pure digits password into SIP (if we had it).");
        }
    }
}
