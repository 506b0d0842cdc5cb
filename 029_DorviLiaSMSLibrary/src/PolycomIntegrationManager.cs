/*
 * Builds and reads a Polycom VMR token embedded in text. encodeToken writes a fixed key=value
 * block that names the URI as the VMR number and Base64-encodes it. addTokenCapsule wraps that
 * token in BEGIN/END marker lines. verifyBody reverses both steps to check that a body carries the
 * token for a given URI.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace DorviLia.SMS.Library
{
	// place with PolycomIntegrationManager to avoid brain melt on the procedures to populate the token variables
    class PolycomIntegrationManager
    {
        public static Boolean verifyBody(String body, String uri) {
            if (body == null) {
                body = String.Empty;
            }
            String token = removeTokenCapsule(body);
            if (!String.IsNullOrWhiteSpace(token)) {
                String dToken = decodeToken(token);
                // The comparison is ordinal and case-sensitive, and a capsule holding invalid
                // Base64 makes decodeToken throw a FormatException out of this method.
                return !(String.IsNullOrWhiteSpace(dToken)) && String.Equals(uri, dToken);
            }
            return false;
        }

        public static String encodeToken(String uri) {
			string token = string.Format("POLYCOM-AUDIONUMBER2=\r\nPOLYCOM-AUDIONUMBER1=\r\nPOLYCOM-STREAMMEETING=false\r\nPOLYCOM-RECORDMEETING=false\r\nPOLYCOM-RSSVMRNAME=\r\nPOLYCOM-DIALINPREFIX=\r\nPOLYCOM-INVITATIONLANGUAGE=\r\nPOLYCOM-SIGNALINGPREFIX=sip\r\nPOLYCOM-CHAIRPASSWORDREQUIRED=false\r\nPOLYCOM-SIGNALINGPOSTFIX=\r\nPOLYCOM-CHAIRPASSWORD=\r\nPOLYCOM-VMRNUMBER={0}\r\nPOLYCOM-RECORDINGURI=\r\nPOLYCOM-MEETINGPASSWORD=\r\nPOLYCOM-VERSION=1\r\nPOLYCOM-MEETING-URL=", uri);
			return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(token));
        }

        public static String decodeToken(string token) {
            byte[] bytes = Convert.FromBase64String(token);
            // '.' stops at '\n' but matches '\r', so for "sip:42@host" group 1 is "sip:42@host\r",
            // and the Replace trims it back.
            Match match = Regex.Match(Encoding.UTF8.GetString(bytes), @"POLYCOM-VMRNUMBER=(.*)(\s\S)*");
            return match.Success ? match.Groups[1].Value.Replace("\r", "") : "";
        }

        public static String addTokenCapsule(String token) {
			return string.Format($"--=BEGIN POLYCOM VMR ENCODED TOKEN=--\r\n{token}\r\n--=END POLYCOM VMR ENCODED TOKEN=--");
        }

        public static String removeTokenCapsule(String text) {
            // Group 1 is the rest of one line after the BEGIN marker and its whitespace, so the
            // token must not contain line breaks; Base64 output from encodeToken has none.
            Match match = Regex.Match(text, @"--=BEGIN POLYCOM VMR ENCODED TOKEN=--\S*\s*(.*)\S*\s*--=END POLYCOM VMR ENCODED TOKEN=--");
            return match.Success ? match.Groups[1].Value : "";
        }
    }
}
