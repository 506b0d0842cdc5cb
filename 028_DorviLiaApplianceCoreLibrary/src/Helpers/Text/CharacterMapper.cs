/*
 * Transliterates accented Latin and Cyrillic letters into plain Latin letters, one character at a
 * time, using a fixed lookup table. There are two modes. Map uses each entry's full spelling,
 * which can add letters: 'щ' becomes "sch". MapSingle uses each entry's one-letter spelling, so
 * the output has the same length as the input. Characters not in the table pass through unchanged.
 * The shown methods only read the table and never change it after construction.
 */
using System.Diagnostics;

namespace DorviLia.Appliance.Core.Library.Helpers.Text
{
    /// <summary>
    /// Each instance builds its own copy of the mapping table as an instance field, so creating
    /// many instances repeats that allocation.
    /// </summary>
    public class CharacterMapper
    {
        /// <summary>
        /// Null or empty input is returned as is, so null stays null rather than becoming "".
        /// Example: "Щука" gives "Sch" + "u" + "k" + "a" = "Schuka", which is longer than the
        /// input.
        /// </summary>
        public string Map(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // The method group Map resolves to the private char overload because Select iterates
            // over chars. Each character's string is then joined with no separator.
            return string.Concat(text.Select(Map));
        }

        /// <summary>
        /// Same null/empty rule as Map. Every SingleAz value in the table is exactly one letter, so
        /// the length is kept. Example: "Ærø" gives "Aro" here, but "Aeroe" from Map.
        /// </summary>
        public string MapSingle(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            return string.Concat(text.Select(MapSingle));
        }

        /// <summary>
        /// This is a linear scan of the table for every input character. Matching is by exact char
        /// value, so the Cyrillic 'а' entry never matches the Latin 'a', even though they look
        /// alike.
        /// </summary>
        private string Map(char c)
        {
            // If no entry matches, FirstOrDefault returns null, ?. yields null, and ?? falls back
            // to the character itself. Plain ASCII letters and digits therefore come out
            // unchanged.
            return _mappings.FirstOrDefault(m => m.Letter == c)?.Az ?? c.ToString();
        }

        /// <summary>
        /// This mirrors Map(char) but reads SingleAz, so unmapped characters pass through the same
        /// way.
        /// </summary>
        private string MapSingle(char c)
        {
            // The same null fallback applies: a character with no entry returns as its own
            // one-character string.
            return _mappings.FirstOrDefault(m => m.Letter == c)?.SingleAz ?? c.ToString();
        }

        /// <summary>
        /// Each entry holds the source character, the full Latin spelling, the one-letter spelling
        /// and an optional note. Entries for capital source letters give a capitalized spelling,
        /// such as 'Ш' to "Sh", not "SH". Because lookup takes the first match, a later entry that
        /// repeats an existing Letter would never be used.
        /// </summary>
        private readonly List<CharacterMapping> _mappings = new()
        {
            new CharacterMapping('а', "a", "a", "Cyrillic 'a'"),
            new CharacterMapping('à', "a", "a"),
            new CharacterMapping('ä', "a", "a"),
            new CharacterMapping('â', "a", "a"),
            new CharacterMapping('á', "a", "a"),
            new CharacterMapping('ã', "a", "a"),
            new CharacterMapping('å', "aa", "a"),
            new CharacterMapping('æ', "ae", "a"),

            new CharacterMapping('À', "A", "A"),
            new CharacterMapping('Ä', "A", "A"),
            new CharacterMapping('Â', "A", "A"),
            new CharacterMapping('Á', "A", "A"),
            new CharacterMapping('Ã', "A", "A"),
            new CharacterMapping('Æ', "Ae", "A"),
            new CharacterMapping('Å', "Aa", "A"),
            new CharacterMapping('А', "A", "A", "Cyrillic 'A'"),

            new CharacterMapping('б', "b", "b", "Cyrillic 'b'"),
            new CharacterMapping('Б', "B", "B", "Cyrillic 'B'"),

            new CharacterMapping('ç', "c", "c"),
            new CharacterMapping('ц', "c", "c", "Cyrillic 'c'"),
            new CharacterMapping('ч', "ch", "c", "Cyrillic 'ch'"),
            new CharacterMapping('Ç', "C", "C"),
            new CharacterMapping('Ц', "C", "C", "Cyrillic 'C'"),
            new CharacterMapping('Ч', "Ch", "C", "Cyrillic 'Ch'"),

            new CharacterMapping('ð', "d", "d"),
            new CharacterMapping('д', "d", "d", "Cyrillic 'd'"),

            new CharacterMapping('Ð', "D", "D"),
            new CharacterMapping('Д', "D", "D", "Cyrillic 'D'"),

            new CharacterMapping('è', "e", "e"),
            new CharacterMapping('ë', "e", "e"),
            new CharacterMapping('ê', "e", "e"),
            new CharacterMapping('é', "e", "e"),
            new CharacterMapping('е', "e", "e", "Cyrillic 'e'"),
            new CharacterMapping('э', "e", "e", "Cyrillic 'e'"),

            new CharacterMapping('È', "E", "E"),
            new CharacterMapping('Ë', "E", "E"),
            new CharacterMapping('Ê', "E", "E"),
            new CharacterMapping('É', "E", "E"),
            new CharacterMapping('Е', "E", "E", "Cyrillic 'E'"),
            new CharacterMapping('Э', "E", "E", "Cyrillic 'E'"),

            new CharacterMapping('ф', "f", "f", "Cyrillic 'f'"),
            new CharacterMapping('Ф', "F", "F", "Cyrillic 'F'"),

            new CharacterMapping('г', "g", "g", "Cyrrilic 'g'"),
            new CharacterMapping('Г', "G", "G", "Cyrillic 'G'"),

            new CharacterMapping('х', "h", "h", "Cyrillic 'h'"),
            new CharacterMapping('Х', "H", "H", "Cyrillic 'H'"),

            new CharacterMapping('ì', "i", "i"),
            new CharacterMapping('ï', "i", "i"),
            new CharacterMapping('î', "i", "i"),
            new CharacterMapping('í', "i", "i"),
            new CharacterMapping('и', "i", "i", "Cyrillic 'i'"),
            new CharacterMapping('ы', "i", "i", "Cyrillic 'i'"),

            new CharacterMapping('Ì', "I", "I"),
            new CharacterMapping('Ï', "I", "I"),
            new CharacterMapping('Î', "I", "I"),
            new CharacterMapping('Í', "I", "I"),
            new CharacterMapping('И', "I", "I", "Cyrillic 'I'"),
            new CharacterMapping('Ы', "I", "I", "Cyrillic 'I'"),

            new CharacterMapping('й', "j", "j", "Cyrillic 'j'"),
            new CharacterMapping('ъ', "j", "j", "Cyrillic 'j'"),
            new CharacterMapping('ь', "j", "j", "Cyrillic 'j'"),

            new CharacterMapping('Й', "J", "J", "Cyrillic 'J'"),
            new CharacterMapping('Ъ', "J", "J", "Cyrillic 'J'"),
            new CharacterMapping('Ь', "J", "J", "Cyrillic 'J'"),

            new CharacterMapping('к', "k", "k", "Cyrillic 'k'"),
            new CharacterMapping('К', "K", "K", "Cyrillic 'K'"),

            new CharacterMapping('л', "l", "l", "Cyrillic 'l'"),
            new CharacterMapping('Л', "L", "L", "Cyrillic 'L'"),

            new CharacterMapping('м', "m", "m", "Cyrillic 'm'"),
            new CharacterMapping('М', "M", "M", "Cyrillic 'M'"),

            new CharacterMapping('ñ', "n", "n"),
            new CharacterMapping('н', "n", "n", "Cyrillic 'n'"),

            new CharacterMapping('Ñ', "N", "N"),
            new CharacterMapping('Н', "N", "N", "Cyrillic 'N'"),

            new CharacterMapping('ò', "o", "o"),
            new CharacterMapping('ö', "o", "o"),
            new CharacterMapping('ô', "o", "o"),
            new CharacterMapping('ó', "o", "o"),
            new CharacterMapping('õ', "o", "o"),
            new CharacterMapping('ø', "oe", "o"),
            new CharacterMapping('о', "o", "o", "Cyrillic 'o'"),

            new CharacterMapping('Ø', "Oe", "O"),
            new CharacterMapping('Ô', "O", "O"),
            new CharacterMapping('Ò', "O", "O"),
            new CharacterMapping('Ö', "O", "O"),
            new CharacterMapping('Ó', "O", "O"),
            new CharacterMapping('Õ', "O", "O"),
            new CharacterMapping('О', "O", "O", "Cyrillic 'O'"),

            new CharacterMapping('п', "p", "p", "Cyrillic 'p'"),
            new CharacterMapping('П', "P", "P", "Cyrillic 'P'"),

            new CharacterMapping('р', "r", "r", "Cyrillic 'r'"),
            new CharacterMapping('Р', "R", "R", "Cyrillic 'R'"),

            new CharacterMapping('š', "s", "s"),
            new CharacterMapping('с', "s", "s", "Cyrillic 's'"),
            new CharacterMapping('ш', "sh", "s", "Cyrillic 'sh'"),
            new CharacterMapping('щ', "sch", "s", "Cyrillic 'sch'"),

            new CharacterMapping('Š', "S", "S"),
            new CharacterMapping('ß', "S", "S"),
            new CharacterMapping('С', "S", "S", "Cyrillic 'S'"),
            new CharacterMapping('Ш', "Sh", "S", "Cyrillic 'Sh'"),
            new CharacterMapping('Щ', "Sch", "S", "Cyrillic 'Sch'"),

            new CharacterMapping('т', "t", "t", "Cyrillic 't'"),
            new CharacterMapping('Т', "T", "T", "Cyrillic 'T'"),

            new CharacterMapping('ù', "u", "u"),
            new CharacterMapping('ü', "u", "u"),
            new CharacterMapping('û', "u", "u"),
            new CharacterMapping('ú', "u", "u"),
            new CharacterMapping('у', "u", "u", "Cyrillic 'u'"),

            new CharacterMapping('Ù', "U", "U"),
            new CharacterMapping('Ü', "U", "U"),
            new CharacterMapping('Û', "U", "U"),
            new CharacterMapping('Ú', "U", "U"),
            new CharacterMapping('У', "U", "U", "Cyrillic 'U'"),

            new CharacterMapping('в', "v", "v", "Cyrillic 'v'"),
            new CharacterMapping('В', "V", "V", "Cyrillic 'V'"),
            
            new CharacterMapping('ý', "y", "y"),
            new CharacterMapping('ё', "yo", "y", "Cyrillic 'yo'"),
            new CharacterMapping('ю', "yu", "y", "Cyrillic 'yu'"),
            new CharacterMapping('я', "ya", "y", "Cyrillic 'ya'"),
            
            new CharacterMapping('Ý', "Y", "Y"),
            new CharacterMapping('Ё', "Yo", "Y", "Cyrillic 'Yo'"),
            new CharacterMapping('Ю', "Yu", "Y", "Cyrillic 'Yu'"),
            new CharacterMapping('Я', "Ya", "Y", "Cyrillic 'Ya'"),

            new CharacterMapping('ž', "z", "z"),
            new CharacterMapping('з', "z", "z", "Cyrillic 'z'"),
            new CharacterMapping('ж', "zh", "z", "Cyrillic 'zh'"),

            new CharacterMapping('Ž', "Z", "Z"),
            new CharacterMapping('З', "Z", "Z", "Cyrillic 'Z'"),
            new CharacterMapping('Ж', "Zh", "Z", "Cyrillic 'Zh'"),
        };

        /// <summary>
        /// This only changes how an entry is shown in the debugger, as letter, both spellings and
        /// note. It has no effect on mapping.
        /// </summary>
        [DebuggerDisplay("{Letter} - {Az} - {SingleAz} - {Comment}")]
        private class CharacterMapping
        {
            /// <summary>
            /// The comment parameter defaults to empty, so entries without a note still build.
            /// </summary>
            public CharacterMapping(char letter, string az, string singleAz, string comment = "")
            {
                Letter = letter;
                Az = az;
                SingleAz = singleAz;
                Comment = comment;
            }

            /// <summary>
            /// This is the key compared against each input character. The init accessor lets it be
            /// set only during construction or in an object initializer.
            /// </summary>
            public char Letter { get; init; }

            /// <summary>
            /// Map reads this value. It may be several letters, which is why Map's output can be
            /// longer than its input.
            /// </summary>
            public string Az { get; init; }

            /// <summary>
            /// MapSingle reads this value. Keeping it to one letter in every entry is what lets
            /// MapSingle preserve the string length.
            /// </summary>
            public string SingleAz { get; init; }

            /// <summary>
            /// No mapping method reads this value. It appears only through the DebuggerDisplay
            /// attribute.
            /// </summary>
            public string Comment { get; init; }
        }
    }
}
