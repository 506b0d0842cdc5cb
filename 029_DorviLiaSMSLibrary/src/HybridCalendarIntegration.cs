/*
 * Wraps a SIP URI in begin/end marker lines and checks whether a message body carries that exact
 * URI inside such markers.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace DorviLia.SMS.Library
{
    public class HybridCalendarIntegration : IHybridCalendarIntegration
    {
        public bool DoesBodyContainUri(string body, string uri)
        {
            var match = Regex.Match(body, "--=BEGIN SYNERGY HYBRID TOKEN=--\\S*\\s*sip:(?<uri>.*?)\\s*\\S*--=END SYNERGY HYBRID TOKEN=--");
            // Only the first token in the body is checked, and the URI comparison is
            // case-sensitive.
            return match.Success && match.Groups["uri"].Value == uri;
        }

        public string AddTokenCapsule(string uri)
        {
            return $"--=BEGIN SYNERGY HYBRID TOKEN=--\r\nsip:{uri}\r\n--=END SYNERGY HYBRID TOKEN=--";
        }
    }
}
