/*
 * Fills in the meeting and video-conference fields of a Teams match from its washed inner content.
 * ExtractRemainingData collects the https URLs once and passes the same list to two independent
 * steps. The meeting step picks the most complete Teams join link and sets its URL, ID and
 * password. The video-conference step then tries Webex, Pexip query, pexip.me, Polycom and
 * BlueJeans matchers in that fixed order and stops at the first that reports success. Each matcher
 * catches and logs its own exceptions and returns false, so a failure hands over to the next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.RegexHelpers;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules {
    /// <summary>
    /// Supplies the Teams-specific extraction through the ExtractRemainingData override on
    /// ComplexruleBase. IsTeamsUrl is a static check that needs no instance.
    /// </summary>
    public class MicrosoftTeams : ComplexruleBase, IComplexrule
    {
        private ILogger<MicrosoftTeams> logger;

        public MicrosoftTeams(ILogger<MicrosoftTeams> logger) : base (nameof(MicrosoftTeams), logger)
        {
            this.logger = logger;
        }


        private static readonly List<string> _teamsHosts = [
            "teams.microsoft.com",
            "teams.microsoft.us",
            "teams.cloud.microsoft",
            "gov.teams.microsoft.us",
            "teams.live.com"
        ];
        /// <summary>
        /// Compared against both MailAddress.Host and the "domain" query parameter in the Webex
        /// matcher.
        /// </summary>
        private const string _webexUriHost = "m.webex.com";

        protected override void ExtractRemainingData(MatchingresultItem match, Matchinginput input)
        {
            var washedInnerContent = TryGetWashedContent(match, input);
            // Without washed content there is nothing to scan, so every match field stays as the
            // base rule left it.
            if (washedInnerContent == null)
            {
                return;
            }
            var allHttpsUrls = UrlHelper.GetAllUrls_complex(washedInnerContent, logger, UrlFinder.UrlType.Https);
            // The meeting fields and the video-conference fields do not overlap, so these two
            // calls do not depend on each other's results.
            TryFindMeetingProperties(match, allHttpsUrls, washedInnerContent);
            TryFindVideoConferenceProperties(match, allHttpsUrls, washedInnerContent);
        }

        /// <summary>
        /// Chooses a join link in URL order. The first candidate with text, ID and password wins at
        /// once. Otherwise the first with text and ID, then the first with text only, may replace
        /// the URL. Whenever MeetingUrl is replaced, the previous value is kept in
        /// OrginalOveriddenMeetingUrlFromHeader.
        /// </summary>
        private void TryFindMeetingProperties(MatchingresultItem match, List<UrlHelper.UrlContainerClass> allHttpsUrls, string washedInnerContent)
        {
            try
            {
                var allMeetingUrls = GetMicrosoftTeamsMeetingUrls(allHttpsUrls);
                var urlAndIdAndPasswordContainers = new List<IdAndPasswordExtractor.FindResultItem>();
                // The extractor is built once over the whole content and then queried for each
                // candidate URL.
                var extractor = IdAndPasswordExtractor.GetMicrosoftTeamsExtractor(washedInnerContent);
                foreach (UrlHelper.UrlContainerClass url in allMeetingUrls)
                {
                    var container = extractor.FindBestMatch(url.UrlString_RAW, url.UrlString);
                    // A null container makes the comparison false, so URLs with no result are
                    // skipped.
                    if (container?.Completeness == IdAndPasswordExtractor.FindResultItem.CompletenessType.FromTextAndIdAndPassword)
                    {
                        if (match.MeetingUrl != container.FromText)
                        {
                            match.OrginalOveriddenMeetingUrlFromHeader = match.MeetingUrl;
                            match.MeetingUrl = container.FromText;
                        }
                        match.MeetingId = container.Id;
                        match.MeetingPassword = container.Password;
                        // Returning here keeps the partial candidates below from overwriting a
                        // complete result.
                        return;
                    }
                    // Results of any other completeness are discarded.
                    if (container?.Completeness == IdAndPasswordExtractor.FindResultItem.CompletenessType.FromTextAndId || container?.Completeness == IdAndPasswordExtractor.FindResultItem.CompletenessType.FromText)
                    {
                        urlAndIdAndPasswordContainers.Add(container);
                    }
                }
                var containerWithId = urlAndIdAndPasswordContainers.Where(x => x.Completeness == IdAndPasswordExtractor.FindResultItem.CompletenessType.FromTextAndId).FirstOrDefault();
                if (containerWithId != null)
                {
                    match.OrginalOveriddenMeetingUrlFromHeader = match.MeetingUrl;
                    match.MeetingUrl = containerWithId.FromText;
                    match.MeetingId = containerWithId.Id;
                }
                var containerWithoutId = urlAndIdAndPasswordContainers.Where(x => x.Completeness == IdAndPasswordExtractor.FindResultItem.CompletenessType.FromText).FirstOrDefault();
                // The URL is replaced only when the text differs, so an equal URL does not
                // overwrite the saved original.
                if (containerWithoutId != null && match.MeetingUrl != containerWithoutId.FromText)
                {
                    match.OrginalOveriddenMeetingUrlFromHeader = match.MeetingUrl;
                    match.MeetingUrl = containerWithoutId.FromText;
                }

            }
            catch (Exception e)
            {
                // Anything assigned before the exception stays on the match.
                logger.JalviviaWarning(e, $"Failed with '{e.Message}' when trying to use the best found meeting properties.");
            }
        }



        /// <summary>
        /// Order is priority: the first matcher that returns true ends the search.
        /// </summary>
        private void TryFindVideoConferenceProperties(MatchingresultItem match, List<UrlHelper.UrlContainerClass> allUrls, string washedInnerContent)
        {
            try
            {
                // Mail-style addresses are found once and shared by all the matchers that key on
                // an address host.
                var allEmailaddresses = UriHelper.GetAllUris_asEmail(washedInnerContent, logger);
                if( TryMatch_webexUrl(match, allUrls, allEmailaddresses, washedInnerContent) )
                {
                    return;
                }
                if( TryMatch_pexipUrl( match, allUrls ) )
                {
                    return;
                }
                if( TryMatch_pexipUrl_pexipDotMe( match, allUrls, allEmailaddresses ) )
                {
                    return;
                }
                if( TryMatch_polycomUrl( match, allEmailaddresses, washedInnerContent ) )
                {
                    return;
                }
                // BlueJeans is the last option, so its result is not needed.
                _ = TryMatch_BlueJeans( match, allEmailaddresses, washedInnerContent );

            }
            catch (Exception e)
            {
                logger.JalviviaWarning(e, $"Failed with '{e.Message}' when trying to take out video conference fields from the content.");
            }
        }

        private bool TryMatch_webexUrl(MatchingresultItem match, List<UrlHelper.UrlContainerClass> allUrls, List<MailAddress> allEmailaddresses, string washedInnerContent)
        {
            // The first address with that exact host is taken, and null entries are skipped.
            var webexUrlContainer = allEmailaddresses.Where(u => u != null && u.Host == _webexUriHost).FirstOrDefault();
            if (webexUrlContainer == null)
            {
                return false;
            }
            try
            {
                if (string.IsNullOrWhiteSpace(match.VideoconferenceUri) || string.IsNullOrWhiteSpace(match.VideoConferenceId))
                {
                    var webexData = allUrls.Where(u => u != null && u.QueryParameters.HasKeys() && u.QueryParameters.Get("domain") == _webexUriHost && u.QueryParameters.AllKeys.Contains("confid") && u.QueryParameters.AllKeys.Contains("tenantkey"))
                    .Select(u => new
                    {
                        Domain = u.QueryParameters.Get("domain"),
                        ConfId = u.QueryParameters.Get("confid"),
                        Tenant = u.QueryParameters.Get("tenantkey"),
                    }).FirstOrDefault();
                    if (webexData != null)
                    {
                        match.VideoconferenceUri = $"{webexData.ConfId}.{webexData.Tenant}@{webexData.Domain}";
                        match.VideoConferenceId = webexData.ConfId;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // The inner content is attached to the exception data so the warning shows what
                // was being parsed.
                e.AddData_withUniqueKey("INNER CONTENT", match.InnercontentUsedWhenMatching);
                logger.JalviviaWarning(e, $"Failed with '{e.Message}' when trying to take out video conference properties (webex-style standard) from content.");
            }
            try
            {
                if (webexUrlContainer != null)
                {
                    // Fallback that reads the ID from the text that follows the Webex address.
                    return this.TryMatchVideoconferenceFromUriIdDotUser(match, webexUrlContainer, washedInnerContent);
                }
            }
            catch (Exception e)
            {
                e.AddData_withUniqueKey("INNER CONTENT", match.InnercontentUsedWhenMatching);
                logger.JalviviaWarning(e, $"Failed with '{e.Message}' when trying to take out video conference properties (webex-style fallback) from content.");
            }

            return false;
        }

        private bool TryMatch_pexipUrl(MatchingresultItem match, List<UrlHelper.UrlContainerClass> allUrls)
        {
            try
            {
                var videoConferenceData = allUrls.Where(u => u != null && u.QueryParameters.HasKeys() && u.QueryParameters.AllKeys.Contains("ivr") && u.QueryParameters.AllKeys.Contains("d") && u.QueryParameters.AllKeys.Contains("conf"))
                    .Select(u => new { prmD = u.QueryParameters.Get("d"), prmConf = u.QueryParameters.Get("conf"), prefix = u.QueryParameters.Get("prefix") }).FirstOrDefault();
                if (videoConferenceData != null)
                {
                    if ( string.IsNullOrWhiteSpace(match.VideoconferenceUri) || string.IsNullOrWhiteSpace(match.VideoConferenceId))
                    {
                        match.VideoconferenceUri = videoConferenceData.prmConf + "@" + videoConferenceData.prmD;
                        // If conf contains no digits, the ID becomes an empty string, not null.
                        match.VideoConferenceId = new string(videoConferenceData.prmConf.Where(char.IsDigit).ToArray());
                    }
                    // The prefix also applies to a URI that was already set before this matcher
                    // ran.
                    if (!string.IsNullOrWhiteSpace(match.VideoconferenceUri) && !string.IsNullOrWhiteSpace(videoConferenceData.prefix))
                    {
                        // f. ex. 'pexip.'
                        if (!match.VideoconferenceUri.StartsWith(videoConferenceData.prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            // A prefix that already ends in a dot is used as is, so no second dot
                            // is added.
                            if (videoConferenceData.prefix.EndsWith("."))
                            {
                                match.VideoconferenceUri = videoConferenceData.prefix + match.VideoconferenceUri;
                            }
                            else
                            {
                                match.VideoconferenceUri = videoConferenceData.prefix + "." + match.VideoconferenceUri;
                            }
                        }
                    }
                    // True as soon as such a URL is found, even when the fields were already
                    // filled and left unchanged.
                    return true;
                }
            }
            catch (Exception e)
            {
                e.AddData_withUniqueKey("INNER CONTENT", match.InnercontentUsedWhenMatching);
                logger.JalviviaWarning(e, $"Failed with '{e.Message}' when trying to take out video conference properties  (pexip-style) from content.");
            }

            return false;
        }
        private bool TryMatchVideoconferenceFromUriUserDotId(MatchingresultItem match, MailAddress rawVideoconferenceuri, string washedInnerContent)
        {
            try
            {
                if (rawVideoconferenceuri != null)
                {
                    var videoconferenceId = TextHelper.GetTextBetweenSubtextAndFirstEmailOrLinkAfter(washedInnerContent, rawVideoconferenceuri.Address).DigitsAtEnd(stopAtWhitespace: false, stopAtSpecifcChar: ':');
                    // IDs of 4 to 19 characters are accepted. Anything shorter or longer leaves
                    // the match untouched and returns false.
                    if (videoconferenceId != null && videoconferenceId.Length > 3 && videoconferenceId.Length < 20)
                    {
                        match.VideoConferenceId = videoconferenceId;
                        match.VideoconferenceUri = rawVideoconferenceuri.User.Contains(".") ? rawVideoconferenceuri.Address : $"{rawVideoconferenceuri.User}.{videoconferenceId}@{rawVideoconferenceuri.Host}";
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                e.AddData_withUniqueKey("INNER CONTENT", match.InnercontentUsedWhenMatching);
                logger.JalviviaWarning(e, $"Failed with '{e.Message}' when trying to take out video conference properties (UserDotId) from content.");
            }
            return false;
        }
        private bool TryMatchVideoconferenceFromUriIdDotUser(MatchingresultItem match, MailAddress rawVideoconferenceuri, string washedInnerContent)
        {
            try
            {
                if (rawVideoconferenceuri != null)
                {
                    var videoconferenceId = TextHelper.GetTextBetweenSubtextAndFirstEmailOrLinkAfter(washedInnerContent, rawVideoconferenceuri.Address).DigitsAtEnd(stopAtWhitespace: false, stopAtSpecifcChar: ':');
                    if (videoconferenceId != null && videoconferenceId.Length > 3 && videoconferenceId.Length < 20)
                    {
                        match.VideoConferenceId = videoconferenceId;
                        match.VideoconferenceUri = rawVideoconferenceuri.User.Contains(".") ? rawVideoconferenceuri.Address : $"{videoconferenceId}.{rawVideoconferenceuri.User}@{rawVideoconferenceuri.Host}";
                        return true;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                e.AddData_withUniqueKey("INNER CONTENT", match.InnercontentUsedWhenMatching);
                logger.JalviviaWarning(e, $"Failed with '{e.Message}' when trying to take out video conference properties (IdDotUser) from content.");
            }
            return false;
        }
        private bool TryMatch_pexipUrl_pexipDotMe(MatchingresultItem match, List<UrlHelper.UrlContainerClass> allUrls, List<MailAddress> allEmailaddresses)
        {
            try
            {
                // The host must equal "pexip.me" exactly, so subdomains do not qualify.
                var urlWithVtc = allUrls.Where( url => url != null && url.Uri.Host == "pexip.me" && url.UrlString.Contains("teams") && char.IsDigit( url.Uri.AbsolutePath.Last() ) ).FirstOrDefault();
                if( urlWithVtc != null )
                {
                    var urlOrEmail = allEmailaddresses.Where(u => u != null && u.Address.Contains("teams") && urlWithVtc.Uri.AbsolutePath.Contains(u.Host)).Select( u => u.Address).FirstOrDefault();
                    if( urlOrEmail != null )
                    {
                        var vtc = urlWithVtc.Uri.AbsolutePath.DigitsAtEnd(true);
                        if (!string.IsNullOrWhiteSpace(vtc))
                        {
                            if (string.IsNullOrWhiteSpace(match.VideoconferenceUri) || string.IsNullOrWhiteSpace(match.VideoConferenceId))
                            {
                                match.VideoConferenceId = vtc;
                                // Assume that the second part of the given email adress to be the correct host-- because it does not seem to be included in the pexip-me urls
                                match.VideoconferenceUri = match.VideoConferenceId + urlOrEmail.Substring(urlOrEmail.IndexOf('@'));
                            }
                            // True even when the existing fields were left in place.
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                e.AddData_withUniqueKey("INNER CONTENT", match.InnercontentUsedWhenMatching);
                logger.JalviviaWarning(e, $"Failed with '{e.Message}' when trying to take out video conference properties (pexipDotMe) from content.");
            }
            return false;
        }
        /// <summary>
        /// Polycom addresses on t.plcm.vc use the user-dot-ID form.
        /// </summary>
        private bool TryMatch_polycomUrl(MatchingresultItem match, List<MailAddress> allEmailaddresses, string washedInnerContent)
        {
            try
            {
                var videoconferenceuri = allEmailaddresses.Where(u => u != null && u.Host == "t.plcm.vc").FirstOrDefault();
                if (videoconferenceuri != null)
                {
                    return this.TryMatchVideoconferenceFromUriUserDotId(match, videoconferenceuri, washedInnerContent);
                }
            }
            catch (Exception e)
            {
                e.AddData_withUniqueKey("INNER CONTENT", match.InnercontentUsedWhenMatching);
                logger.JalviviaWarning(e, $"Failed with '{e.Message}' when trying to take out video conference properties (polycom-style) from content.");
            }
            return false;
        }
        /// <summary>
        /// BlueJeans addresses on teams.bjn.vc use the user-dot-ID form.
        /// </summary>
        private bool TryMatch_BlueJeans(MatchingresultItem match, List<MailAddress> allEmailaddresses, string washedInnerContent)
        {

            try
            {
                var videoconferenceuri = allEmailaddresses.Where(u => u != null && u.Host == "teams.bjn.vc").FirstOrDefault();
                if (videoconferenceuri != null)
                {
                    return this.TryMatchVideoconferenceFromUriUserDotId(match, videoconferenceuri, washedInnerContent);
                }
            }
            catch (Exception e)
            {
                e.AddData_withUniqueKey("INNER CONTENT", match.InnercontentUsedWhenMatching);
                logger.JalviviaWarning(e, $"Failed with '{e.Message}' when trying to take out video conference properties (bluejeans-style) from content.");
            }
            return false;
        }


        /// <summary>
        /// Returns false for null or whitespace input. It also returns false, after logging a
        /// warning, when the string cannot be parsed, such as a relative string without a scheme
        /// like "teams.microsoft.com/l/x", which makes the Uri constructor throw.
        /// </summary>
        public static bool IsTeamsUrl(string urlstring, ILogger logger)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(urlstring))
                {
                    return false;
                }
                var url = new Uri(urlstring);
                return IsTeamsUrlInner(url);
            }
            catch (Exception e)
            {
                logger.JalviviaWarning(e, $"Failed with '{e.Message}' when trying to verify wether the urlstring '{urlstring}' is a Teams-url.");
                return false;
            }
        }

        /// <summary>
        /// Returns true if the url is hosted by Microsoft.
        /// </summary>
        private static bool IsTeamsUrlInner(Uri? url)
        {
            if (url == null)
            {
                return false;
            }
            // Exact, ordinal match of the host against _teamsHosts.
            return false || _teamsHosts.Contains(url.Host);
        }


        /// <summary>
        /// Keeps a URL if its raw string contains any of the four Teams join-link patterns, plain
        /// or wrapped by link protection, or if it starts with the teams.live.com meet path. It
        /// also keeps Mimecast-wrapped links whose "domain" parameter ends with a Teams host, and
        /// MailInBlack links whose "url" parameter does.
        /// </summary>
        private List<UrlHelper.UrlContainerClass> GetMicrosoftTeamsMeetingUrls(List<UrlHelper.UrlContainerClass> allHttpsUrls)
        {
            try
            {
                // The raw string is tested so that the wrapped forms still show their original
                // pattern.
                return allHttpsUrls.Where(u =>
                u.UrlString_RAW.Contains(MicrosoftTeamsRegexHelper.MeetupPartInJoinLinksUnprotected) || // Filter-base with original urlstring
                u.UrlString_RAW.Contains(MicrosoftTeamsRegexHelper.MeetPartInJoinLinksUnprotected) || // Filter-base with original urlstring
                u.UrlString_RAW.Contains(MicrosoftTeamsRegexHelper.MeetupPartInJoinLinksProtectedByUrldefenseOrAvanar) || // Filter-base with original urlstring
                u.UrlString_RAW.Contains(MicrosoftTeamsRegexHelper.MeetPartInJoinLinksProtectedByUrldefenseOrAvanar) || // Filter-base with original urlstring
                u.UrlString_RAW.StartsWith("https://teams.live.com/meet/") || // Filter-base with original urlstring
                (UrlHelper.ProtectMimecastHosts.Any( host => u.Uri.Host.EndsWith(host)) && u.QueryParameters.HasKeys() && u.QueryParameters.Get("domain") != null && _teamsHosts.Any(u.QueryParameters.Get("domain").EndsWith)) ||
                (u.Uri.Host.EndsWith(MailInBlackRegexHelper.MailInBlackDomain) && u.QueryParameters.HasKeys() && u.QueryParameters.Get("url") != null && _teamsHosts.Any(u.QueryParameters.Get("url").EndsWith))
                ).ToList();
            }
            catch (Exception e)
            {
                logger.JalviviaWarning(e, $"Failed with '{e.Message}' when trying to find all potential Microsoft Teams meeting urls in content.");
                // An empty list means the meeting step finds no candidates and changes nothing.
                return new();
            }
        }
    }
}
