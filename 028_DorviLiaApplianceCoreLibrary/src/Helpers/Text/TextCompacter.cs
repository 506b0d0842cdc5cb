/*
 * Normalises raw text before HTML washing. It drops invisible characters, turns spaces, tabs and
 * &nbsp; forms into single spaces, and turns '\n' and `<br>` variants into single line breaks. A
 * backslash-escaped quote becomes a plain quote. A flag records whether the scan is inside an HTML
 * tag, and there line breaks become spaces. lastChar mirrors the last appended char so runs can be
 * collapsed without reading the builder.
 */
using System.Buffers;
using System.Text;

namespace DorviLia.Appliance.Core.Library.Helpers.Text;

public static class TextCompacter
{
    /// <summary>
    /// Carriage return, no-break space and the listed zero-width, direction-mark and
    /// byte-order-mark chars are removed outright.
    /// </summary>
    private static readonly SearchValues<char> _ignoreValues = SearchValues.Create(
    "\r\u00A0\u200A\u200B\u200C\u200D\u200E\u200F\uFEFF".AsSpan());

    /// <summary>
    /// Patterns are keyed by their first char so only a few candidates are tried per position;
    /// matching is case-sensitive and takes the first listed pattern that fits.
    /// </summary>
    private static readonly Dictionary<char, string[]> _patternsByFirstChar = new()
    {
        [' '] = [" "],
        ['&'] = ["&nbsp;", "&NBSP;", "&Nbsp;"],
        ['\t'] = ["\t"],
        ['\n'] = ["\n"],
        ['<'] = ["<br />", "<br/>", "</br>", "<br >", "<br>"],
        ['\\'] = ["\\\""]
    };

    public static string? DoCompact(string? text)
    {
        if (text == null) return text;
        var span = text.AsSpan();
        var sb = new StringBuilder(text.Length / 3); // ofte 2-3:1
        bool inHtmlTag = false;
        char lastChar = '\0';

        for (int i = 0; i < span.Length;)
        {
            char c = span[i];

            if (_ignoreValues.Contains(c))
            {
                i++;
                continue;
            }

            if (TryMatchPattern(span[i..], out int matchLen, out var matchType, out char replacement))
            {
                i += matchLen;

                switch (matchType)
                {
                    case MatchType.TextReplacement:
                        sb.Append(replacement);
                        lastChar = replacement;
                        break;

                    case MatchType.Whitespace:
                        // A space is added only after real content, never at the start or after
                        // another space or line break.
                        if (sb.Length > 0 && lastChar != ' ' && lastChar != '\n')
                        {
                            sb.Append(' ');
                            lastChar = ' ';
                        }
                        break;

                    // Inside a tag, a line break becomes a separating space so attributes stay
                    // apart.
                    case MatchType.Linebreak when inHtmlTag:
                        if (sb.Length > 0 && lastChar != ' ' && lastChar != '\n')
                        {
                            sb.Append(' ');
                            lastChar = ' ';
                        }
                        break;

                    case MatchType.Linebreak:
                        // A trailing space before a line break is replaced by the break, and
                        // repeated breaks collapse. Example: "a \n\n b" yields "a\nb".
                        if (sb.Length > 0 && lastChar != '\n')
                        {
                            if (lastChar == ' ')
                                sb.Length--;
                            sb.Append('\n');
                            lastChar = '\n';
                        }
                        break;
                }
                continue;
            }

            // Track HTML tag context
            if (c == '<')
                inHtmlTag = IsAtStartOfHtmlTag(span, i);
            else if (c == '>')
                inHtmlTag = false;

            // Non-pattern chars are copied as is, including a backslash not followed by a quote.
            sb.Append(c);
            lastChar = c;
            i++;
        }

        // Trim trailing whitespace
        while (sb.Length > 0 && (sb[^1] == ' ' || sb[^1] == '\n'))
            sb.Length--;

        return sb.ToString();
    }

    private static bool TryMatchPattern(ReadOnlySpan<char> span, out int length, out MatchType type, out char replacement)
    {
        length = 0;
        type = default;
        replacement = '\0';

        if (span.IsEmpty || !_patternsByFirstChar.TryGetValue(span[0], out var patterns))
            return false;

        foreach (var pattern in patterns)
        {
            if (span.StartsWith(pattern.AsSpan()))
            {
                // The literal backslash-quote becomes '"', both line-break forms give '\n', and
                // every other pattern counts as whitespace.
                length = pattern.Length;
                (type, replacement) = pattern switch
                {
                    @"\""" => (MatchType.TextReplacement, '"'),
                    "\n" or "<br />" or "<br/>" or "</br>" or "<br >" or "<br>" => (MatchType.Linebreak, '\n'),
                    _ => (MatchType.Whitespace, ' ')
                };
                return true;
            }
        }

        return false;
    }

    private static bool IsAtStartOfHtmlTag(ReadOnlySpan<char> textspan, int position)
    {
        if (textspan.Length - position < 2 || textspan[position] != '<')
            return false;

        char second = textspan[position + 1];
        // A digit or whitespace after '<' marks prose such as "<3" or "< b", not a tag.
        if (char.IsDigit(second) || char.IsWhiteSpace(second) || second == '\n')
            return false;

        // It is a tag only if a '>' comes before any further '<'; "a <b <c>" makes only the second
        // '<' a tag.
        var remaining = textspan[(position + 1)..];
        for (int i = 0; i < remaining.Length; i++)
        {
            if (remaining[i] == '>') return true;
            if (remaining[i] == '<') return false;
        }

        return false;
    }

    private enum MatchType { None, Whitespace, Linebreak, TextReplacement }
}
