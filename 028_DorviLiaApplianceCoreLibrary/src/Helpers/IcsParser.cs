using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DorviLia.Appliance.Core.Library.Helpers
{
    public class IcsParser
    {
        //Regex should probably be compiled since it's called many times.
        private static readonly Regex IcsUnescapeRegex = new(@"\\(\\|[nN]|;|,|=)", RegexOptions.Compiled);

        /// <summary>
        /// Each list covers a bare property ("DESCRIPTION:") and one carrying parameters
        /// ("DESCRIPTION;LANGUAGE=en:").
        /// </summary>
        private readonly string[] _prefixesHtml = ["X-ALT-DESC:", "X-ALT-DESC;"];
        private readonly string[] _prefixesPlainText = ["DESCRIPTION:", "DESCRIPTION;"];

        /// <summary>
        /// The length test is strictly greater. With the default 15, a 15-character description
        /// still returns null, and a short HTML value falls back to the plain text.
        /// </summary>
        public string GetDescription(string icsContent, int minimumLengthOfContent = 15)
        {
            string textDescription = null;
            string htmlDescription = null;

            // Unfold line continuations (RFC 5545 content lines may be folded with CRLF plus a
            // leading space or tab). Removing the line break together with that whitespace
            // restores the original content line.
            string unfoldedIcsContent = Regex.Replace(icsContent, @"(\r\n|\r|\n)[ \t]", string.Empty);
            using (var stringReader = new StringReader(unfoldedIcsContent))
            {
                string icsLine;
                while ((icsLine = stringReader.ReadLine()) != null)
                {
                    // TrimStart lets indented lines still match a prefix.
                    string adaptedIcsLine = icsLine.TrimStart();
                    // When a property occurs more than once, the last occurrence wins, including a
                    // later empty one that resets the value to null.
                    if (IsAtStartOfTextProperty(adaptedIcsLine, _prefixesHtml))
                    {
                        htmlDescription = ExtractPropertyValue(adaptedIcsLine, true);
                    }
                    else if (IsAtStartOfTextProperty(adaptedIcsLine, _prefixesPlainText))
                    {
                        textDescription = ExtractPropertyValue(adaptedIcsLine, false);
                    }
                }
            }

            // X-ALT-DESC holds the rich text version of DESCRIPTION, so prefer X-ALT-DESC over DESCRIPTION
            if (htmlDescription?.Length > minimumLengthOfContent)
            {
                return htmlDescription;
            }

            if (textDescription?.Length > minimumLengthOfContent)
            {
                return textDescription;
            }

            return null;
        }

        private bool IsAtStartOfTextProperty(string line, string[] prefixes)
        {
            return prefixes.Any(line.StartsWith);
        }

        private static string ExtractPropertyValue(string line, bool isHtml)
        {
            // The value is the text after the first colon. A line with no colon, or one ending in
            // it, yields null.
            int colonIndex = line.IndexOf(':');

            if (colonIndex != -1 && colonIndex < line.Length - 1)
            {
                return UnescapeIcsValue(line[(colonIndex + 1)..], isHtml);
            }

            return null;
        }

        private static string UnescapeIcsValue(string value, bool isHtml)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // RFC 5545 TEXT escapes: \\ -> \, \; -> ;, \, -> ,, \= -> =, \n/\N -> newline.
            // All escapes are decoded in a single pass so a decoded backslash can never re-match as a delimiter.
            // HTML gets a plain newline; plain text keeps the platform newline.
            string newlineReplacement = isHtml ? "\n" : Environment.NewLine;

            // Example: "Room 1\, floor 2\nCall" becomes "Room 1, floor 2", a newline, then "Call".
            return IcsUnescapeRegex.Replace(value, match => match.Groups[1].Value switch
            {
                @"\" => @"\",
                "n" => newlineReplacement,
                "N" => newlineReplacement,
                ";" => ";",
                "," => ",",
                "=" => "=",
                _ => match.Value
            });
        }
    }
}
