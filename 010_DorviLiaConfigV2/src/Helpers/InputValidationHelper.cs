/*
 * Checks user input against two fixed patterns: a bare domain name, and an address of the form
 * user@domain. Blank input, input too long, and input containing a forbidden character are all
 * rejected before the regex runs.
 */
using System.Text.RegularExpressions;

namespace DorviLia.ConfigV2.Helpers
{
    public class InputValidationHelper
    {
        private readonly Regex _sipDomainRegex = new Regex(
            @"^[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$", RegexOptions.Compiled);

        private readonly int _defaultMaxInputLength = 255;

        private static readonly Regex _whitelistRegex = new Regex(
            @"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$", RegexOptions.Compiled);

        public bool IsValidSipDomain(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return false;
            if (input.Contains("@")) return false;
            if (input.Length > _defaultMaxInputLength) return false; // prevent ReDoS
            return _sipDomainRegex.IsMatch(input);
        }

        public bool IsValidUriForWhitelist(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return false;
            if (input.Contains(":")) return false;
            if (input.Length > _defaultMaxInputLength) return false; // prevent ReDoS
            return _whitelistRegex.IsMatch(input);
        }
    }
}
