/*
 * Holds one pattern of a rule's regex chain and the options it runs with.
 */
using System.Text.RegularExpressions;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching
{
    public class RuleRegexdata
    {
        public string Expression { get; set; } = null!;
        public RegexOptions Options { get; set; }
    }
}
