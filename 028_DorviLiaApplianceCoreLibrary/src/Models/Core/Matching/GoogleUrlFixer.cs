using DorviLia.Core.Library.Log;
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching
{
    /// <summary>
    /// Rewrites the text in one pass. Everything is copied as it is except Google redirect links,
    /// which become their decoded q parameter.
    /// </summary>
    public class GoogleUrlFixer
    {
        private const string GoogleQueryStart = "https://www.google.com/url?q=";
        public const string GoogleStartPlain = "https://www.google.com/url?q=https://";
        public const string GoogleStartEncoded = "https://www.google.com/url?q=https%3A%2F%2F";
        /// <summary>
        /// Covers both the plain and the percent-encoded https form of the wrapped address. Other
        /// schemes are left as they are.
        /// </summary>
        private static readonly string[] _googleStarts = {
                GoogleQueryStart + "https://",
                GoogleQueryStart + "https%3A%2F%2F",
                };
        /// <summary>
        /// Tried in list order, not by position. The first pattern found more than 7 characters in
        /// wins, even if another pattern ends the link earlier.
        /// </summary>
        private static List<string> _orginalLinkEndsBeforeThese = new List<string>(5)
        {
            // A google link will often be ended by any characters like Space (" "), Enter ("\n", "\r") or " or '. The remaning are less common ways...
            "&amp;sa=",
            "&sa=",
            "&amp;amp;sa=D",
            "&amp;source=",
            "&amp;amp;source="
        };

        /// <summary>
        /// Google redirect links in the text are replaced by the original urls they wrap.
        /// </summary>
        public string ReplaceAllGoogleLinks(string bodyString, int? maxLengthForGoogleLinks = 500, int? maxUrlsToTryToFix = 500)
        {
            if (maxLengthForGoogleLinks == null) maxLengthForGoogleLinks = 500;
            if (maxUrlsToTryToFix == null) maxUrlsToTryToFix = 500;
            // A null body gives an empty span, finds no link and is returned as it is.
            var bodySpan = bodyString.AsSpan();

            int firstGoogleLinkIndex = GetFirstIndexOf(bodySpan, _googleStarts, out string googleStartFound);
            if (firstGoogleLinkIndex < 0) 
                return bodyString; // Quick exit if no google wrapped url found
        
            int loops = 0;
            var sb = new StringBuilder();
            int posIndex = 0;
        
            try
            {
                // Slicing at the very end gives an empty span, which finds no link and ends the
                // loop.
                while (posIndex <= bodySpan.Length)
                {
                    var restOfText = bodySpan.Slice(posIndex);

                    int googleLinkIndex = GetFirstIndexOf(restOfText, _googleStarts, out string googleStart);
                    loops++;
                    // With the default of 500, at most 500 links are rewritten, and the rest of
                    // the text is copied unchanged.
                    if (googleLinkIndex == -1 || loops > maxUrlsToTryToFix)
                    {
                        sb.Append(restOfText);
                        break;
                    }

                    var googleStartSpan = googleStart.AsSpan();

                    // Add text before google link
                    sb.Append(restOfText.Slice(0, googleLinkIndex));

                    // Get the total length of the Google URL segment
                    int googleFullLinkLenght = GetLengthOfGoogleFullLink(restOfText.Slice(googleLinkIndex), maxLengthForGoogleLinks.Value);
                    if (googleFullLinkLenght == -1)
                    {
                        // It broke out at character limit; skip - it could be a massive base64 encoding of another image or something entirely different...
                        sb.Append(googleStartSpan);
                        // Only the prefix is copied and skipped, so the text after it is searched
                        // again and may still hold a later link.
                        posIndex += googleLinkIndex + googleStartSpan.Length;
                        continue;
                    }

                    int queryStartIndex = googleLinkIndex + GoogleQueryStart.Length; // "https://www.google.com/url?q=".Length
                    int queryParamEndIndex = GetEndPositionOfOrginalLink(restOfText.Slice(queryStartIndex));

                    if (queryParamEndIndex == -1)
                    {
                        // Couldn't determine urls embedded inside google links.... weird! ignore it and just move on...
                        var rawGoogleUrlNotFixed = restOfText.Slice(googleLinkIndex, googleFullLinkLenght);
                        sb.Append(rawGoogleUrlNotFixed);
                        posIndex += googleLinkIndex + rawGoogleUrlNotFixed.Length;
                        continue;
                    }
                    else
                    {
                        // Extract the original URL inside `q=...`
                        var encodedOriginalLinkString = restOfText.Slice(queryStartIndex, queryParamEndIndex);

                        // Decode and append the original link
                        string decodedUrl = HttpUtility.UrlDecode(encodedOriginalLinkString.ToString());
                        sb.Append(decodedUrl);
                    }
                    // The whole Google link, including its tracking parameters, is replaced by the
                    // decoded address.
                    posIndex += googleLinkIndex + googleFullLinkLenght;
                    continue;
                }
            }
            catch(Exception ex)
            {
                // The position and partial output are attached before rethrowing, which keeps the
                // original stack trace.
                ExceptionHelper.AddData_withUniqueKey(ex, "POSITION", posIndex);
                ExceptionHelper.AddData_withUniqueKey(ex, "NEW_TEXT_AT_FAILURE", sb.ToString());
                throw;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns -1 if maxLength is exceeded
        /// </summary>
        private int GetLengthOfGoogleFullLink(ReadOnlySpan<char> textSpan, int maxLengthForGoogleLinks)
        {
            for(int i = 0; i < textSpan.Length; i++)
            {
                switch (textSpan[i])
                {
                    case '\n':
                    case '\r':
                    case ' ':
                    case '"':
                    case '\'':
                    case '>':
                        return i;
                }
            }
            // The length limit applies only when no terminator was found, so a long link that ends
            // in a space is still accepted.
            if (textSpan.Length > maxLengthForGoogleLinks)
                return -1;
            else
                return textSpan.Length;
        }

        /// <summary>
        /// Find the link at the "other end of the google link END"
        /// </summary>
        private int GetEndPositionOfOrginalLink(ReadOnlySpan<char> possibleOrginalLinkStartingHere)
        {
            foreach (var pattern in _orginalLinkEndsBeforeThese)
            {
                var length = possibleOrginalLinkStartingHere.IndexOf(pattern.AsSpan());
                // IndexOf gives -1 when a pattern is absent, which also fails this test. So -1 is
                // returned only when no pattern appears past index 7.
                if (length > 7) // A url would always be longer than that.
                    return length;
            }
            return -1;
        }

        /// <summary>
        /// Returns the first match of whatever, the earliest "pattern"
        /// </summary>
        private static int GetFirstIndexOf(ReadOnlySpan<char> text, string[] patterns, out string matchedPattern)
        {
            int globalFirstMatchIndex = -1;
            matchedPattern = string.Empty;

            for (int patternId = 0; patternId < patterns.Length; patternId++)
            {
                int matchIndex = text.IndexOf(patterns[patternId].AsSpan());

                if (matchIndex != -1)
                {
                    if (globalFirstMatchIndex == -1 || matchIndex < globalFirstMatchIndex)
                    {
                        globalFirstMatchIndex = matchIndex;
                        matchedPattern = patterns[patternId];
                    }
                }
            }

            return globalFirstMatchIndex;
        }
    }
}
