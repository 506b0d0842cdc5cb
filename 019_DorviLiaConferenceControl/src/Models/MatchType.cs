/*
 * Ways to match text against a URI or a name.
 */
namespace DorviLia.ConferenceControl.Models
{
    public enum MatchType
    {
        /// <summary>
        /// Numbering starts at 1, so default(MatchType), which is 0, is none of these members.
        /// </summary>
        UriEquals = 1,
        UriStartsWith = 2,
        UriEndsWith = 3,
        UriContains = 4,
        NameEqual = 5,
        NameStartsWith = 6,
        NameEndsWith = 7,
        NameContains = 8
    }
}
