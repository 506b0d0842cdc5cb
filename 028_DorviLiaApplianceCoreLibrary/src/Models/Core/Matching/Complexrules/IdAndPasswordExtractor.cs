/*
 * Finds a numeric id and a password written after a given link or email address in a text, such as
 * dial-in details following a join URL. The constructor records length limits and locates every
 * link and email in the content once; the static factories only preset those limits. FindBestMatch
 * takes one link as it appears in the text and examines the area after each of its occurrences,
 * bounded by the next link or email and by the search-area length. It scans each area left to
 * right: first for a colon followed by a digit run, then for the next colon followed by a
 * space-free token. Each occurrence yields a FindResultItem, and the most complete one is
 * returned.
 */
using System.Text;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules;

public class IdAndPasswordExtractor
{
    /// <summary>
    /// The text being searched; positions in EmailsAndUrlsWithPositions refer to it.
    /// </summary>
    private string _content;
    private int _minIdLength;
    private int _maxIdLength;
    private int _minPasswordLength;
    private int _maxPasswordLength;
    /// <summary>
    /// Cap on how many characters after a link are examined.
    /// </summary>
    private int _maxLengthSearchArea;
    /// <summary>
    /// Only ASCII digits count as id characters.
    /// </summary>
    private readonly string _idCharactersToInclude;
    /// <summary>
    /// Up to two of these may sit between the colon and the first digit.
    /// </summary>
    private readonly string _allowedBetweenSemicolonAndId;
    /// <summary>
    /// Separators tolerated inside an id, up to two in a row, e.g. 123 456 789.
    /// </summary>
    private readonly string _ignoreInsideId;
    /// <summary>
    /// A closing parenthesis ends the id at once.
    /// </summary>
    private readonly string _suddenStopOfId;
    private readonly string _notAllowedInsidePassword;
    /// <summary>
    /// Smallest area worth scanning: room for a short label plus a minimum-length id, which is 8
    /// with the default of 5.
    /// </summary>
    private readonly int _minimumSizeSearchArea;

    /// <summary>
    /// Every link and email in the content with all of their start positions, computed once in the
    /// constructor and reused by each FindBestMatch call.
    /// </summary>
    public readonly List<DorviLia.Core.Library.Helpers.Text.UrlAndUriOccurencesFinder.SearchResult> EmailsAndUrlsWithPositions;

    public IdAndPasswordExtractor(string content, int minIdLength = 5, int maxIdLength = 50, int minPasswordLength = 5,
        int maxPasswordLength = 50, int maxLengthSearchArea = 100)
    {
        _content = content;
        _minIdLength = minIdLength;
        _maxIdLength = maxIdLength;
        _minPasswordLength = minPasswordLength;
        _maxPasswordLength = maxPasswordLength;
        _maxLengthSearchArea = maxLengthSearchArea;
        _idCharactersToInclude = "0123456789";
        _allowedBetweenSemicolonAndId = "\r\n ";
        _ignoreInsideId = " \t\r\n";
        _suddenStopOfId = ")";
        _notAllowedInsidePassword = "\r\n ";
        // A minimum search area check
        _minimumSizeSearchArea = "id ".Length + _minIdLength;
        EmailsAndUrlsWithPositions = DorviLia.Core.Library.Helpers.Text.UrlAndUriOccurencesFinder.FindAllLinksAndEmailsWithTheirPositions(_content);
    }

    public static IdAndPasswordExtractor GetAmazonChime(string content)
    {
        // Ids of 10 to 12 digits and a 100-character area. A -1 password length makes the length
        // check in GetFirstAlphaNumericPasswordAfterSemicolon reject every password, so results
        // from this extractor never carry one.
        return new IdAndPasswordExtractor(
            content,
            10,
            12,
            -1,
            -1,
            100
        );
    }

    public static IdAndPasswordExtractor GetMicrosoftTeamsExtractor(string content)
    {
        // Ids of 9 to 16 digits, passwords of 6 to 50 characters and a 150-character area.
        return new IdAndPasswordExtractor(
            content,
            9,
            16,
            6,
            50,
            150
        );
    }

    public static IdAndPasswordExtractor GetSipGenericExtractor(string content)
    {
        // Ids of 7 to 15 digits, passwords of 5 to 10 characters and a 100-character area.
        return new IdAndPasswordExtractor(
            content,
            7,
            15,
            5,
            10,
            100
        );
    }

    public static IdAndPasswordExtractor GetZoomExtractor(string content)
    {
        // Ids of 10 to 12 digits, passwords of 4 to 10 characters and a 100-character area.
        return new IdAndPasswordExtractor(
            content,
            10,
            12,
            4,
            10,
            100
        );
    }

    public static IdAndPasswordExtractor GetWebexExtractor(string content)
    {
        // Ids of 9 to 12 digits, passwords of 8 to 15 characters and a 170-character area.
        return new IdAndPasswordExtractor(
            content,
            9,
            12,
            8,
            15,
            170
        );
    }


    /// <summary>
    /// fromUriAsInText must equal a SearchText exactly, and fromUriEncodedCorrectly only replaces
    /// the FromText reported in the result. Returns null for empty content, an empty link or a link
    /// not found.
    /// </summary>
    public FindResultItem FindBestMatch(string fromUriAsInText, string fromUriEncodedCorrectly = null)
    {
        if (string.IsNullOrWhiteSpace(_content) || string.IsNullOrWhiteSpace(fromUriAsInText)) return null;

        // Picks the Positions list of the first entry whose SearchText equals the given link.
        List<int> emailOrUrlPos = EmailsAndUrlsWithPositions
            .SelectMany(u => u.Positions, (u, p) => new { u, p })
            .Where(a => a.u.SearchText == fromUriAsInText)
            .Select(a => a.u?.Positions)
            .FirstOrDefault();

        if (emailOrUrlPos == null) return null;

        List<FindResultItem> results = new List<FindResultItem>();
        var searchArea = _content.AsSpan();

        foreach (var pos in emailOrUrlPos)
        {
            var searchAreaStart = pos + fromUriAsInText.Length;

            // This is the nearest start position of any link or email at or after the search
            // start; FirstOrDefault gives 0 when there is none.
            int firstNextStartPos = EmailsAndUrlsWithPositions
                .SelectMany(st => st.Positions, (st, pos) => new { st, pos })
                .OrderBy(a => a.pos)
                .Where(a => a.pos >= searchAreaStart)
                .Select(a => a.pos)
                .FirstOrDefault();


            // Example: a link at 100 with length 20 gives a start of 120, and a next link at 150
            // gives 30 characters, capped by _maxLengthSearchArea. With no next link the area runs
            // to start plus the cap or to the content end.
            var remainingLength = (firstNextStartPos > 0 ? Math.Min(firstNextStartPos, _content.Length) : Math.Min(searchAreaStart + _maxLengthSearchArea, _content.Length)) -
                                  searchAreaStart;
            var searchBreadth = Math.Min(
                remainingLength,
                _maxLengthSearchArea
            );
            // An area that is too small still produces a result holding only FromText.
            var goodToSearch = searchBreadth >= _minimumSizeSearchArea;

            FindResultItem result = new() { FromText = fromUriEncodedCorrectly ?? fromUriAsInText };

            if (goodToSearch)
            {
                var trimmedSearchArea = searchArea.Slice(searchAreaStart, searchBreadth);
                // Scanning happens only when the character right after the link is whitespace, so
                // a link glued to following text is skipped. The slice is in range because
                // searchBreadth is at least _minimumSizeSearchArea.
                if (searchArea.Slice(searchAreaStart, 1).IsWhiteSpace())
                    TryFindIdAndPasswordInTextArea(
                        trimmedSearchArea,
                        result
                    );
            }

            results.Add(result);
        }

        // Among complete results, the one with the fewest line breaks between id and password
        // wins, and ties keep the earliest occurrence.
        var firstCompleted = results.Where(x => x.Completeness == FindResultItem.CompletenessType.FromTextAndIdAndPassword).OrderBy(x => x.DistanceLines)
            .FirstOrDefault();

        if (firstCompleted != null) return firstCompleted;

        // Otherwise the first occurrence that found an id is chosen, then the first with only
        // FromText.
        var firstPartlyCompleted = results.FirstOrDefault(x => x.Completeness == FindResultItem.CompletenessType.FromTextAndId);
        if (firstPartlyCompleted != null) return firstPartlyCompleted;

        var firstNotCompleted = results.FirstOrDefault(x => x.Completeness == FindResultItem.CompletenessType.FromText);
        if (firstNotCompleted != null) return firstNotCompleted;

        // Reached when the link had no positions or FromText was empty or whitespace, e.g. an
        // empty fromUriEncodedCorrectly.
        return null;
    }

    private void TryFindIdAndPasswordInTextArea(ReadOnlySpan<char> searchArea, FindResultItem result)
    {
        // The cursor is shared, so the password search resumes where the id parse stopped.
        var currentPostion = 0;

        var id = GetFirstValidNumericIdAfterSemicolon(searchArea, ref currentPostion);
        // A bound below 1 disables that side of the check.
        if (!string.IsNullOrWhiteSpace(id) &&
            (_minIdLength < 1 || id.Length >= _minIdLength) &&
            (_maxIdLength < 1 || id.Length <= _maxIdLength))
        {
            result.Id = id;

            var startPostion = currentPostion;
            var password = GetFirstAlphaNumericPasswordAfterSemicolon(searchArea, ref currentPostion);
            if (!string.IsNullOrWhiteSpace(password) &&
                (_minPasswordLength < 1 || password.Length >= _minPasswordLength) &&
                (_maxPasswordLength < 1 || password.Length <= _maxPasswordLength))
            {
                result.Password = password;

                // Counts line feeds between where the id parse stopped and the end of the
                // password.
                result.DistanceLines = searchArea.Slice(startPostion, currentPostion - startPostion).Count('\n');
            }
        }
    }


    private string GetFirstValidNumericIdAfterSemicolon(ReadOnlySpan<char> content, ref int currentPostion)
    {
        // The scan stops one short of the end, so a colon in the last character is never tried. A
        // failed id attempt leaves the cursor where that parse stopped, and scanning continues
        // from there.
        while (currentPostion < content.Length - 1)
        {
            if (content[currentPostion] == ':')
            {
                currentPostion++;

                var id = TryGetNumericIdFromHere(content, ref currentPostion);

                if (!string.IsNullOrEmpty(id) &&
                    id.Length >= _minIdLength &&
                    id.Length <= _maxIdLength)
                    return id;
            }

            if (currentPostion >= content.Length) break;
            currentPostion++;
        }

        return null;
    }

    private string TryGetNumericIdFromHere(ReadOnlySpan<char> content, ref int currentPostion)
    {
        // Remove empty space and line breaks
        var pastEmpty = 0;

        while (currentPostion < content.Length)
        {
            // Up to two spaces or line breaks may come before the first digit; a third, or any
            // other character, rejects this colon. E.g. ":\r\n5" passes, while ": \r\n5" does not.
            if (_allowedBetweenSemicolonAndId.Contains(content[currentPostion]))
            {
                pastEmpty++;
            }
            else if (_idCharactersToInclude.Contains(content[currentPostion]))
            {
                break;
            }
            else
            {
                return null;
            }

            currentPostion++;

            if (pastEmpty > 2) return null;
        }

        var builder = new StringBuilder();
        var pastIgnore = 0;

        // Collection runs to one past the maximum length, so an overlong id fails the caller's
        // length check instead of being cut to fit.
        while (currentPostion < content.Length && builder.Length < _maxIdLength + 1)
        {
            if (_suddenStopOfId.Contains(content[currentPostion])) return builder.ToString();

            if (_idCharactersToInclude.Contains(content[currentPostion]))
            {
                pastIgnore = 0;
                builder.Append(content[currentPostion]);
            }
            else if (_ignoreInsideId.Contains(content[currentPostion]))
            {
                // Up to two separators in a row are skipped, so "123 456" yields "123456"; a third
                // one ends the id.
                if (pastIgnore > 1) return builder.ToString();
                pastIgnore++;
            }
            else
            {
                // A non-digit right after a separator ends the id with what was read and steps
                // past that character; directly after a digit, as in 123abc, the whole id is
                // rejected.
                if (pastIgnore > 0)
                {
                    currentPostion++;
                    return builder.ToString();
                }

                return null;
            }

            currentPostion++;
        }

        // Reaching the content end or the length cap returns what was read, which may be empty.
        return builder.ToString();
    }

    private string GetFirstAlphaNumericPasswordAfterSemicolon(ReadOnlySpan<char> content, ref int currentPostion)
    {
        // Only the first colon after the id is tried; if its token fails the length limits, no
        // password is returned.
        while (currentPostion < content.Length - 1)
        {
            if (content[currentPostion] == ':')
            {
                currentPostion++;

                var password = TryGetAlphanumericPasswordFromHere(content, ref currentPostion);

                if (!string.IsNullOrEmpty(password) &&
                    password.Length >= _minPasswordLength &&
                    password.Length <= _maxPasswordLength) return password;

                break;
            }

            currentPostion++;
        }

        return null;
    }

    private string TryGetAlphanumericPasswordFromHere(ReadOnlySpan<char> content, ref int currentPostion)
    {
        var builder = new StringBuilder();
        var pastEmpty = 0;

        // Skips up to two whitespace characters after the colon; a third makes the result null.
        while (currentPostion < content.Length)
            if (char.IsWhiteSpace(content[currentPostion]))
            {
                pastEmpty++;

                currentPostion++;

                if (pastEmpty > 2) return null;
            }
            else
            {
                break;
            }

        // Takes characters until a space or line break, dropping control characters such as tabs
        // and keeping punctuation, e.g. ": Ab#9x\n" gives "Ab#9x". It reads one past the maximum,
        // so overlong tokens fail the caller's check.
        while (currentPostion < content.Length && builder.Length <= _maxPasswordLength)
        {
            if (_notAllowedInsidePassword.Contains(content[currentPostion])) return builder.ToString();

            if (!char.IsControl(content[currentPostion]))
                builder.Append(content[currentPostion]);
            currentPostion++;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Result for one occurrence of the link; Completeness is derived from which fields are filled.
    /// </summary>
    public class FindResultItem
    {
        public string FromText { get; set; }
        public string Id { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// Stays at int.MaxValue unless a password was found.
        /// </summary>
        public int DistanceLines { get; set; } = int.MaxValue;

        public CompletenessType Completeness
        {
            get
            {
                // A password outranks everything, whether or not Id is set.
                if (!string.IsNullOrWhiteSpace(Password)) return CompletenessType.FromTextAndIdAndPassword;
                if (!string.IsNullOrWhiteSpace(Id)) return CompletenessType.FromTextAndId;
                if (!string.IsNullOrWhiteSpace(FromText)) return CompletenessType.FromText;

                return CompletenessType.Nothing;
            }
        }

        /// <summary>
        /// The values rise with completeness.
        /// </summary>
        public enum CompletenessType
        {
            Nothing = 0,
            FromText = 1,
            FromTextAndId = 2,
            FromTextAndIdAndPassword = 3
        }
    }
}
