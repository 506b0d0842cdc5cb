using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace DorviLia.Core.Library.Helpers.Text
{
    public static partial class UrlAndUriOccurencesFinder
    {
        [GeneratedRegex(@"https?://[^\s<>""')\]]+", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
        private static partial Regex UrlRegex();

        [GeneratedRegex(@"[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}", RegexOptions.Compiled)]
        private static partial Regex EmailRegex();
        /// <summary>
        /// Takes a block of text then searches and returns all the links and email addresses.
        /// Single slash links are ignored.
        /// Works also for links with GET parameters.
        /// HTTP and HTTPS links are caught.
        /// </summary>
        /// <param name="text">string to search in</param>
        /// <returns>List of all links and emails found.</returns>
        public static List<SearchResult> FindAllLinksAndEmailsWithTheirPositions(string text)
        {
            var results = new List<SearchResult>();

            if (!string.IsNullOrWhiteSpace(text))
            {
                AddMatchesWithPositions(text, UrlRegex(), TextEnum.Url, results);
                AddMatchesWithPositions(text, EmailRegex(), TextEnum.Email, results);
            }

            return results;
        }

        private static void AddMatchesWithPositions(string text, Regex regex, TextEnum textType, List<SearchResult> results)
        {
            var groupedMatches = new Dictionary<string, List<int>>(StringComparer.Ordinal);

            foreach (Match match in regex.Matches(text))
            {
                if (!groupedMatches.TryGetValue(match.Value, out var positions))
                {
                    positions = [];
                    groupedMatches[match.Value] = positions;
                }

                positions.Add(match.Index);
            }

            foreach (var groupedMatch in groupedMatches)
            {
                results.Add(new SearchResult(groupedMatch.Key, groupedMatch.Value, textType));
            }
        }

        [DebuggerDisplay("{SearchText} - Occurrences: {Positions.Count})")]
        public record SearchResult(string SearchText, List<int> Positions, TextEnum TextType);

        public enum TextEnum
        {

            Url,
            Email
        }
    }
}
