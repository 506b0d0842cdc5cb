using System;
using System.Text;
using System.Text.RegularExpressions;
using DorviLia.Appliance.Core.Library.Helpers.Text;

#nullable enable

namespace DorviLia.FC.ResourceManagerAPI.Helpers
{
    /// <summary>
    /// Washes and removing unwanted chars that could be sent from Cisco Video Codex.
    /// Ported from Rule Engine: get_gateway.build_response.update_display_name_property-code.
    /// </summary>
    public static class DisplayNameHelper
    {
        private const int _maximumLength = 50;
        const string _secondScreenSuffix = " - Screen 2";
        /// <summary>
        /// 50 - 11 = 39. The 11 characters of " - Screen 2" fit, so a second-screen name never
        /// exceeds 50.
        /// </summary>
        private static readonly int _dualScreenMaximumLength = _maximumLength - _secondScreenSuffix.Length;
        /// <summary>
        /// Note: 'Washes' and removes unwanted characters that cannot be shown in user interface.
        /// </summary>
        public static string CreateDisplayName(string displayName, string washedSipUriFrom)
        {
            // <workflow are executed in exact same order as in Rule Engine>

            // 100, same as "rule's" washed_displayname in RuleEngine>
            var washed_displayname = WashText(displayName);

            // 101: if displayname is empty, replace it with the user name
            if (washed_displayname.Length == 0)
            {
                // The From URI, passed through WithoutDomain, is the fallback when the display
                // name washes to empty.
                washed_displayname = WashText(UriHelper.WithoutDomain(washedSipUriFrom));
            }

            // 102: if the displayname is still empty, hard code the text to "Guest"
            if (washed_displayname.Length == 0)
            {
                // "Guest" is returned unwashed and without length checks.
                return "Guest";
            }

            // 103: Reduce the length
            if (washed_displayname.Length > _maximumLength)
            {
                // The text is washed again after the cut, because the cut can leave a trailing
                // space or dot, so the result may end up shorter than 50. A character outside the
                // Basic Multilingual Plane that is cut in half leaves a lone surrogate, which the
                // pattern then removes.
                washed_displayname = WashText(washed_displayname.Substring(0, _maximumLength));
            }

            return washed_displayname;
        }

        public static string CreateSecondScreenDisplayName(string washedDisplayName)
        {
            // reduce with the length already used for. the suffix - prevents concluding name exceeding maximum length. 
            if (washedDisplayName.Length > _dualScreenMaximumLength)
            {
                // For example, a 45-character name is cut to 39, giving 50 characters with the
                // suffix.
                washedDisplayName = WashText(washedDisplayName.Substring(0, _dualScreenMaximumLength));
            }

            // An empty name yields "- Screen 2", because the leading space is trimmed.
            return WashText(washedDisplayName + _secondScreenSuffix);
        }

        private static string WashText(string value)
        {
            // Null, empty and whitespace-only input all give empty, which triggers the fallbacks
            // in CreateDisplayName.
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            string text;
            try
            {
                // Unicode normalize (compose accents/diacritics)
                text = value.Normalize(NormalizationForm.FormC);
            }
            catch
            {
                // Unicode normalization should not be able to fail but I put in a catch just in case.
                text = value;
            }

            // Remove "sip:"
            var withoutSip = Regex.Replace(text, @"^sip:", "", RegexOptions.IgnoreCase);

            // Normalize all whitespace (tabs, newlines, multiple spaces) to a single space
            var noShite = Regex.Replace(withoutSip, @"\s+", " ");

            // Remove disallowed symbols, control-characters, etc
            // Allowed: letters, digits, space, apostrophe ('), hyphen (-), dot (.), underscore (_), and at (@).
            const string pattern = @"[^\p{L}\p{Nd} '\-._@]";
            // Combining marks are not letters, so an accent that FormC could not compose is
            // dropped while its base letter stays.
            var disallowedCharactersRemoved = Regex.Replace(noShite, pattern, "");

            // Collapse multiple spaces again (in case removing characters introduced them)
            var singleSpaces = Regex.Replace(disallowedCharactersRemoved, @" +", " ");

            // Final trim of leading/trailing whitespace and trailing dot and space
            var result = singleSpaces.Trim(new char[] { ' ', '.' });

            // The trim removes dots at both ends, e.g. ".Bob." becomes "Bob".
            return result;
        }
    }
}
