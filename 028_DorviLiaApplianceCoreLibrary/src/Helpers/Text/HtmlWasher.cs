/*
 * Turns HTML text into readable plain text. TextCompacter first collapses whitespace and `<br>`
 * forms, then the main loop walks the result one char at a time. It drops head, comment, script
 * and style blocks and removes other tags. Anchors are replaced by their href URL, and
 * angle-bracketed http(s) links by the bare URL. Everything else is passed to HtmlDecodeHelper or
 * copied. The output StringBuilder and the read position are passed by ref through every helper,
 * and AvoidSquashing inserts one space wherever removed markup would otherwise glue two words
 * together.
 */
using System.Text;

namespace DorviLia.Appliance.Core.Library.Helpers.Text;

public class HtmlWasher
{
    private const char _tagStart = '<';
    private const char _tagEnd = '>';
    private const char _protocolEnd = ':';

    /// <summary>
    /// Protocol prefixes used by UriContainProtocol and StripProtocol; matching is ordinal, so
    /// "https:" never matches the "http:" entry and their order does not matter.
    /// </summary>
    private static readonly List<string> _protocolStarts = ["https:", "http:", "sip:", "mailto:" ];
    /// <summary>
    /// The trailing space keeps tags such as "&lt;abbr&gt;" from being taken for anchors.
    /// </summary>
    private const string _startOfAhref = "<a ";
    private const string _hrefDoubleQuote = "href=\"";
    private const string _hrefSingleQuote = "href='";

    /// <summary>
    /// A '&lt;' followed by any of these chars stays literal text, so prose like "&lt; 5", "&lt;3",
    /// "&lt;-" or "&lt;=" is not removed as a tag.
    /// </summary>
    private const string _notValidAsSecondCharInTag = " 0123456789->=().,";
    private const char _nbsp = '\u00A0';

    /// <summary>
    /// A block is skipped only if its exact, case-sensitive start text is found and its end text
    /// occurs later; "&lt;script " covers script tags with attributes.
    /// </summary>
    private static List<TagPairSkipper> _tagsToSkip = [
            new TagPairSkipper("<head>", "</head>")
            , new TagPairSkipper("<!--", "-->")
        , new TagPairSkipper("<script>", "</script>")
        , new TagPairSkipper("<script ", "</script>")
        , new TagPairSkipper("<style>", "</style>")
    ];

    private static readonly HtmlDecodeHelper _decodingHelper = new HtmlDecodeHelper();
    /// <summary>
    /// For hrefs with these prefixes the anchor tag is dropped but its visible link text is kept.
    /// </summary>
    private static readonly List<string> _hrefStartsToSkip = ["tel:"];


    /// <summary>Removes unnecessary code to show the text-content more readable.
    /// Including Links as https:// link text or just the link-text.
    /// Skipping header, style and head-code</summary>
    public string RemoveHtml(string contentString)
    {
        // Null is returned unchanged.
        if (contentString == null) return contentString;

        // Compaction first turns whitespace runs, &nbsp; and <br> forms into single spaces and
        // '\n', and the loop below relies on that.
        var content = TextCompacter.DoCompact(contentString).AsSpan();

        // Without any '<' the compacted text is returned as is, so entity decoding and link
        // handling happen only on the loop path below.
        if (content.IndexOf("<".AsSpan()) == -1)
        {
            return content.ToString();
        }
        // URL most recently emitted from an anchor; the loop uses it to skip link text that merely
        // repeats that URL.
        ReadOnlySpan<char> lastAddedUri = [];
        var washed = new StringBuilder();
        for (int position = 0; position < content.Length;)
        {
            var current = content[position];

            if (current == _tagStart)
            {
                if (HandledEwsLink(content, ref washed, ref position))
                {
                    continue;
                }

                if (IsAtStartOfTag(content, position))
                {
                    var handled = HandledHtmlTag(content, ref washed, ref position, ref lastAddedUri);
                    if (handled)
                    {
                        continue;
                    }
                }

                // A '<' that is no tag, or that no handler consumed, is kept as text.
                washed.Append(current);
                position++;
                continue;
            }

            switch (current)
            {
                // No-break spaces are dropped without adding a space.
                case _nbsp:
                    position++;
                    continue;
                case ' ':
                    // A space is written only when the output is non-empty and does not already
                    // end in a space or '\n', so runs collapse to one.
                    AvoidSquashing(ref washed);
                    position++;
                    continue;
                case '\n':
                    // Leading and repeated line breaks are dropped.
                    if (IsOkToAddLinebreak(washed))
                    {
                        washed.Append(current);
                    }
                    position++;
                    continue;
            }

            // Remaining control chars are dropped; '\n' never gets here because the switch above
            // consumes it.
            if (IgnoreThisChar(current))
            {
                position++;
                continue;
            }

            if (!lastAddedUri.IsEmpty)
            {
                ReadOnlySpan<char> lastAddedUriWithoutProtocol = StripProtocol(lastAddedUri);

                if (position + lastAddedUriWithoutProtocol.Length < content.Length)
                {
                    if (content.Slice(position).StartsWith(lastAddedUriWithoutProtocol))
                    {
                        position += lastAddedUriWithoutProtocol.Length;
                        continue;
                    }
                    else if (lastAddedUriWithoutProtocol.Length < lastAddedUri.Length &&
                        content.Slice(position).StartsWith(lastAddedUri))
                    {
                        position += lastAddedUri.Length;
                        continue;
                    }
                }
            }

            //Append the char itself if it was not handled/decoded
            if (_decodingHelper.DoDecodeIfAtPosition(content, ref position, ref washed))
            {
                continue;
            }

            // Reached when the decoder call returns false: the char is copied unchanged.
            washed.Append(current);
            position++;
        }

        // Removes the separating spaces and line breaks that AvoidSquashing and link handling
        // leave at the end.
        TrimTrailingSpaceAndLinebreaks(ref washed);

        return washed.ToString();
    }

    /// <summary>
    /// Removes every trailing ' ' and '\n' and stops once the builder is empty.
    /// </summary>
    private void TrimTrailingSpaceAndLinebreaks(ref StringBuilder washed)
    {
        if (washed.Length <= 0) return;

        var last = washed[^1];
        while (last == ' ' || last == '\n')
        {
            if (last == ' ' || last == '\n')
            {
                washed.Length--;
            }

            if (washed.Length == 0) return;

            last = washed[^1];
        }
    }

    private bool IgnoreThisChar(char current)
    {
        return char.IsControl(current);
    }


    /// <summary>
    /// Called right after an anchor's URL is emitted; it moves position past the link text when
    /// that text starts with the full URL, or else with its protocol-less form. It requires more
    /// remaining content than the stripped length, and the caller uses only the position change.
    /// </summary>
    private bool SkipForwardIfLastAddedUriIsNextX(ReadOnlySpan<char> content, ref int position, ReadOnlySpan<char> lastAddedUri)
    {
        ReadOnlySpan<char> contentFromPosition = content.Slice(position);

        ReadOnlySpan<char> lastAddedUriWithoutProtocol = StripProtocol(lastAddedUri);

        if (contentFromPosition.Length > lastAddedUriWithoutProtocol.Length)
        {
            if (contentFromPosition.StartsWith(lastAddedUri))
            {
                position += lastAddedUri.Length;
                return true;
            }
            else if (lastAddedUriWithoutProtocol.Length < lastAddedUri.Length && contentFromPosition.StartsWith(lastAddedUriWithoutProtocol))
            {
                position += lastAddedUriWithoutProtocol.Length;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Tries three cases in order: a skippable block pair, an anchor with an href, then any other
    /// tag up to its first '&gt;'. It returns false only when no '&gt;' follows.
    /// </summary>
    private bool HandledHtmlTag(ReadOnlySpan<char> content, ref StringBuilder sb, ref int position, ref ReadOnlySpan<char> lastAddedUrlOrUri)
    {
        if (TagPairSkipper.SkippedAny(_tagsToSkip, content, ref position))
        {
            // A skipped block leaves one separating space in place of its content.
            AvoidSquashing(ref sb);
            return true;
        }

        if (IsAtStartOfAhrefHtmltag(content, position))
        {
            // This reads only from '<' through the first '>', i.e. the opening "<a ...>" tag; the
            // link text and "</a>" are handled later by the main loop and the generic tag branch.
            var htmltagWithContent = ReadHtmlTagStartingHere(content, position);
            //This is the text printed inside an href-tag
            var linkFromHref = GetHrefContentOfAhrefInner(htmltagWithContent);

            if (ShouldSkipWholeTag(content, htmltagWithContent, linkFromHref, ref sb, ref position))
            {
                return true;
            }

            // For tel: links only the opening tag is skipped, with no space added, so the link
            // text is printed as normal content.
            if (ShouldKeepOnlyTextInHref(linkFromHref))
            {
                position += htmltagWithContent.Length;
                return true;
            }


            AppendUriPreservingProtocolAndAvoidDuplicatesOrSquashing(content, ref position, htmltagWithContent, ref sb, linkFromHref, ref lastAddedUrlOrUri);
            return true;
        }

        else
        {
            // Any other tag is removed through its first '>' and replaced by a space, so "a<b>c"
            // becomes "a c".
            var fullHtmlprettyclosed = content.Slice(position);
            var index = fullHtmlprettyclosed.IndexOf('>');
            if (index > -1)
            {
                position += (index + 1);
                AvoidSquashing(ref sb);
                return true;
            }
        }

        return false;
    }

    private bool ShouldKeepOnlyTextInHref(ReadOnlySpan<char> hrefContent)
    {
        foreach (var hrefStart in _hrefStartsToSkip)
        {
            if (hrefContent.StartsWith(hrefStart.AsSpan()))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// When the tag is skipped, position moves past the opening tag and a space is added; the link
    /// text is then printed by the main loop.
    /// </summary>
    private bool ShouldSkipWholeTag(ReadOnlySpan<char> content, ReadOnlySpan<char> htmltagWithContent, ReadOnlySpan<char> linkFromHref, ref StringBuilder sb, ref int position)
    {
        bool skip = ShouldSkipWholeTagSinceIdenticalUrlIsRepeatedShortlyAfterTheHtmltag(content, htmltagWithContent, linkFromHref, position);
        if (skip == false)
        {
            skip = IsOnlyProtocol(linkFromHref);
        }
        if (skip)
        {
            position += htmltagWithContent.Length;
            AvoidSquashing(ref sb);
        }

        return skip;
    }

    private bool ShouldSkipWholeTagSinceIdenticalUrlIsRepeatedShortlyAfterTheHtmltag(ReadOnlySpan<char> content, ReadOnlySpan<char> htmltagWithContent, ReadOnlySpan<char> linkFromHref, int position)
    {
        int endOfCurrentTag = position + htmltagWithContent.Length;
        if (endOfCurrentTag + linkFromHref.Length < content.Length)
        {
            int distanceToNextOccurenceOfUrlAfterThisTag = content.Slice(endOfCurrentTag).IndexOf(linkFromHref);
            if (distanceToNextOccurenceOfUrlAfterThisTag > -1)
            {
                if (distanceToNextOccurenceOfUrlAfterThisTag < 25)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private void AppendUriPreservingProtocolAndAvoidDuplicatesOrSquashing(ReadOnlySpan<char> fullText, ref int currentPosition, ReadOnlySpan<char> wholeCurrentHtmlTag, ref StringBuilder sb, ReadOnlySpan<char> uriToAdd, ref ReadOnlySpan<char> lastAddedUrlOrUri)
    {
        // The tag was read starting at currentPosition, so IndexOf is 0 here and skipLength equals
        // the tag length.
        var skipLength = fullText.Slice(currentPosition).IndexOf(wholeCurrentHtmlTag) + wholeCurrentHtmlTag.Length;
        if (skipLength == -1)
        {
            throw new Exception("Should not be possible, since we do check for end tag before getting here!?");
        }
        currentPosition += skipLength;

        if (StartsWithProtocol(uriToAdd))
        {
            // If the output already ends with this URL, nothing is appended; lastAddedUri keeps
            // its old value and the link-text skip below is not run.
            if (EndsWith(sb, uriToAdd))
            {
                //do not add. Its already there
                return;
            }

            AvoidSquashing(ref sb);
            sb.Append(uriToAdd);
            lastAddedUrlOrUri = uriToAdd;
        }
        else
        {
            if (EndsWith(sb, uriToAdd))
            {
                return;
            }

            AvoidSquashing(ref sb);
            sb.Append(uriToAdd);
            lastAddedUrlOrUri = uriToAdd;
        }

        // Jumps past link text that repeats the URL just appended, so the URL is not printed
        // twice.
        SkipForwardIfLastAddedUriIsNextX(fullText, ref currentPosition, uriToAdd);

        // Separates the URL from whatever text follows.
        AvoidSquashing(ref sb);
    }

    /// <summary>
    /// Ordinal char-by-char comparison of the builder's tail with value; an empty value gives true.
    /// </summary>
    private bool EndsWith(StringBuilder sb, ReadOnlySpan<char> value)
    {
        if (sb.Length < value.Length) return false;
        for(int i = 0; i < value.Length; i++)
        {
            if(sb[sb.Length - value.Length + i] != value[i])
            {
                return false;
            }
        }
        return true;
    }








    private bool IsOnlyProtocol(ReadOnlySpan<char> uri)
    {
        // True for an href that is exactly a protocol prefix, such as "mailto:".
        return UriContainProtocol(uri) == UriContainsProtocolResult.OnlyProtocolActualUriIsEmpty;
    }


    private bool StartsWithProtocol(ReadOnlySpan<char> uri)
    {
        var result = UriContainProtocol(uri);
        // The bare-protocol case counts as starting with a protocol.
        return result == UriContainsProtocolResult.StartsWith || result == UriContainsProtocolResult.OnlyProtocolActualUriIsEmpty;
    }

    private enum UriContainsProtocolResult { NoProtocolHere, StartsWith, OnlyProtocolActualUriIsEmpty }



    private UriContainsProtocolResult UriContainProtocol(ReadOnlySpan<char> uri)
    {
        // Fast exits: fewer than 4 chars, or no ':', can't hold a listed protocol ("sip:" is the
        // shortest at 4).
        if (uri.Length < 4)
        {
            return UriContainsProtocolResult.NoProtocolHere;
        }

        if (uri.IndexOf(_protocolEnd) == -1)
        {
            return UriContainsProtocolResult.NoProtocolHere;
        }

        foreach (var protocol in _protocolStarts)
        {
            if (uri.StartsWith(protocol.AsSpan()))
            {
                return protocol.Length == uri.Length
                    ? UriContainsProtocolResult.OnlyProtocolActualUriIsEmpty
                    : UriContainsProtocolResult.StartsWith;
            }
        }

        return UriContainsProtocolResult.NoProtocolHere;
    }

    private ReadOnlySpan<char> StripProtocol(ReadOnlySpan<char> uri)
    {
        if (uri.Length > 3)
        {
            if (uri.IndexOf(_protocolEnd) != -1)
            {
                foreach (var protocol in _protocolStarts)
                {
                    if (uri.StartsWith(protocol.AsSpan()))
                    {
                        return uri.Slice(protocol.Length);
                    }
                }
            }
        }
        return uri;
    }

    /// <summary>
    /// Appends one space unless the builder is empty or already ends in a space or '\n'.
    /// </summary>
    private void AvoidSquashing(ref StringBuilder sb)
    {
        if (sb.Length == 0)
        {
            return;
        }
        else if (sb[^1] == ' ' || sb[^1] == '\n')
        {
            return;
        }

        sb.Append(' ');
    }

    /// <summary>
    /// Is start of a htmltag indicated by '&lt;' , excluding &lt; DIGITS REST
    /// or string ending before &gt; .
    /// Also, it need &gt;
    /// </summary>
    private bool IsAtStartOfTag(ReadOnlySpan<char> content, int position)
    {
        // At least four chars must remain from position, plus a non-excluded second char and a '>'
        // somewhere later in the text.
        if (content.Length <= position + 3) return false;

        if (content[position] != _tagStart) return false;

        char second = content[position + 1];

        if (_notValidAsSecondCharInTag.Contains(second)) return false;

        if (content.Slice(position).IndexOf(_tagEnd) == -1) return false;

        return true;
    }

    private bool IsAtStartOfAhrefHtmltag(ReadOnlySpan<char> content, int position)
    {
        // Needs more than 11 remaining chars, the "<a " prefix, and a double- or single-quoted
        // href inside the opening tag.
        if (content.Length <= position + 11) return false;

        if (!content.Slice(position, _startOfAhref.Length).StartsWith(_startOfAhref.AsSpan())) return false;

        var htmltag = ReadHtmlTagStartingHere(content, position);

        if (htmltag.Length == 0) return false;

        if (htmltag.IndexOf(_hrefDoubleQuote.AsSpan()) != -1) return true;

        if (htmltag.IndexOf(_hrefSingleQuote.AsSpan()) != -1) return true;

        return false;
    }

    private ReadOnlySpan<char> GetHrefContentOfAhrefInner(ReadOnlySpan<char> tagWithContent)
    {
        const int firstCharInUrl = 6;
        // The offset 6 steps past "href=" and its opening quote.
        var startPos = tagWithContent.IndexOf("href=".AsSpan()) + firstCharInUrl; //length(href=|'|") + 1
        // The URL ends at the next '"'; only if none follows does a single quote end it. Example:
        // '<a href="x.io">' yields "x.io".
        var endPos = tagWithContent.Slice(startPos).IndexOf('"');
        if(endPos == -1)
        {
            endPos = tagWithContent.Slice(startPos).IndexOf('\'');
        }
        return tagWithContent.Slice(startPos, endPos);
    }

    /// <summary>
    /// Returns the text from position through the first '&gt;' inclusive, or empty when no '&gt;'
    /// follows.
    /// </summary>
    private ReadOnlySpan<char> ReadHtmlTagStartingHere(ReadOnlySpan<char> content, int position)
    {
        var afterStartTagEtc = content.Slice(position);
        var closingTagIndex = afterStartTagEtc.IndexOf(_tagEnd);
        if (closingTagIndex == -1)
        {
            return ReadOnlySpan<char>.Empty;
        }
        else
        {
            return afterStartTagEtc.Slice(0, closingTagIndex + 1);
        }
    }


    private bool IsAtStartEwsLinkInFakeTag(ReadOnlySpan<char> content, int postition)
    {
        if (content.Length < postition + 11) return false;
        // The length check above guarantees that these 9- and 8-char slices are in range.
        if (!content.Slice(postition, 9).StartsWith("<https://".AsSpan()))
        {
            if (!content.Slice(postition, 8).StartsWith("<http://".AsSpan()))
            {
                return false;
            }
        }
        var htmltagEnd = content.Slice(postition).IndexOf(_tagEnd);
        if (htmltagEnd == -1) return false;

        var spacePostition = content.Slice(postition).IndexOf(' ');
        if (spacePostition != -1)
        {
            if (spacePostition < htmltagEnd)
            {
                return false;
            }
        }
        return true;
    }

    private ReadOnlySpan<char> GetContentFromEwsTag(ReadOnlySpan<char> textSpan, ref int position)
    {
        var startPos = position + 1; // first char in url after <
        var endPos = textSpan.Slice(startPos).IndexOf(_tagEnd);
        var result = textSpan.Slice(startPos, endPos);

        position = startPos + endPos + 1;//=> one char after > of <link>
        return result;
    }

    /// <summary>
    /// The bracketed link is always consumed, even when the output already ends with the URL.
    /// Otherwise the URL is written with a space on each side; lastAddedUri is not updated here.
    /// </summary>
    private bool HandledEwsLink(ReadOnlySpan<char> content, ref StringBuilder washed, ref int position)
    {
        if (!IsAtStartEwsLinkInFakeTag(content, position))
        {
            return false;
        }

        var linkfromtag = GetContentFromEwsTag(content, ref position);
        if (EndsWith(washed, linkfromtag))
        {
            //Already there
            return true;
        }

        AvoidSquashing(ref washed);

        washed.Append(linkfromtag);
        AvoidSquashing(ref washed);
        return true;
    }

    /// <summary>
    /// A line break is refused at the start of the output and directly after another line break.
    /// </summary>
    private bool IsOkToAddLinebreak(StringBuilder washed)
    {
        if (washed.Length == 0)
        {
            return false;
        }

        if (washed[^1] == '\n')
        {
            return false;
        }

        return true;
    }




    /// <summary>
    /// Holds one start/end text pair. SkippedAny tries the pairs in list order and the first pair
    /// whose start matches and whose end is found wins.
    /// </summary>
    private class TagPairSkipper
    {
        readonly string _starttag, _endtag;

        public static bool SkippedAny(List<TagPairSkipper> tagsToSkip, ReadOnlySpan<char> content, ref int position)
        {
            foreach (var skipper in tagsToSkip)
            {
                if (content.Slice(position).StartsWith(skipper._starttag.AsSpan()))
                {
                    // The end text is searched from the start tag's own position and ordinally, so
                    // case must match exactly.
                    var index = content.Slice(position).IndexOf(skipper._endtag.AsSpan());
                    if (index > -1)
                    {
                        position += (index + skipper._endtag.Length);
                        return true;
                    }
                }
            }
            return false;
        }



        public TagPairSkipper(string starttag, string endtag)
        {
            _starttag = starttag;
            _endtag = endtag;
        }
    }











}
