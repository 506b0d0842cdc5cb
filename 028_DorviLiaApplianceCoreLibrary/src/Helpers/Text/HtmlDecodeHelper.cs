using System.Text;

namespace DorviLia.Appliance.Core.Library.Helpers.Text
{
    /// <summary>
    /// Decodes only the six named entities in the table, matching them case-sensitively and
    /// ordinally. Numeric entities and upper-case names such as "&amp;AMP;" are not decoded and
    /// stay as the caller copies them.
    /// </summary>
    public class HtmlDecodeHelper
    {
        /// <summary>
        /// The main Decode method. Checks if at current position there is a special character encoded.
        /// If there is a string which must be decoded, appends the decoded version to sb.
        /// Advances position to skip the encoded special character.
        /// Returns true if there was a decode and false if there was not.
        /// </summary>
        /// <param name="content"></param>
        /// <param name="position"></param>
        /// <param name="sb">ref, returns built decoded</param>
        /// <returns></returns>
        public bool DoDecodeIfAtPosition(ReadOnlySpan<char> content, ref int position, ref StringBuilder sb)
        {
            // The first match wins, so order would only matter if one encoded string were a prefix
            // of another. When nothing matches, position and sb are left unchanged, and the caller
            // has to copy the current char and advance position itself.
            foreach (var ditem in _xmlDecodingItems)
            {
                if (ditem.IsAtSomethingToDecode(content, position))
                {
                    ditem.AddDecodedAndSkipFoward(content, ref position, ref sb);
                    return true;
                }
            }

            // none of the decoding items fit or what they wanted were not there
            return false;
        }

        /// <summary>
        /// A decode item.
        /// 
        /// Members: string bse - the decoded string. string bsc - the encoded string.
        /// 
        /// 
        /// Constructor takes both encoded and decoded to initialize the record.
        /// 
        /// 
        /// the method IsAtSomethingToDecode checks if the value found in the record is at the specific position
        /// in the cotent. Return true if the decoding item is a match at the position. False if not the decoded item.
        /// 
        /// 
        /// The method AddDecodedAndSkipForward will add the decoded string to the sb stringbuilder
        /// and move the position this many characters forward from the coded string.
        /// </summary>
        private class DecodingItem
        {
            private string bsc;
            private string bse;

            public DecodingItem(string encoded, string decoded)
            {
                bsc = encoded;
                bse = decoded;
            }
            public bool IsAtSomethingToDecode(ReadOnlySpan<char> content, int position)
            {
                // A position at or past the end has nothing to decode. Position must not be
                // negative, because the slice below throws for it.
                if (position >= content.Length)
                {
                    return false;
                }

                return content[position..].StartsWith(bsc.AsSpan());
            }

            /// <summary>
            /// Does not re-check the match, so call it only after IsAtSomethingToDecode returned
            /// true. Example: "a &amp;lt; b" at position 2 appends "&lt;" and moves position to 6.
            /// Decoding is a single pass, so "&amp;amp;lt;" becomes "&amp;lt;", not "&lt;".
            /// </summary>
            public void AddDecodedAndSkipFoward(ReadOnlySpan<char> content, ref int position, ref StringBuilder sb)
            {
                sb.Append(bse);
                position += bsc.Length;
            }
        }

        /// <summary>
        /// The XmlDecodingItems
        /// 
        /// Some decodings from HTML to characters.
        /// 
        /// some are useful for normal XML and HTML characters, some for character conversions.
        /// 
        /// 
        /// 
        /// </summary>
        private static readonly List<DecodingItem> _xmlDecodingItems = new List<DecodingItem>(6)
        {
            new DecodingItem("&amp;", "&"),
            new DecodingItem("&gt;", ">"),
            new DecodingItem("&lt;", "<"),
            new DecodingItem("&brvbar;", "¦"),
            new DecodingItem("&quot;", "\""),
            new DecodingItem("&apos;", "'")
        };
    }
}
