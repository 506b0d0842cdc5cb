/*
 * Tests one VMR against a single rule: VMRMatchType picks Uri or Name and an equals, starts-with,
 * ends-with or contains comparison, and MatchExpression is the text to compare. Both sides are
 * lowercased, so matching ignores case.
 */
using System;
using System.Linq;

namespace DorviLia.ConferenceControl.Models
{
    public class MatchDefinition
    {
        public MatchType VMRMatchType;
        public string MatchExpression;

        public bool IsMatching(VMR VMRToCheck)
        {
            // The expression field itself is lowercased in place on each call; a null
            // MatchExpression, or a null Uri or Name on the compared side, throws
            // NullReferenceException.
            bool ret = false;
            // prepare matching

            MatchExpression = MatchExpression.ToLower();

            // do the matching

            if (VMRMatchType == MatchType.UriEquals)
            {
                ret = VMRToCheck.Uri.ToLower() == MatchExpression;
            }
            else if (VMRMatchType == MatchType.UriStartsWith)
            {
                // E.g. expression "Room" becomes "room" and matches a Uri of "ROOM12".
                ret = VMRToCheck.Uri.ToLower().StartsWith(MatchExpression);
            }
            else if (VMRMatchType == MatchType.UriEndsWith)
            {
                ret = VMRToCheck.Uri.ToLower().EndsWith(MatchExpression);
            }
            else if (VMRMatchType == MatchType.UriContains)
            {
                ret = VMRToCheck.Uri.ToLower().Contains(MatchExpression);
            }

            else if (VMRMatchType == MatchType.NameEqual)
            {
                ret = VMRToCheck.Name.ToLower() == MatchExpression;
            }
            else if (VMRMatchType == MatchType.NameStartsWith)
            {
                ret = VMRToCheck.Name.ToLower().StartsWith(MatchExpression);
            }
            else if (VMRMatchType == MatchType.NameEndsWith)
            {
                ret = VMRToCheck.Name.ToLower().EndsWith(MatchExpression);
            }
            else if (VMRMatchType == MatchType.NameContains)
            {
                ret = VMRToCheck.Name.ToLower().Contains(MatchExpression);
            }
            // Any VMRMatchType outside the eight handled cases leaves the result false.
            return ret;
        }
    }
}
