/*
 * Provides static and extension helpers for plain text: cutting text out around marker strings,
 * finding digits, positions, links and email-style addresses, normalising line breaks, truncating
 * or padding to a width, masking secrets for logs, scanning property values out of spans and
 * matching a one-asterisk wildcard. Many methods return null on null or empty input rather than
 * throwing, so callers must check for null. The line-break helpers build on each other:
 * SplitOnLinebreaks_osSafe turns every break into '\n' through ReplaceLinebreaks_osSafe, then
 * cleans the lines through RemoveEmptyorwhitespacelines and GetTextAsLines. The only shared state
 * is the read-only character mapper and the constants.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DorviLia.Appliance.Core.Library.Helpers.Text
{
    public static class TextHelper
    {
        /// <summary>
        /// One shared mapper instance serves both ConvertToAz methods for the lifetime of the
        /// process.
        /// </summary>
        private static readonly CharacterMapper _characterMapper = new CharacterMapper();

        /// <summary>
        /// Appended by FixedWidthPadded after a cut; its 4-character length is also the smallest
        /// maxlength that method accepts.
        /// </summary>
        private const string _endPlaceholder =("[..]");
        /// <summary>
        /// SecretForLogging reveals the first and last character only when a secret is strictly
        /// longer than this.
        /// </summary>
        private const int _minPasswordLengthBeforeShowingStartEnd = 10;
        private const string _passwordPlaceholder = ("*****");

        /// <summary>
        /// Null, empty and all-whitespace text all count as digits-only here and return true.
        /// </summary>
        public static bool IsOnlyDigits(this string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;
            // Any character that GetDigitsOnly drops makes the two strings differ, so the result
            // is false.
            return text.Equals(GetDigitsOnly(text), StringComparison.InvariantCulture);
        }

        public static string GetDigitsOnly(string text)
        {
            return RegExHelper.GetDigitsOnly(text);
        }

        /// <summary>
        /// Returns empty string if text did not end with digits. Breaks on whitespace if requested, and on the given specific char.
        /// Returns null if text is null or empty.
        /// </summary>
        public static string DigitsAtEnd(this string text, bool stopAtWhitespace = false, char? stopAtSpecifcChar = null)
        {
            // A non-empty text that does not end in a number yields an empty string, not null.
            if (string.IsNullOrEmpty(text)) { return null; }
            Stack<char> listOfDigitsReversed = new Stack<char>();

            // Read from end of string. stop when finding anyting but digits
            for (int i = text.Length - 1; i >= 0; i--)
            {
                // When whitespace is not a stop, it is skipped, so "ab 12 34" gives "1234".
                if (Char.IsWhiteSpace(text[i]))
                {
                    if (stopAtWhitespace)
                    {
                        break;
                    }
                    else
                    {
                        continue;
                    }
                }

                // The stop character is tested before the digit test, so it ends the scan even
                // when it is itself a digit.
                if (stopAtSpecifcChar != null && text[i] == stopAtSpecifcChar) { break; }
                // Char.IsNumber also accepts Unicode numeric characters, not only ASCII 0-9.
                if (Char.IsNumber(text[i]) == false) { break; }

                // Pushing while reading backwards makes the stack's ToArray come out in the
                // original left-to-right order.
                listOfDigitsReversed.Push(text[i]);
            }

            return new string(listOfDigitsReversed.ToArray());
        }

        /// <summary>
        /// Null or empty #from means from start of #text
        /// Null or empty #until means from #from to end of text
        /// If #from is not found in text, null is returned
        /// </summary>
        public static string GetTextBetween(this string text, string from = null, string until = null, StringComparison comparison = StringComparison.InvariantCulture)
        {
            if (string.IsNullOrEmpty(text)) { return null; }

            int fromLength = (from ?? string.Empty).Length;
            // The index points just past the end of the found marker, so the marker is excluded
            // from the result.
            int startIndex = !string.IsNullOrEmpty(from) ? text.IndexOf(from, comparison) + fromLength : 0;

            // When from is missing IndexOf gives -1, so startIndex is fromLength - 1; for from
            // "id=" that is 2 < 3, and null is returned.
            if (startIndex < fromLength) { return null; }

            // The until marker is searched only after startIndex, so an earlier copy of it before
            // from is ignored.
            int endIndex = !string.IsNullOrEmpty(until) ? text.IndexOf(until, startIndex, comparison) : text.Length;

            if (endIndex < 0) { return null; }

            return text.Substring(startIndex, endIndex - startIndex);
        }

        public static string RemoveLinesWithUrls(string text)
        {
            if (text == null) { return null; }

            var lines = text.Split(Environment.NewLine, StringSplitOptions.None).
                Where(l => !string.IsNullOrWhiteSpace(l)).ToList().
                Where(l => !l.Contains("http://") && !l.Contains("https://")).ToList();

            return string.Join(Environment.NewLine, lines);
        }

        public static List<int> GetAllStartposOf(string text, string subtext)
        {
            // Both null and empty inputs give an empty list, never null.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(subtext)) { return new List<int>(); }

            List<int> positions = new List<int>();
            int startIndex = 0;

            while (startIndex < text.Length)
            {
                // Matching ignores case.
                int pos = text.IndexOf(subtext, startIndex, StringComparison.InvariantCultureIgnoreCase);
                if (pos == -1) { break; }

                positions.Add(pos);
                // Searching resumes after the whole match, so hits never overlap: "aaaa" with "aa"
                // gives [0, 2].
                startIndex = pos + subtext.Length;
            }

            return positions;
        }

        public static string GetTextBetweenSubtextAndFirstEmailOrLinkAfter(string text, string subtext, StringComparison comparisonType = StringComparison.InvariantCulture)
        {
            // Text and subtext must not be null; the method has no null guard.
            var textSpan = text.AsSpan();
            int subtextStart = textSpan.IndexOf(subtext.AsSpan(), comparisonType);
            if (subtextStart == -1) { return null; }

            // Everything returned is taken from the part after the first subtext, which itself is
            // excluded.
            var afterSubstext = textSpan.Slice(subtextStart + subtext.Length);

            // Each entry is the offset of a link start in the remaining text, or -1 when none was
            // found.
            List<int?> allMatches = new List<int?>()
            {
                GetIndexOfFirstMatchNotEqualToSubtext(afterSubstext, subtext.AsSpan(), ("https://").AsSpan()),
                GetIndexOfFirstMatchNotEqualToSubtext(afterSubstext, subtext.AsSpan(), ("http://").AsSpan())

            };

            // Email-style addresses found by UriHelper also count as a stop point.
            var uris = UriHelper.GetAllUris(afterSubstext.ToString());

            if (uris.Count > 0)
            {
                // The first address is located by its text, so -1 results if it no longer appears
                // verbatim in the slice, and that entry is later discarded.
                allMatches.Add(afterSubstext.IndexOf(uris.First().AsSpan()));
            }

            // Negative offsets are filtered out; with nothing left, FirstOrDefault on int? yields
            // null and the whole remaining text is returned.
            int? lowestPtsitionIndex = allMatches.Where(position => position > -1).OrderBy(position => position).FirstOrDefault();

            if (lowestPtsitionIndex == null)
            {
                return afterSubstext.ToString();
            }

            return afterSubstext.Slice(0, lowestPtsitionIndex.Value).ToString();
        }

        /// <summary>
        /// Returns the first offset of startsWithText that is not where another copy of subtext
        /// begins, or -1.
        /// </summary>
        private static int GetIndexOfFirstMatchNotEqualToSubtext(ReadOnlySpan<char> text, ReadOnlySpan<char> subtext, ReadOnlySpan<char> startsWithText)
        {
            int start = 0;
            while (start < text.Length)
            {
                int foundWith = text.Slice(start).IndexOf(startsWithText);

                if (foundWith < 0) { return -1; }
                // An occurrence that begins another copy of subtext is passed over and the search
                // continues beyond that copy.
                if (text.Slice(foundWith + start).StartsWith(subtext) == false) { return foundWith + start; }

                start += foundWith + subtext.Length;
            }

            return -1;
        }

        public static IEnumerable<string> GetTextAsLines(this string text, bool removeEmptyorwhitespaceLines = false)
        {
            // Null or empty text gives an empty list rather than null.
            if (string.IsNullOrEmpty(text)) { return new List<string>(); }

            // "\r\n" is listed first so a Windows break is split once, not into two lines.
            var lines = text.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None).ToList();

            if (removeEmptyorwhitespaceLines == false) { return lines; }

            return lines.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        }

        public static string RemoveEmptyorwhitespacelines(this string text, bool trimLinesWithText = false)
        {
            // Unlike GetTextAsLines, null or empty input returns null here.
            if (string.IsNullOrEmpty(text)) { return null; }

            var lines = GetTextAsLines(text, removeEmptyorwhitespaceLines: true);

            if (trimLinesWithText == false)
            {
                // Join lines back into a single string.
                return string.Join(Environment.NewLine, lines);
            }
            else
            {
                // Trimming happens after blank lines are already removed, so every kept line still
                // has text.
                return string.Join(Environment.NewLine, lines.Select(l => l.Trim()));
            }
        }

        

        public static string RemoveLinebreaks_osSafe(string text)
        {
            return ReplaceLinebreaks_osSafe(text, "");
        }

        public static string ReplaceLinebreaks_osSafe(string text, string linebreakReplacement)
        {
            if (string.IsNullOrEmpty(text)) { return null; }
            // The "\r\n?" alternative comes first, so a CRLF pair is replaced once and a lone CR
            // or LF also counts as one break.
            return Regex.Replace(text, @"\r\n?|\n|\r", linebreakReplacement);
        }
        /// <summary>
        /// Null or empty content is returned as it came in, so null stays null and "" stays "".
        /// </summary>
        public static string ReplaceLinebreaks_toLinux(string content, bool replaceAlsoHtmlBreaks)
        {
            if (string.IsNullOrEmpty(content)) { return content; }

            // Breaks are first turned into a marker so that text breaks and HTML breaks can all be
            // converted in one last step.
            string contentProcessed = ReplaceLinebreaks_osSafe(content, "#-BRK-#");
            if (replaceAlsoHtmlBreaks)
            {
                // Both opening and closing paragraph tags become breaks, so "<p>a</p>" becomes a
                // break, "a" and a break.
                contentProcessed = Regex.Replace(contentProcessed, @"(<br>|<br />|<br/>|</ br>|</br>|<p>|</p>)", "#-BRK-#");
            }

            return contentProcessed.Replace("#-BRK-#", "\n");
        }

        /// <summary>
        /// Same steps as ReplaceLinebreaks_toLinux, but the marker becomes "\r\n".
        /// </summary>
        public static string ReplaceLinebreaks_toWindows(string content, bool replaceAlsoHtmlBreaks)
        {
            if (string.IsNullOrEmpty(content)) { return content; }

            string contentProcessed = ReplaceLinebreaks_osSafe(content, "#-BRK-#");
            if (replaceAlsoHtmlBreaks)
            {
                contentProcessed = Regex.Replace(contentProcessed, @"(<br>|<br />|<br/>|</ br>|</br>|<p>|</p>)", "#-BRK-#");
            }

            return contentProcessed.Replace("#-BRK-#", "\r\n");
        }

        public static List<string> SplitOnLinebreaks_osSafe(string text)
        {
            if (string.IsNullOrEmpty(text)) { return null; }
            // Breaks become '\n', blank lines are removed and the rest trimmed, the lines are
            // joined with Environment.NewLine and finally split on '\n'; all-whitespace input
            // gives a list with one empty string.
            return RemoveEmptyorwhitespacelines(MakeAllLineBreaks_unix(text), trimLinesWithText: true).Split('\n').ToList();
        }

        private static string MakeAllLineBreaks_unix(string text)
        {
            return ReplaceLinebreaks_osSafe(text, "\n");
        }

        public static string GetTextAfter(this string text, string onlyTextAfterThis)
        {
            // Matching ignores case and uses the first occurrence; the returned remainder is
            // trimmed on both sides.
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(onlyTextAfterThis)) { return null; }

            // find the index of the string in the input text
            int startIndex = text.IndexOf(onlyTextAfterThis, StringComparison.InvariantCultureIgnoreCase);

            // check if the string is present in the input text
            if (startIndex != -1)
            {
                // Extract the portion of the text after the position of the "startsWith" string
                string extractedText = text.Substring(startIndex + onlyTextAfterThis.Length).Trim();

                return extractedText;
            }

            return null;
        }

        public static string GetTextAfterUntilFirstBreak(string text, string onlyTextAfterThis)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(onlyTextAfterThis)) { return null; }
            ReadOnlySpan<char> textSpan = text.AsSpan();

            // The search ignores case; only the first occurrence is used.
            int startIndex = textSpan.IndexOf(onlyTextAfterThis.AsSpan(), StringComparison.InvariantCultureIgnoreCase);
            if (startIndex == -1) { return null; }

            startIndex += onlyTextAfterThis.Length;
            int textLength = textSpan.Length;

            // Find the index of the first line break
            for (int i = startIndex; i < textLength; i++)
            {
                // The first CR or LF after the marker ends the result, which is then trimmed.
                if (textSpan[i] == '\n' || textSpan[i] == '\r')
                {
                    return text.Substring(startIndex, (i - startIndex)).Trim();
                }
            }

            // With no break after the marker, the rest of the text is returned, trimmed.
            return text.Substring(startIndex, (textLength - startIndex)).Trim();
        }

        /// <summary>
        /// Unlike GetTextAfter, the found marker is kept at the start of the result and nothing is
        /// trimmed.
        /// </summary>
        public static string GetTextFrom(string text, string onlyTextFromThis)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(onlyTextFromThis)) { return null; }

            // find the index of the string in the input text
            int index = text.IndexOf(onlyTextFromThis, StringComparison.InvariantCultureIgnoreCase);

            // check if the string is present in the input text
            if (index != -1)
            {
                // Extract the portion of the text from the position of the searched string
                string extractedText = text.Substring(index);

                return extractedText;
            }

            return null;
        }
              
        public static string GetTextBefore(this string text, string onlyTextBeforeThis)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(onlyTextBeforeThis)) { return null; }

            // Find the index of the string in the input text
            int index = text.IndexOf(onlyTextBeforeThis, StringComparison.InvariantCultureIgnoreCase);

            // Check if the string is present in the input text
            if (index != -1)
            {
                // Return null if nothing occurs before 
                if (index == 0)
                {
                    // A marker at the very start yields null rather than an empty string, so
                    // callers cannot tell it apart from a missing marker.
                    return null;
                }

                // Extract the portion of the text before the position of the searched string
                string extractedText = text.Substring(0, index);

                return extractedText;
            }

            return null;
        }
               
        public static string GetTextUntil_firstBreakOrWhitespace(string text)
        {
            if (string.IsNullOrEmpty(text)) { return null; }

            for (int i = 0; i < text.Length; i++)
            {
                var character = text[i];
                // Text that starts with whitespace gives an empty string; text with no whitespace
                // is returned whole.
                if (Char.IsWhiteSpace(character) || character == '\r' || character == '\n') { return text.Substring(0, i); }
            }

            return text;
        }
             
        /// <summary>
        /// Matching follows the passed comparisonType, so case is ignored only when that type
        /// ignores it.
        /// </summary>
        public static string CaseInsensitiveReplace(string original, string pattern, string replacement, StringComparison comparisonType)
        {
            if (original == null)
            {
                return null;
            }

            if (string.IsNullOrEmpty(pattern))
            {
                // An empty pattern would match everywhere, so the original is returned unchanged.
                return original;
            }

            int capacity = -1;
            int Index_Start = 0;
            int Index_End;
            int patternCount = pattern.Length;
            // capacity is -1 here, so the builder starts at the original's length capped at 4096
            // characters.
            int guessedCapacity = (capacity < 0) ? Math.Min(4096, original.Length) : capacity;
            var outputStringBuilder = new StringBuilder(guessedCapacity);

            Index_End = original.IndexOf(pattern, comparisonType);
            while (Index_End >= 0)
            {
                // Copies the untouched run between the previous match end and this match before
                // appending the replacement.
                outputStringBuilder.Append(original, Index_Start, Index_End - Index_Start);
                outputStringBuilder.Append(replacement);
                // Scanning continues after the replaced pattern, so matches never overlap and the
                // replacement text is not searched again.
                Index_Start = Index_End + patternCount;
                Index_End = original.IndexOf(pattern, Index_Start, comparisonType);
            }
            // Appends whatever follows the last match, or the whole string when there was no
            // match.
            outputStringBuilder.Append(original, Index_Start, original.Length - Index_Start);

            return outputStringBuilder.ToString();
        }
             
        /// <summary>
        /// The placeholder is appended whenever the length is at least maxlength, so "hello" with 5
        /// and "..." gives "hello...".
        /// </summary>
        public static string GetFirstX(this string text, int maxlength, string placeholder = null)
        {
            if (text == null) { return null; }

            if (placeholder == null)
            {
                if (text.Length >= maxlength) { return text.Substring(0, maxlength); }
                else { return text; }
            }
            else
            {
                if (text.Length >= maxlength) { return text.Substring(0, maxlength) + placeholder; }
                else { return text; }
            }
        }

        public static string FixedWidthPadded(string text, int maxlength, char paddingChar = ' ')
        {
            // Throws for any maxlength below 4, even when text is null.
            if (maxlength < _endPlaceholder.Length) { throw new Exception($"The requested maxlength ({maxlength}) for fixed strings cant be shorter than 5, since the cut-placeholder itself is 4 characters long. FAILING STRING: '{text}'"); }
            if (text == null) { return null; }

            if (text.Length == maxlength) { return text; }

            if (text.Length < maxlength)
            {
                return text.PadRight(maxlength, paddingChar);
            }
            else
            {
                // The cut keeps the total at maxlength: "abcdefgh" with 6 gives "ab" plus the
                // 4-character placeholder.
                return text.Substring(0, maxlength - _endPlaceholder.Length) + _endPlaceholder;
            }
        }

        public static string ConvertToAzSingle(string input)
        {
            return _characterMapper.MapSingle(input);
        }

        public static string ConvertToAz(string input)
        {
            return _characterMapper.Map(input);
        }

        /// <summary>
        /// For logging work, where uri's can be quite private. Return only firstchar + **** + lastchar. If secret is null or not longer than a certain 
        /// lenght, only "*****" is returned.
        /// </summary>  
        public static string SecretForLogging(string secret)
        {
            // The null-conditional length compares as false for null, so null falls into the
            // placeholder branch.
            if (secret?.Length > _minPasswordLengthBeforeShowingStartEnd)
            {
                // Long enough to hide show start and end character.
                var startChar = secret.Substring(0, 1);
                var endChar = secret.Substring(secret.Length - 1, 1);

                // With an 11-character secret "abcdefghijk" this returns "a*****k"; the hidden
                // length is not shown.
                return startChar + _passwordPlaceholder + endChar;
            }
            else
            {
                // Too short. return without start chat and end char.
                return _passwordPlaceholder;
            }
        }

        public static string TryFetchPropertyIgnore(ReadOnlySpan<char> content, ref int startPosition, string charactersToIgnore, string charactersToStopBefore, int maxLengthOfResult, int minLengthOfResult = 1)
        {
            // Null is returned for empty content or a start past the end.
            if (content.Length == 0) { return null; }
            if (startPosition >= content.Length) { return null; }

            bool foundEnd = false;
            int index = startPosition;

            var result = new StringBuilder();
            for (; foundEnd == false && index < content.Length; index++)
            {
                char character = content[index];

                // Characters in the ignore list are skipped without ending the scan; a character
                // in both lists stops it.
                if (charactersToIgnore.Contains(character) == false && charactersToStopBefore.Contains(character) == false)
                {
                    result.Append(character);
                }
                else if (charactersToStopBefore.Contains(character))
                {
                    foundEnd = true;
                }
            }

            // The result is null when outside the inclusive length bounds, also when the scan ran
            // to the end without a stop character.
            if (result.Length < minLengthOfResult || result.Length > maxLengthOfResult) { return null; }

            return result.ToString();
        }

        public static string TryFetchPropertyInclude(ReadOnlySpan<char> content, ref int startPosition, string charactersToInclude, string charactersToIgnore, int maxLengthOfResult, int minLengthOfResult = 1)
        {
            if (content.Length == 0) { return null; }
            if (startPosition >= content.Length) { return null; }

            bool foundEnd = false;
            int index = startPosition;

            var result = new StringBuilder();
            for (; foundEnd == false && index < content.Length; index++)
            {
                char character = content[index];

                // Any character that is neither included nor ignored ends the scan; a character in
                // both lists is included.
                if (charactersToInclude.Contains(character))
                {
                    result.Append(character);
                }
                else if (charactersToIgnore.Contains(character) == false)
                {
                    foundEnd = true;
                }
            }

            // With the default minimum of 1, an empty result is null.
            if (result.Length < minLengthOfResult || result.Length > maxLengthOfResult) { return null; }

            return result.ToString();
        }

        /// <summary>
        /// The wildcard matches any run of characters, also none, between the text before and the text after it.
        /// The text must start with the pattern text before the wildcard and end with the pattern text after it.
        /// Without a wildcard the text must match the pattern exactly.
        /// </summary>  
        /// <param name="patternWithOneSingleWildcard">Pattern with one single asterisk.</param>
        public static bool MatchesWildcardString(ReadOnlySpan<char> text, ReadOnlySpan<char> patternWithOneSingleWildcard)
        {
            // Only the first asterisk counts as wildcard; any later asterisk is matched literally
            // in the part after it.
            int starWildCardPosition = patternWithOneSingleWildcard.IndexOf('*');

            if (starWildCardPosition == -1)
            {
                // Without a wildcard, equality is an exact, case-sensitive character comparison.
                return text.SequenceEqual(patternWithOneSingleWildcard);
            }

            var stringBefore = patternWithOneSingleWildcard.Slice(0, starWildCardPosition);
            var stringAfter = patternWithOneSingleWildcard.Slice(starWildCardPosition + 1);

            if (!text.StartsWith(stringBefore)) { return false; }
            if (!text.EndsWith(stringAfter)) { return false; }

            // Prevents before and after overlapping: pattern "ab*ba" matches "abba" but not "aba",
            // which starts with "ab" and ends with "ba" yet has only 3 characters.
            return (text.Length >= stringBefore.Length + stringAfter.Length);
        }
               
        public static string PrefixAllLinesWith(string text, char character, int occurences)
        {
            if (text == null) { return null; }

            // Only Environment.NewLine separates lines, so other break styles stay inside one
            // line.
            var lines = text.Split(Environment.NewLine, StringSplitOptions.None).ToList();
            var prefix = new string(character, occurences);

            string prefixed = string.Empty;
            foreach (var item in lines)
            {
                // Every line, the last included, gets a trailing Environment.NewLine, so the
                // result ends with a break even if the input did not.
                prefixed += prefix + item + Environment.NewLine;
            }

            return prefixed;
        }
                
        public static int NumberOfTrailingLinefeeds(string text)
        {
            if (string.IsNullOrEmpty(text)) { return 0; }
            int n = 0;

            var textSpan = text.AsSpan();
            for (int i = text.Length - 1; i >= 0; i--)
            {
                var currentChar = textSpan[i];
                // CR and LF are counted separately, so a trailing "\r\n" counts as 2.
                if (currentChar != '\r' && currentChar != '\n') { break; }

                n++;
            }

            return n;
        }

        /// <summary>
        /// Get all runs of non-whitespace characters found after occurences of a text, skipping whitespace in between.
        /// When ignoreIfInsideContinuousWord is set, the search stops at the first occurence directly followed by a non-whitespace character.
        /// </summary>
        public static List<string> GetAllContinuousTextsAfterAllOccurencesOfText(string text, string afterThisText, bool ignoreIfInsideContinuousWord = true)
        {
            // Empty or whitespace input returns an empty list, never null.
            List<string> results = new List<string>();
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(afterThisText)) { return results; }

            int start = 0;
            ReadOnlySpan<char> textAsSpan = text.AsSpan();

            while (start < textAsSpan.Length)
            {
                // Search for the next occurrence of the substring
                int index = textAsSpan.Slice(start).IndexOf(afterThisText.AsSpan(), StringComparison.Ordinal);

                // If no more occurrences are found, break the loop
                if (index == -1 || index + afterThisText.Length >= textAsSpan.Length)
                {
                    // An occurrence that ends exactly at the end of the text has nothing after it,
                    // so the search ends there.
                    break;
                }

                // Move the start index past the current occurrence
                start += index + afterThisText.Length;

                // Determine the start of the continuous character sequence after the occurrence
                char firstCharAfter = textAsSpan[start];
                // In this mode a non-whitespace character right after the occurrence is taken as
                // the start of the run, so "id:42" yields "42".
                if (ignoreIfInsideContinuousWord == false)
                {
                    // Skip any whitespaces
                    if (Char.IsWhiteSpace(firstCharAfter))
                    {
                        while (start < textAsSpan.Length && Char.IsWhiteSpace(textAsSpan[start]))
                        {
                            start++;
                        }
                    }
                }
                else // ignoreIfInsideContinuousWord == true
                {
                    // Skip any newlines, carriage returns or spaces, but stop searching if just next to continuous char
                    if (Char.IsWhiteSpace(firstCharAfter))
                    {
                        while (start < textAsSpan.Length)
                        {
                            if (Char.IsWhiteSpace(textAsSpan[start])) { start++; continue; }
                            break;
                        }
                    }
                    else
                    {
                        // This leaves the whole loop, not just the current occurrence, so later
                        // occurrences are never examined.
                        break;
                    }
                }

                // Now we are at the start of the continuous character sequence
                int end = start;
                // The run ends at the next whitespace or at the end of the text; if only
                // whitespace followed the occurrence, the run is empty and an empty string is
                // added.
                while (end < text.Length && !Char.IsWhiteSpace(text[end]))
                {
                    end++;
                }

                // Extract the continuous character sequence
                string result = textAsSpan.Slice(start, end - start).ToString();
                // For "id: 42 id: 7" and "id:" this adds "42" and then "7".
                results.Add(result);

                // Move the start index past the current result
                start += result.Length;
            }

            return results;
        }

    }
}
