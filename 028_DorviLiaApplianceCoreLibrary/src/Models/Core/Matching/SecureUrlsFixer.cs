/*
 * Rewrites protected links in text back to their targets. ReplaceAllSecurelinks first looks for an
 * Outlook safelinks address, takes the exact prefix of the first valid one, collects the links
 * starting with that prefix and swaps each for its "url" query value. Only if no Outlook link was
 * found, or that step threw, does it check for Google redirect links and hand the text to
 * GoogleUrlFixer. Each step logs its failure with the first 3000 characters of the text attached,
 * and the input comes back unchanged when neither step produces a result. The Outlook search works
 * on spans, so the text is not copied while searching.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using static DorviLia.Appliance.Core.Library.Helpers.Text.UrlHelper;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching
{
    public class SecureUrlsFixer
    {
        private static readonly UrlFinder _urlFinder = new UrlFinder();

        /// <summary>
        /// OutlookProtectionIdentifier - the piece of text that InvitationHandler looks at when trying to detect links we change into protected ones.
        /// </summary>
        public static readonly string OutlookProtectionIdentifier = ".safelinks.protection.outlook.com/";
        /// <summary>
        /// Only https links are recognised as the start of an Outlook protected address.
        /// </summary>
        static readonly string _startOfOutlookprotectionlink = "https://";
        /// <summary>
        /// Google redirect prefixes, with the target scheme written plainly or percent-encoded.
        /// </summary>
        internal static readonly string[] GoogleProtectionIdentifiers =
        {
            "https://www.google.com/url?q=https://",
            "https://www.google.com/url?q=https%3A%2F%2F",
        };

        public string ReplaceAllSecurelinks(string text, ILogger logger)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                ReadOnlySpan<char> span = text.AsSpan();

                try
                {
                    ReadOnlySpan<char> startOutlookProtection = TryFindSecureoutlookPattern(span);
                    // A found prefix always has non-zero length, so comparing with the empty span
                    // tells found from not found.
                    if (startOutlookProtection != ReadOnlySpan<char>.Empty)
                    {
                        var urls = GetAllProtectedoutlookUrls(span, startOutlookProtection, logger);
                        // Returning here skips the Google check for text that held Outlook links.
                        return ReplaceAllSecurelinks_protectionoutlook(span, urls);
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHelper.AddData_withUniqueKey(ex, "CONTENT", text.GetFirstX(3000, "[CUT-DUE-TO-SIZE]"));
                    logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying detect and replace secure OutlookProtected links.");
                }
                try
                {
                    if (ContainsGoogleSecuredUrls(span))
                    {
                        var googleUrlFixer = new GoogleUrlFixer();
                        return googleUrlFixer.ReplaceAllGoogleLinks(text, 500, 500); //Costly in time, use smaller limits to avoid timing-out in the worker.
                    }
                }
                catch (Exception ex)
                {
                    ExceptionHelper.AddData_withUniqueKey(ex, "CONTENT", text.GetFirstX(3000, "[CUT-DUE-TO-SIZE]"));
                    logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying detect and replace secure GoogleProtected links.");
                }
            }
            return text;
        }

        /// <summary>
        /// Walks forward through the content: each URL is searched for only after the previous
        /// replacement, so the list must be in the order the links appear, which is how
        /// GetAllProtectedoutlookUrls builds it. A raw URL not found in the rest is skipped and
        /// left in place, and the text between and after links is copied unchanged.
        /// </summary>
        public string ReplaceAllSecurelinks_protectionoutlook(ReadOnlySpan<char> content, List<UrlContainerClass> urls)
        {
            var sb = new StringBuilder();
            ReadOnlySpan<char> currentContent = content;

            foreach (var urlContainer in urls)
            {
                string rawUrl = urlContainer.UrlString_RAW; // Original Outlook find with "safelinks.protection.outlook.com"
                string? newValue = urlContainer.QueryParameters.Get("url");

                int index = currentContent.IndexOf(rawUrl.AsSpan());
                if (index > -1)
                {
                    ReadOnlySpan<char> preSpan = currentContent.Slice(0, index);
                    sb.Append(preSpan);

                    // When UrlWasHttpencoded is set, the target is HTML-encoded, so an "&" in it
                    // is written as "&amp;".
                    string? valueToAppend = urlContainer.UrlWasHttpencoded ? HttpUtility.HtmlEncode(newValue) : newValue;
                    sb.Append(valueToAppend);

                    // Moving past the replaced link keeps a later search from finding the same
                    // text again.
                    currentContent = currentContent.Slice(index + rawUrl.Length);
                }
            }

            sb.Append(currentContent);
            return sb.ToString();
        }

        /// <summary>
        /// Collects only links that start with exactly the prefix found by
        /// TryFindSecureoutlookPattern, so a link on another safelinks host is not collected. The
        /// cheap 'h' test avoids a full comparison at most positions.
        /// </summary>
        List<UrlContainerClass> GetAllProtectedoutlookUrls(ReadOnlySpan<char> content, ReadOnlySpan<char> startOutlookProtection, ILogger logger)
        {
            var urlContainers = new List<UrlContainerClass>();

            for (int currentIndex = 0; currentIndex < content.Length; currentIndex++)
            {
                if (content[currentIndex] == 'h' && currentIndex + startOutlookProtection.Length <= content.Length)
                {
                    if (AreAtProtectedOutlookLink(content, currentIndex, startOutlookProtection))
                    {
                        // GetUrlFromPosition takes currentIndex by reference, so the scan
                        // continues from wherever it leaves the index instead of rescanning inside
                        // the link.
                        var url = _urlFinder.GetUrlFromPosition(content, ref currentIndex);
                        // A URL that UrlContainerClass rejects is logged and skipped, so the other
                        // links are still replaced.
                        try
                        {
                            urlContainers.Add(new UrlContainerClass(url.ToString()));
                        }
                        catch (Exception ex)
                        {
                            logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying add url '{url}' to list.");
                        }
                    }
                }
            }
            return urlContainers;
        }

        ReadOnlySpan<char> TryFindSecureoutlookPattern(ReadOnlySpan<char> content)
        {
            var indexAtPattern = content.IndexOf(OutlookProtectionIdentifier.AsSpan());
            while (indexAtPattern > -1)
            {
                var foundStart = FindStartOflink(content, indexAtPattern, _startOfOutlookprotectionlink.AsSpan(), 38); // Look back 38 characters to detect the start of the (safe/protected) url
                if (foundStart > -1)
                {
                    var totalProtectionUrlTextLength = indexAtPattern - foundStart + OutlookProtectionIdentifier.Length;
                    // Extract the protected link using a slice (no new string allocation)
                    return content.Slice(foundStart, totalProtectionUrlTextLength);
                }

                var nextIndex = indexAtPattern + OutlookProtectionIdentifier.Length; //The found pattern wasn't a valid secure url. Move forward in the looking - begin search for next match.
                // An identifier at the very end of the content leaves nothing more to search.
                if (nextIndex >= content.Length)
                {
                    return ReadOnlySpan<char>.Empty;
                }

                indexAtPattern = content.Slice(nextIndex).IndexOf(OutlookProtectionIdentifier.AsSpan());
                if (indexAtPattern > -1)
                {
                    indexAtPattern += nextIndex; // Offset the relative index back to the original span
                }
            }

            return ReadOnlySpan<char>.Empty;
        }

        int FindStartOflink(ReadOnlySpan<char> content, int currentPosition, ReadOnlySpan<char> expectedStart, int maxCharactersBack)
        {
            // Calculate the boundary as an integer index
            int minIndex = currentPosition - maxCharactersBack;
            if (minIndex < 0) minIndex = 0;

            // Adjust minIndex to ensure we have room to check the full expected sequence
            minIndex += (expectedStart.Length - 1);

            char lastCharOfSequence = expectedStart[expectedStart.Length - 1];

            for (; currentPosition >= minIndex; currentPosition--)
            {
                char thisWasAt = content[currentPosition];

                // Check for whitespace/quotes first (Primitive comparison is faster)

                switch (thisWasAt)
                {
                    case '\t':
                    case '\n':
                    case '\r':
                    case ' ':
                    case '"':
                    case '\'':
                        return -1;
                    default:
                        // Optimization: Only do the heavy SequenceEqual if the char matches
                        if (thisWasAt == lastCharOfSequence)
                        {
                            int start = currentPosition + 1 - expectedStart.Length;

                            // Using SequenceEqual on spans is highly optimized in .NET
                            if (content.Slice(start, expectedStart.Length).SequenceEqual(expectedStart))
                            {
                                return start;
                            }
                        }
                        break;
                }
            }

            return -1;
        }

        bool AreAtProtectedOutlookLink(ReadOnlySpan<char> content, int atPosition, ReadOnlySpan<char> startOutlookProtection)
        {
            // Safety check: Don't read past the end of the span
            if (content.Length < atPosition + startOutlookProtection.Length)
            {
                return false;
            }

            if (content.Slice(atPosition, startOutlookProtection.Length).SequenceEqual(startOutlookProtection))
            {
                return true;
            }

            return false;
        }

        public static bool ContainsGoogleSecuredUrls(ReadOnlySpan<char> textSpan)
        {
            return GetFirstIndexOf(textSpan, GoogleProtectionIdentifiers) > -1;
        }

        /// <summary>
        /// Returns the lowest index at which any pattern occurs, or -1 when none does; e.g.
        /// patterns found at 40 and 12 give 12.
        /// </summary>
        private static int GetFirstIndexOf(ReadOnlySpan<char> text, string[] patterns)
        {
            int firstIndex = -1;

            foreach (string pattern in patterns)
            {
                int currentIndex = text.IndexOf(pattern.AsSpan());

                if (currentIndex != -1 && (firstIndex == -1 || currentIndex < firstIndex))
                {
                    firstIndex = currentIndex;
                }
            }
            return firstIndex;
        }

    }
}
