using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using System.Globalization;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;


namespace DorviLia.Appliance.Core.Library.Helpers.Text
{
    public static class UriHelper
    {
        /// <summary>
        /// Both sides accept ASCII letters, digits, '-', '_', '.' and the letters æ, ø and å in
        /// either case, and the domain side needs at least one char. Quotes, '+' and any other char
        /// end a match.
        /// </summary>
        private const string _regex_uri = @"[a-zA-Z0-9\-_\.æøåÆØÅ]+@[a-zA-Z0-9\-_\.æøåÆØÅ]*[a-zA-Z0-9\-_\.æøåÆØÅ]+";
        private const string _errorMessagePatternWhenNotValid = "The washed uri '[WASHED]' is not an valid email format. Orginal string; '[ORGINAL]'";

        /// <summary>
        /// Finds all email styled uri's in the content, as used to direct calls in VoIP calls.
        /// </summary>          
        public static List<string> GetAllUris(string content, bool alphabetic = false)
        {
            if (content == null) { return new List<string>(); }

            return UrlHelper.GetMatchesAsStringcollections(content, _regex_uri, alphabetic).
            Select(u => u.Replace("&amp;", "&")).
            Where(e => IsValidEmail(e)).Select(e => StripTrailingNotAllowedInMailAddressCharacters(e)).ToList();
        }

        private static string? StripTrailingNotAllowedInMailAddressCharacters(string mailAddressString) 
        {
            if (mailAddressString == null) {return null;}
            return mailAddressString.Trim().TrimEnd(new char[] { '.', ',', ';', ':', ')', ']', '}', '»' });
        }

        public static List<MailAddress> GetAllUris_asEmail(string content, ILogger logger, bool alphabetic = false)
        {
            if (string.IsNullOrWhiteSpace(content)) { return new List<MailAddress>(); }
            var uriStrings = GetAllUris(content, alphabetic);

            return UriStringsToMailAddress(uriStrings, logger);
        }

        public static List<MailAddress> UriStringsToMailAddress(List<string> emailAddresses, ILogger logger)
        {
            if (emailAddresses == null || emailAddresses.Count == 0) { return new List<MailAddress>(); }

            List<MailAddress> result = new List<MailAddress>();
            // The input order is kept. Entries that MailAddress rejects are logged at debug level
            // and left out.
            foreach (var emailAddress in emailAddresses)
            {
                try
                {
                    result.Add(new MailAddress(emailAddress));
                }
                catch (Exception exception)
                {
                    logger.JalviviaDebug($"Ignoring '{emailAddress}' since it is not an valid MailAddress. Error message '{exception.Message}'.");
                }
            }

            return result;
        }

        /// <summary>
        /// URI's typically have the form user@domain, where the user part can be almost everyting but
        /// generally aught to avoid whitespces.
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) { return false; }

            try
            {
                // Replace IDN domain part, aftet @.  Timeout protects against catastrophic backtracking
                email = Regex.Replace(email, @"(@)(.+)$", DomainMapper, RegexOptions.None, TimeSpan.FromMilliseconds(200));

                // very loose system, ending in [a-zA-Z]{2,} is known to be wrong, and can catch false positive.
                // an earlier system of TLD length was [a-zA-Z]{2,63}, but seemed to be poor to purpose since uris might contain local gateways frequently without allowed .com-ish domains.
                return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }

            string DomainMapper(Match match)
            {
                var idnMapping = new IdnMapping();

                var domainName = idnMapping.GetAscii(match.Groups[2].Value);
                return match.Groups[1].Value + domainName;
            }
        }

        public static bool IsSameUriUserpart(string uri1, string uri2)
        {
            if (string.IsNullOrWhiteSpace(uri1) || string.IsNullOrWhiteSpace(uri2))
            {
                return false;
            }

            var uri1NoDomain = WithoutDomain(uri1);
            var uri2NoDomain = WithoutDomain(uri2);

            return uri1NoDomain.Equals(uri2NoDomain, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool IsSameDomain(string uri1, string uri2)
        {
            if (string.IsNullOrWhiteSpace(uri1) || string.IsNullOrWhiteSpace(uri2))
            {
                return false;
            }

            var uri1Domain = TryExtractDomainFromSipUri(uri1);
            var uri2Domain = TryExtractDomainFromSipUri(uri2);

            return string.Equals(uri1Domain, uri2Domain, StringComparison.OrdinalIgnoreCase);
        }

        public static string WithoutDomain(string uri)
        {
            // Null stays null, and text without an '@' is returned whole.
            return uri?.Split('@')?[0];
        }

        /// <summary>
        /// Assumes the uri directly after having been processed by washsip or washforsearch or similar. It cannot contain any sip: or lower cased 'hpuart' or be invalid.
        /// </summary>  
        public static string TryExtractDomainFromSipUri(string washedSipUri)
        {
            if (string.IsNullOrWhiteSpace(washedSipUri)) { return null; }

            const char AT_CHAR = '@';
            int indexOfAtChar = washedSipUri.IndexOf(AT_CHAR);

            if (indexOfAtChar < 0 || indexOfAtChar == washedSipUri.Length - 1)
            {
                // Not a sip uri. Two cases. Either. No at-sign at all or at-sign at last location.
                if (System.Net.IPAddress.TryParse(washedSipUri, out _))
                {
                    return washedSipUri;
                }

                return null;
            }

            // Is some form of sip uri...
            string fullSipDomain = washedSipUri[(indexOfAtChar + 1)..];

            var indexOfStartIpAddress = washedSipUri.IndexOf('[');
            var indexOfEndIpAddress = washedSipUri.IndexOf(']');

            if (indexOfStartIpAddress >= 0 && indexOfEndIpAddress > 0)
            {
                // Case 1 - Sip uri with square-bracketed IP-address.
                // Threat as ip address if any portnumber can be parsed as well and if the ipaddress can
                if (washedSipUri[indexOfEndIpAddress..].Contains(':'))
                {
                    // Found portnumber copntext. Check first if this is valid.
                    var portNumber = Convert.ToInt32(washedSipUri[(indexOfEndIpAddress + 2)..]);
                    if (portNumber < 0 || portNumber > 65535) { return null; }
                }

                // Check if the supposed ipaddress can be safely parsed.
                if (System.Net.IPAddress.TryParse(washedSipUri.Substring(indexOfStartIpAddress, indexOfEndIpAddress - indexOfStartIpAddress + 1), out _))
                {
                    return fullSipDomain;
                }
            }

            if (fullSipDomain.Contains('.') == false) { return null; } // Invalid domain part. Why we wont pass.

            // Case 2 - Sip uri with almost any other domain.
            return fullSipDomain;
        }

        /// <summary>
        /// If a serious error occurs set and there is obviusly an uri, set throwIfNotValidUri = true. The default value can be tweaked to ease in other situations.
        /// </summary> 
        public static string Wash(string sipuri, bool throwIfNotValidUri = false)
        {
            // https://datatracker.ietf.org/doc/html/rfc3261#section-19.1.1

            if (string.IsNullOrWhiteSpace(sipuri))
            {
                if (throwIfNotValidUri)
                {
                    throw new Exception("No uri was provided!");
                }
                else
                {
                    // Null or whitespace input is returned as it is.
                    return sipuri;
                }
            }

            // Text with no '@' or several is not washed as a SIP URI; it only has its prefix,
            // transport and port stripped, unless throwing is asked for.
            if (sipuri.Count(c => c == '@') != 1)
            {
                // By RFC, sip's must have exactly one @ in uri-part.
                if (throwIfNotValidUri)
                {
                    throw new Exception(_errorMessagePatternWhenNotValid.Replace("[WASHED]", sipuri).Replace("[ORGINAL]", sipuri));
                }
                else
                {
                    return TryWashTextThatIsNotReallyAnSip(sipuri);
                }
            }

            // User part cant be empty says rfc, but if quoted it can.
            // https://datatracker.ietf.org/doc/html/rfc3261#section-25 - Grammer of syntax.
            // Also user part is intended for human readability. >RFC< It also can have utf8 , but i recommend sticking with ascii
            // alnum            =  ALPHA / DIGIT
            // unreserved        =  alnum / mark
            // user-unreserved   =  "&" / "=" / "+" / "$" / "," / ";" / "?" / "/"
            // user              =  1*(unreserved / escaped / user-unreserved)

            // user-part - any characters except for rfc3261-gramar

            // domain-part, see https://datatracker.ietf.org/doc/html/rfc1034#section-3.5 and https://datatracker.ietf.org/doc/html/rfc1035#section-2.3.1 -> listed domain guide, updated and obsoleted by >RFC< = characters only letters digits hyphens and dots.
            // Domain parts can also be IPaddresses https://datatracker.ietf.org/doc/html/rfc3261#section-25   
            // https://datatracker.ietf.org/doc/html/rfc3261#appendix-B.1 shows how domain part can be different from the host part of the sip-uri. However i recommend sticking with same since sipb2bua does not yet deal with routing in a clever way.

            // To use quoted string with @ and with capital and lowercase hostname...
            string sipPattern = @"(.*?)@\[[^\]]+\]"; // Note; the sipB2BUA gateway needs host and domain mptlabel to be identical, or be able to be produced as a lower-case version of the domain part. So if uri parts are not similar, the b2b gateway cant direct calls accurately.
            string prefix = "sip:";
            Match match = Regex.Match(sipuri, sipPattern);

            if (match.Success)
            {
                // Only a lowercase "sip:" at the very start is removed here.
                if (match.Value.StartsWith(prefix))
                {
                    return match.Value.Substring((prefix).Length);
                }
                else
                {
                    return match.Value;
                }
            }
            else
            {
                return WashSip(sipuri, throwIfNotValidUri);
            }
        }

        private static string WashSip(string textWithSingleAt, bool throwIfNotValidUri)
        {
            ReadOnlySpan<char> span = textWithSingleAt.AsSpan();

            int startOfResult = 0;
            int endOfResult = span.Length;

            int atCharPos = span.IndexOf('@');
            int startMarkPos = span.IndexOf(':');
            int endMarkPos = span.LastIndexOf(':');

            // Everything up to the first ':' before the '@' is dropped, such as a "sip:" or
            // "sips:" scheme.
            if (startMarkPos > -1 && startMarkPos < atCharPos) { startOfResult = startMarkPos + 1; }

            if (endMarkPos > -1 && endMarkPos > atCharPos)
            {
                endOfResult = endMarkPos;
            }
            else
            {
                // Alternativel try use alternative marks for parameters as well.
                var midConnectMarkPos = span.LastIndexOf(';');
                if (midConnectMarkPos > -1 && midConnectMarkPos > atCharPos) { endOfResult = midConnectMarkPos; }
            }

            var resultingString = span.Slice(startOfResult, (endOfResult - startOfResult)).ToString().Trim();

            if (throwIfNotValidUri)
            {
                // Careful out here, we myght get ridic uris that are says to be ok by stricte closing force. Do not activate unless needed for debugging.
                if (!IsValidEmail(resultingString))
                {
                    throw new Exception(_errorMessagePatternWhenNotValid.Replace("[WASHED]", resultingString).Replace("[ORGINAL]", textWithSingleAt));
                }
            }

            return resultingString;
        }

        private static string TryWashTextThatIsNotReallyAnSip(string text)
        {
            //Known cases that come up are display units and some other quirks,
            // that only post [uri] with prefixes or suffixes.

            var removeStuff = text.Replace("sip:", "", StringComparison.OrdinalIgnoreCase);
            removeStuff = removeStuff.Replace(";transport=tcp", "", StringComparison.OrdinalIgnoreCase).
                Replace(";transport=udp", "", StringComparison.OrdinalIgnoreCase).
                Replace(";transport=tls", "", StringComparison.OrdinalIgnoreCase);

            // cut ':5060' or remove text after second ':' if it appears.
            var lastIndexOfColon = removeStuff.LastIndexOf(':');
            if (lastIndexOfColon > -1)
            {
                var numberString = removeStuff.Substring(lastIndexOfColon + 1);
                if (numberString.Length > 0 && numberString.Length < 6 && int.TryParse(numberString, out _))
                {
                    removeStuff = removeStuff.Substring(0, lastIndexOfColon);
                }
            }

            return removeStuff.Trim();
        }


        public static string WashForSearch(string sipuri)
        {
            // Lowercasing uses the current culture. Null or whitespace input comes back unchanged
            // from Wash.
            return Wash(sipuri)?.ToLower();
        }

        public static string WashForSearchWithoutDomain(string sipuri)
        {
            if (sipuri == null) { return null; }

            var washedSipUri = WashForSearch(sipuri);

            if (washedSipUri.Contains("@")) { return WithoutDomain(washedSipUri) + "@"; }

            return washedSipUri;
        }

        /// <summary>
        /// Used to create search strings for head-of-call connect communication between Webinterace and the test phone short form - Will ignore domains and ignore dashes and dots.
        /// </summary>  
        public static string WashForConnectSearchableSipuri(string sipuri)
        {
            if (string.IsNullOrWhiteSpace(sipuri)) { return null; }

            StringBuilder sb = new StringBuilder();
#pragma warning disable CA1310 // Specify StringComparison for correctness
            var charArray = Wash(sipuri).ToLower().AsSpan();

            for (int i = 0; i < charArray.Length; i++)
            {
                var character = charArray[i];
                if (character == '@') { break; } // User part only.
                if (character == '-' || character == '.') { continue; } // Strip out dashes and dots, which can often otherwise make a search miss.

                sb.Append(character);
            }

            if (sb.Length == 0) { return null; }

            return sb.ToString();
        }

        /// <summary>
        /// Will add dual screen string to any uri with a 'userpart@domain'.
        /// </summary>  
        public static string AddDualScreenToUriIfEnabled(string gatewayUri, bool dualScreensEnabled, bool alwaysDualScreensEnabled)
        {
            if (dualScreensEnabled == false && alwaysDualScreensEnabled == false)
            {
                return gatewayUri;
            }

            string[] splitUri = gatewayUri.Split("@");
            if (splitUri.Length < 2)
            {
                return gatewayUri;
            }

            string dualScreenString = "";

            if (dualScreensEnabled)
            {
                dualScreenString = ".-d-.";
            }
            else if (alwaysDualScreensEnabled)
            {
                dualScreenString = ".-a-.";
            }

            return splitUri[0] + dualScreenString + "@" + splitUri[1];
        }

        public static string ReplaceDomainInUri(string uri, string newDomain)
        {
            if (string.IsNullOrWhiteSpace(uri) || string.IsNullOrWhiteSpace(newDomain)) return uri;

            int indexOfAtChar = uri.IndexOf('@');
            if (indexOfAtChar < 0) return uri;

            return uri.Substring(0, indexOfAtChar + 1) + newDomain;
        }

        public static string ReplaceDomainInUriIfSipB2BUAEnabled(string uri, string newDomain, bool sipB2BUAEnabled)
        {
            if (sipB2BUAEnabled)
            {
                // An empty newDomain falls back to the fixed gateway domain. When the flag is off,
                // the uri is never changed.
                if (!string.IsNullOrEmpty(newDomain))
                {
                    uri = UriHelper.ReplaceDomainInUri(uri, newDomain);
                }
                else
                {
                    uri = UriHelper.ReplaceDomainInUri(uri, "b2bua.gateway.example");
                }
            }

            return uri;
        }
    }
}
