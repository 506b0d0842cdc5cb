/*
 * Pulls a numeric id and a password out of plain text that follows an anchor phrase, using length
 * limits given to the constructor. TryGetFields cuts the text down to the area after the anchor,
 * strips URLs and URIs from it and pads it with spaces. It then walks one position index through
 * that area: first to a colon followed by a valid id, then onward to the next colon followed by a
 * password. The parsing helpers share that index by ref, so the password search starts exactly
 * where the id parsing stopped.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using System;
using System.Text;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules
{
    public class IdAndPasswordExtractorAfterFirstSubtext
    {
        /// <summary>
        /// Index limit within the prepared area. The id search returns null once its position
        /// reaches this value, counted from the area's start.
        /// </summary>
        readonly int _giveUpIfNotFoundIdWithin;
        readonly int _minIdLength;
        readonly int _maxIdLength;
        readonly int _minPasswordLength;
        readonly int _maxPasswordLength;

        readonly string _idCharactersToInclude      = "0123456789";
        /// <summary>
        /// Up to two of these characters may sit between the colon and the first digit of the id. A
        /// tab is not among them, so a tab there rejects the candidate.
        /// </summary>
        readonly string _allowedBetweenSemicolonAndId = "\r\n ";
        /// <summary>
        /// Up to two of these in a row may sit between id digits, so "123 456 789" yields
        /// "123456789". A third consecutive one ends the id.
        /// </summary>
        readonly string _ignoreInsideId = " \t\r\n";
        readonly string _suddenStopOfId = ")";

        /// <summary>
        /// Any of these ends the password. Other control characters such as a tab are dropped
        /// without ending it.
        /// </summary>
        readonly string _notAllowedInsidePassword = "\r\n ";

        public IdAndPasswordExtractorAfterFirstSubtext(int giveUpIfNotFoundIdWithin, int minIdLength, int maxIdLength, int minPasswordLength, int maxPasswordLength)
        {
            _giveUpIfNotFoundIdWithin   = giveUpIfNotFoundIdWithin;
            _minIdLength                = minIdLength;
            _maxIdLength                = maxIdLength;
            _minPasswordLength          = minPasswordLength;
            _maxPasswordLength          = maxPasswordLength;
        }

        /// <summary>
        /// Preset for ids of 9 to 12 digits and passwords of 8 to 15 characters, with the id search
        /// abandoned at position 100 of the area.
        /// </summary>
        public static IdAndPasswordExtractorAfterFirstSubtext GetWebexExtractor() => new IdAndPasswordExtractorAfterFirstSubtext(
            giveUpIfNotFoundIdWithin: 100,
            minIdLength: 9,
            maxIdLength: 12,
            minPasswordLength: 8,
            maxPasswordLength: 15
        );

        /// <summary>
        /// Both properties stay null when nothing valid is found.
        /// </summary>
        public class IdAndPasswordExtractionResult
        {
            public string Id { get; set; }

            public string Password { get; set; }

            public IdAndPasswordExtractionResult()
            {
            }
        }

        /// <summary>
        /// Returns an empty result when either input is null or whitespace. Password is looked for
        /// only after an id was found and when both password limits are positive.
        /// </summary>
        public IdAndPasswordExtractionResult TryGetFields(string contentNoHtml, string fromText, ILogger logger)
        {
            var output = new IdAndPasswordExtractionResult();

            if (string.IsNullOrWhiteSpace(contentNoHtml) ||
                string.IsNullOrWhiteSpace(fromText)
                )
            {
                return output;
            }

            string textArea = GetAreaWithPotentialIdAndPassword(contentNoHtml, fromText, logger);

            var textAreaAsSpan = textArea.AsSpan();
            var currentPostion = 0;

            output.Id = GetFirstValidNumericIdAfterSemicolon(textAreaAsSpan, ref currentPostion);

            if (!string.IsNullOrWhiteSpace(output.Id))
            {
                if (_minPasswordLength > 0 && _maxPasswordLength > 0)
                {
                    output.Password = GetFirstAlphaNumericPasswordAfterSemicolon(textAreaAsSpan, ref currentPostion);
                }
            }

            return output;
        }

        private string GetAreaWithPotentialIdAndPassword(string contentNoHtml, string fromText, ILogger logger)
        {
            var textFromOAfterFirstAnchor = TextHelper.GetTextBetweenSubtextAndFirstEmailOrLinkAfter(
                contentNoHtml,
                subtext: fromText,
                comparisonType: StringComparison.OrdinalIgnoreCase
            );

            var textRemovedUrls = RemoveUrls(textFromOAfterFirstAnchor, logger);

            var textRemovedEmailAddresses = RemoveEmails(textRemovedUrls);

            // The scanning loops never read the last character (they stop at Length - 1). An id
            // ending the text needs three whitespace characters after it to end through the ignore
            // rule; otherwise the loop runs out and the id is lost. Five spaces cover this.
            var spaceHolder = "     ";
            return textRemovedEmailAddresses + spaceHolder;
        }

        private string RemoveUrls(string text, ILogger logger)
        {
            // A second search runs over the already-stripped text and removes any URLs it now
            // finds. Replace removes every occurrence of each one.
            var urlContainers = UrlHelper.GetAllUrls_complex(text, logger, UrlFinder.UrlType.Both);
            foreach (var url in urlContainers) { text = text.Replace(url.UrlString_RAW, string.Empty); }
            var urlContainersNoForwardSlash = UrlHelper.GetAllUrls_complex(text, logger, UrlFinder.UrlType.Both);
            foreach (var url in urlContainersNoForwardSlash) { text = text.Replace(url.UrlString_RAW, string.Empty); }
            return text;
        }

        private string RemoveEmails(string text)
        {
            var uris = UriHelper.GetAllUris(text, false);
            foreach (var uri in uris) { text = text.Replace(uri, string.Empty); }
            return text;
        }

        /// <summary>
        /// A colon whose candidate fails the length check does not end the search: scanning resumes
        /// from wherever TryGetNumericIdFromHere left the position. The give-up check runs after
        /// each candidate, so a long candidate can carry the position past the limit.
        /// </summary>
        private string GetFirstValidNumericIdAfterSemicolon(ReadOnlySpan<char> content, ref int currentPostion)
        {
            while (currentPostion < content.Length - 1)
            {
                var currentChar = content[currentPostion];

                if (currentChar == ':')
                {
                    currentPostion++;

                    var id = TryGetNumericIdFromHere(content, ref currentPostion);
                    if (!string.IsNullOrEmpty(id) && id.Length >= _minIdLength && id.Length <= _maxIdLength)
                    {
                        return id;
                    }
                }

                if (currentPostion >= _giveUpIfNotFoundIdWithin)
                {
                    return null;
                }

                currentPostion++;
            }
            return null;
        }

        private string TryGetNumericIdFromHere(ReadOnlySpan<char> content, ref int currentPostion)
        {
            // Counts skipped separator characters: with a limit of 2, ": 123" is accepted but
            // ":\r\n 123" is rejected on the third. Any other non-digit before the first digit
            // rejects the candidate at once.
            var quitWhenMoreThanThis = 2;
            var quitWhenMoreThanThisCounter = 0;
            while (currentPostion < content.Length - 1)
            {
                var currentChar = content[currentPostion];

                if (_allowedBetweenSemicolonAndId.Contains(currentChar))
                {
                    quitWhenMoreThanThisCounter++;
                    currentPostion++;
                }
                else
                {
                    if (_idCharactersToInclude.Contains(currentChar))
                    {
                        break;
                    }

                    return null;
                }

                if (quitWhenMoreThanThisCounter > quitWhenMoreThanThis)
                {
                    return null;
                }
            }

            var id = new StringBuilder();
            var numberOfIgnoreCharInRow = 0;
            // Collects at most _maxIdLength + 1 digits. Reaching that count ends the loop and
            // returns null, so overlong digit runs are rejected here.
            while (currentPostion < content.Length - 1 && id.Length < _maxIdLength + 1)
            {
                var currentChar = content[currentPostion];

                // A closing parenthesis ends the id with the digits gathered so far, for example
                // "123456789)".
                if (_suddenStopOfId.Contains(currentChar))
                {
                    return id.ToString();
                }
                else if (_idCharactersToInclude.Contains(currentChar))
                {
                    numberOfIgnoreCharInRow = 0;
                    id.Append(currentChar);
                }
                else if (_ignoreInsideId.Contains(currentChar))
                {
                    // Ignore this.
                    if (numberOfIgnoreCharInRow > 1)
                    {
                        return id.ToString();
                    }
                    else
                    {
                        numberOfIgnoreCharInRow++;
                    }
                }
                else
                {
                    // A foreign character after whitespace ends the id and is stepped over
                    // ("123456789 x" gives "123456789"). Directly after a digit, as in "12345a",
                    // it rejects the candidate.
                    if (numberOfIgnoreCharInRow > 0)
                    {
                        currentPostion++;
                        return id.ToString();
                    }

                    return null;
                }

                currentPostion++;
            }

            // Reached when the area ends or the digit cap is hit before any terminator.
            return null;
        }

        /// <summary>
        /// Only the first colon after the id is tried. If its value fails the length check, no
        /// later colon is searched, and there is no give-up distance here.
        /// </summary>
        private string GetFirstAlphaNumericPasswordAfterSemicolon(ReadOnlySpan<char> content, ref int currentPostion)
        {
            while (currentPostion < content.Length - 1)
            {
                var currentChar = content[currentPostion];

                if (currentChar == ':')
                {
                    currentPostion++;

                    var password = TryGetAlphanumericPasswordFromHere(content, ref currentPostion);
                    if (!string.IsNullOrEmpty(password) && password.Length >= _minPasswordLength && password.Length <= _maxPasswordLength)
                    {
                        return password;
                    }

                    return null;
                }

                currentPostion++;
            }
            return null;
        }

        /// <summary>
        /// Despite the method's name, any non-control character is accepted, including punctuation.
        /// Leading whitespace is judged with char.IsWhiteSpace, so tabs count here, unlike in the
        /// id rules.
        /// </summary>
        private string TryGetAlphanumericPasswordFromHere(ReadOnlySpan<char> content, ref int currentPostion)
        {

            var passwordBuilder = new StringBuilder();

            var quitWhenMoreThanThis = 2;
            var quitWhenMoreThanThisCounter = 0;
            while (currentPostion < content.Length - 1)
            {
                var currentChar = content[currentPostion];
                if (char.IsWhiteSpace(currentChar))
                {
                    quitWhenMoreThanThisCounter++;
                    currentPostion++;
                }
                else
                {
                    break;
                }

                if (quitWhenMoreThanThisCounter > quitWhenMoreThanThis)
                {
                    return null;
                }
            }

            // The loop condition allows up to _maxPasswordLength + 1 characters, so an overlong
            // value comes back one character too long and is rejected by the caller.
            while (currentPostion < content.Length - 1 && passwordBuilder.Length <= _maxPasswordLength)
            {
                var currentChar = content[currentPostion];
                if (_notAllowedInsidePassword.Contains(currentChar))
                {
                    return passwordBuilder.ToString();
                }

                if (!char.IsControl(currentChar))
                {
                    passwordBuilder.Append(currentChar);
                }

                currentPostion++;
            }

            // Reached at the end of the area; whatever was gathered is returned and length-checked
            // by the caller.
            return passwordBuilder.ToString();
        }
    }
}
