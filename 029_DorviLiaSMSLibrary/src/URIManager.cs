/*
 * Looks for a conference GRUU in text and turns it into a dial string from a replacement template.
 * If the text has no GRUU, it fetches https links found in the text and searches each response the
 * same way, down to a fixed depth. FindS4BUri drives that recursion: one alreadyChecked list is
 * shared by every nested call, and the found GRUU, its source URL and whether any fetch happened
 * come back through ref parameters. getURLdata does each GET, GenerateS4BURI builds the dial
 * string, and matchTheURI separately pulls an organizer id and a meeting id out of a
 * percent-encoded URI.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using DorviLia.SMS.Library.Models;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.SMS.Library
{
    public class URIManager
    {
        /// <summary>
        /// Returns the dial string or "" on no match or on any error. parentLevel and parentUrl
        /// describe the page whose body is in text, and alreadyChecked stops a URL from being
        /// fetched twice anywhere in the recursion tree.
        /// </summary>
        public static string FindS4BUri(ILogger logger, string text, string matchingRuleReplaceValue, ApplicationSettings appSettings, ref string skypeGRUU, ref string skypeURL, ref bool usedUrlLookup, List<string> alreadyChecked = null, int parentLevel = 0, string parentUrl = "")
        {
            if (alreadyChecked == null)
            {
                alreadyChecked = new List<string>();
            }

            string output = "";

            try
            {
                // A top-level call has parentLevel 0 and attempts depth 1; each fetched body is
                // searched one level deeper, so a call reaching depth 5 returns "" before
                // searching anything.
                int attemptedURLDepth = parentLevel + 1;
                int maximumURLDepth = 4;                

                if (attemptedURLDepth > maximumURLDepth)
                {
                    logger.JalviviaError("This request has reached the maximum URL depth");
                    return "";
                }

                if (! string.IsNullOrWhiteSpace(text))
                {
                    // Unescaping first lets percent-encoded links and GRUUs inside fetched bodies
                    // match the patterns below.
                    text = Uri.UnescapeDataString(text);
                }

                string urlTopLevelDomainPortion = "[a-z0-9-_~#',%=*;:@\\.\\+\\*]";
                string urlMidLevelDomainPortion = "[a-z0-9-~#',%=*;:@\\.\\+\\*/]";
                string urlRegex = string.Format(@"https:/+{0}+/{0}+/{1}+", urlTopLevelDomainPortion, urlMidLevelDomainPortion);
                // Matches a value shaped like
                // "sip:user@domain;gruu;opaque=app:conf:focus:id:AB12", with an alphanumeric id at
                // the end.
                string skypeGruuRegex = string.Format(@"sip:{0}+@{0}+;gruu;opaque=app:conf:focus:id:[a-zA-Z0-9]+", urlTopLevelDomainPortion);

                MatchCollection tempMatches = Regex.Matches(text, urlRegex, RegexOptions.IgnoreCase);
                // At most this many links are followed per text; extra matches are only reported
                // in the log.
                var limit = 5;

                if (tempMatches.Count > limit)
                {
                    logger.JalviviaWarning($"{tempMatches.Count} URL pattern matches found which is more than the maximum allowed matches ({limit}). Only iterating through the first {limit} matches");
                }

                Match gruuMatch = Regex.Match(text, skypeGruuRegex, RegexOptions.IgnoreCase);
                if (gruuMatch.Success)
                {
                    // A GRUU containing "teams" anywhere ends the search with "" and leaves
                    // skypeGRUU and skypeURL unchanged.
                    if (Regex.Match(gruuMatch.Value, "teams", RegexOptions.IgnoreCase).Success)
                    {
                        logger.JalviviaDebug($"Found MS Teams GRUU in Skype rule: {gruuMatch.Value}");
                        return "";
                    }

                    logger.JalviviaDebug($"Found the GRUU: {gruuMatch.Value}");
                    // Only the first page that yields a GRUU is recorded as skypeURL; a value
                    // already set is kept.
                    if (!String.IsNullOrWhiteSpace(parentUrl) && String.IsNullOrWhiteSpace(skypeURL))
                    {
                        skypeURL = parentUrl;
                    }
                    skypeGRUU = gruuMatch.Value;
                    output = GenerateS4BURI(logger, gruuMatch.Value, matchingRuleReplaceValue, appSettings.MCUType);
                }
                else
                {
                    if (appSettings.MCUType == MCUType.CMS && !String.IsNullOrEmpty(skypeURL))
                    {
                        String CMSTempSkypeURL = skypeURL.ToLower().Replace("https://", "");
                        CMSTempSkypeURL = CMSTempSkypeURL.Replace("/", "%2F");
                        
                        output = matchingRuleReplaceValue.ToLower().Replace("(skypeurl)", CMSTempSkypeURL);
                    }

                    else
                    {                        
                        var previousURL = "";

                        var matchCounter = 1;
                        foreach (Match match in tempMatches)
                        {
                            // only iterate up to our limit.
                            if (matchCounter++ > limit)
                            {
                                break;
                            }
                            if (match.Success)
                            {
                                logger.JalviviaInformation($"Depth: {attemptedURLDepth}, Match number; {matchCounter}, Match value: {match.Value}");

                                string response = "";

                                output = "";

                                // reject url if last url is the same, it means we're going in a closed loop.
                                // reject url if the URL contains an image.
                                // reject url cotaining the skypefedpilot address, it's used in skype to skype calls.
                                // reject url if it has already been checked
                                List<String> unSupportedURLs = new List<string>();
                                unSupportedURLs.Add(".png");
                                unSupportedURLs.Add(".jpg");
                                unSupportedURLs.Add(".gif");
                                unSupportedURLs.Add(".jpeg");

                                bool URLContainsUnSupportedPortion = false;
                                // This is a case-sensitive substring test, so a link containing
                                // ".png" anywhere, even in its query, is skipped.
                                if (unSupportedURLs.Any(s => match.Value.Contains(s)))
                                {
                                    URLContainsUnSupportedPortion = true;
                                }

                                if (previousURL != match.Value && parentUrl != match.Value && 
                                    match.Value != "https://sdfpilot.outlook.com" && 
                                    ! alreadyChecked.Contains(match.Value) && ! URLContainsUnSupportedPortion)
                                {
                                    // The URL is recorded before the fetch, so a failed fetch is
                                    // not retried by later or nested calls that share this list.
                                    alreadyChecked.Add(match.Value);

                                    previousURL = match.Value;
                                    // The default proxy has no address, so getURLdata leaves the
                                    // handler's proxy unset.
                                    WebProxy proxy = new WebProxy();

                                    if (appSettings.ProxyServerConnectResolveExternalSkypeURL)
                                    {
                                        // The proxy URI is built as "address:port" and optionally
                                        // gets a username with a decrypted password; a malformed
                                        // value throws and the catch ends the search with "".
                                        proxy = new WebProxy(new Uri(String.Format("{0}:{1}", appSettings.ProxyServerAddress, appSettings.ProxyServerPort)));
                                        if (!String.IsNullOrWhiteSpace(appSettings.ProxyServerUsername))
                                        {
                                            proxy.Credentials = new NetworkCredential(appSettings.ProxyServerUsername, EncryptionHelper.tryDecrypt(appSettings.ProxyServerPassword));
                                        }
                                    }

                                    // The success flag is ignored. A failed fetch leaves response
                                    // empty, so the nested search finds nothing, but usedUrlLookup
                                    // is still set to true.
                                    getURLdata(logger, match.Value, proxy, out response);
                                    usedUrlLookup = true;

                                    if (appSettings.MCUType == MCUType.CMS)
                                    {
                                        // For CMS, the nested call returns the raw GRUU
                                        // (GenerateS4BURI passes the text through for CMS). It is
                                        // stored as skypeGRUU, and the template is filled with
                                        // this level's link rather than the page where the GRUU
                                        // was found.
                                        output = FindS4BUri(logger, response, matchingRuleReplaceValue, appSettings, ref skypeGRUU, ref skypeURL, ref usedUrlLookup, alreadyChecked, attemptedURLDepth, match.Value);

                                        if (!String.IsNullOrEmpty(output))
                                        {
                                            skypeGRUU = output;
                                            skypeURL = previousURL;
                                            String CMSTempSkypeURL = previousURL.ToLower().Replace("https://", "");
                                            CMSTempSkypeURL = CMSTempSkypeURL.Replace("/", "%2F");

                                            output = matchingRuleReplaceValue.ToLower().Replace("(skypeurl)", CMSTempSkypeURL);

                                            return output;
                                        }
                                    }

                                    output = FindS4BUri(logger, response, matchingRuleReplaceValue, appSettings, ref skypeGRUU, ref skypeURL, ref usedUrlLookup, alreadyChecked, attemptedURLDepth, match.Value);

                                    // The first link whose subtree yields a result ends the loop;
                                    // otherwise later links are tried.
                                    if (!String.IsNullOrEmpty(output))
                                    {
                                        return output;
                                    }
                                }
                            }
                        }

                        output = "";
                    }
                }
            }
            catch (Exception ex)
            {                
                // Any exception, including one from a nested call, discards partial output and
                // returns "".
                logger.JalviviaError(ex, "findTheURI");
                output = "";
            }
            return output;
        }

        /// <summary>
        /// Returns false with an empty response on any failure, including a non-success status.
        /// isSkypeLookup controls only the two headers below.
        /// </summary>
        public static bool getURLdata(ILogger logger, String URL, WebProxy proxy, out string response, bool isSkypeLookup = true)
        {
            try
            {
                var httpClientHandler = new HttpClientHandler
                {
                    CheckCertificateRevocationList = DorviLia.Core.Library.EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false)
                };

                if (proxy?.Address != null)
                {
                    httpClientHandler.Proxy = proxy;
                }

                // A new handler and client are created and disposed on every call, so no
                // connection is reused between lookups.
                using var httpClient = new HttpClient(new DorviLia.Core.Library.LoggingHttpRequestHandler(httpClientHandler));

                using var request = new System.Net.Http.HttpRequestMessage();
                request.Method = HttpMethod.Get;

                if (isSkypeLookup)
                {
                    // These headers ask the server for the meeting XML representation instead of
                    // an HTML page.
                    request.Headers.Add("Accept", "Application/vnd.microsoft.lync.meeting+xml;ver=15.0");
                    request.Headers.Add("User-Agent", "Lync/15.0 (Windows 6.1/x86, x86)");
                }

                // Links with this path are not fetched directly: they are passed as the url query
                // parameter of a gateway endpoint, with an extra header.
                if (URL.Contains("meet.google.com/tel/"))
                {
                    request.Headers.Add("synskyauth", "YOUR_AUTH_TOKEN");
                    URL = $"https://calendar-gateway.example/api/sip?url={URL}";
                }

                request.RequestUri = new Uri(URL);

                // Send blocks the calling thread until the whole response arrives.
                var responseMessage = httpClient.Send(request);

                responseMessage.EnsureSuccessStatusCode();

                response = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                return true;
            }
            catch (Exception ex)
            {
                logger.JalviviaError(ex, "getURLdata on " + URL + " failed.");
                response = "";
                return false;
            }
        }

        public static string GenerateS4BURI(ILogger logger, string text, string matchingRuleReplaceValue, MCUType mcuType)
        {
            string output;
            try
            {
                if (mcuType == MCUType.CMS)
                {
                    output = text;
                }
                else
                {
                    var formattedSkypeTarget = matchingRuleReplaceValue.Replace("(SkypeMeetingId)", "{0}").Replace("(SkypeUserId)", "{1}").Replace("(UserDomain)", "{2}");
                    var removesip = text.Replace("sip:", "");
                    // The meeting id is the part after the last ':'. The user and domain come from
                    // the part before the first ';', split at '@'.
                    var splitAt = removesip.Split(":".ToCharArray());
                    string[] splitAt2 = removesip.Split(";".ToCharArray());
                    // Text without '@' makes index 1 throw; the catch turns that into "".
                    output = string.Format(formattedSkypeTarget, splitAt[splitAt.Length - 1], splitAt2[0].Split("@".ToCharArray())[0], splitAt2[0].Split("@".ToCharArray())[1]);
                }
            }
            catch (Exception ex)
            {
                logger.JalviviaError(ex, nameof(GenerateS4BURI));
                output = "";
            }
            return output;
        }

        public static bool matchTheURI(string uri, ref string skypeOrganizerID, ref string skypeMeetingID)
        {
            bool foundMatch = false;

            // Needs a "%2F<organizer>%2F<meeting>@" run, e.g. "x%2Forg1%2FM9@host" matches
            // "%2Forg1%2FM9@".
            string urlRegex = @"%2F[a-zA-Z0-9-_.]+%2F[a-zA-Z0-9-.]+@";
            Match match = Regex.Match(uri, urlRegex, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                #region find 3a09xxxx
                string organizerIDRegex = @"[a-zA-Z0-9-_.]+";
                string organizerFormatRegex = string.Format(@"%2F{0}%2F", organizerIDRegex);
                // The first "%2F…%2F" pair inside the matched run is the organizer id; in the
                // example, "org1".
                Match organizerIdMatch = Regex.Match(match.Value, organizerFormatRegex, RegexOptions.IgnoreCase);
                if (organizerIdMatch.Success)
                {
                    string organizerIDTemp = organizerIdMatch.Value;
                    organizerIDTemp = organizerIDTemp.Replace("%2F", "");
                    // Each ref value is written as soon as its own pattern matches, so one can
                    // change even when the method returns false.
                    skypeOrganizerID = organizerIDTemp;
                }
                #endregion

                #region find bt0g1
                string meetingIdRegex = @"[a-zA-Z0-9]+";
                string meetingFormatRegex = string.Format(@"%2F{0}@", meetingIdRegex);
                // The meeting id must be alphanumeric and directly followed by '@'; in the
                // example, "M9".
                Match meetingIDMatch = Regex.Match(match.Value, meetingFormatRegex, RegexOptions.IgnoreCase);
                if (meetingIDMatch.Success)
                {
                    string meetingIDTemp = meetingIDMatch.Value;
                    meetingIDTemp = meetingIDTemp.Replace("%2F", "");
                    meetingIDTemp = meetingIDTemp.Replace("@", "");
                    skypeMeetingID = meetingIDTemp;
                }
                #endregion

                // True only when both ids were found.
                if (organizerIdMatch.Success && meetingIDMatch.Success)
                {
                    foundMatch = true;
                }
            }

            return foundMatch;
        }
    }
}
