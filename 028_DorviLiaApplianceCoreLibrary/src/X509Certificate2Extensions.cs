using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace DorviLia.Appliance.Core.Library;

/// <summary>
/// Extensions that help dealing with .Net X509Certificate2-objects that has to be used when validating certificate hosts/domains as they need to check other fields than CommonNames
/// </summary>
public static class X509Certificate2Extensions
{
    /// <summary>
    /// Object identifier of the Subject Alternative Name extension.
    /// </summary>
    private const string _subjectAlternateNameOID = "2.5.29.17";

    /// <summary>
    /// Gets any/all values in the Subject Alternate Name(s)
    /// </summary>
    /// <param name="cert"></param>
    /// <returns>Value part in the SAN-entity as string.</returns>
    private static string GetSubjectAlternativeNameString(X509Certificate2 cert)
    {
        // Only the first SAN extension is read. Format(true) gives multi-line text, and the result
        // is null when the extension is absent.
        return cert.Extensions.Cast<X509Extension>().
            Where(n => n.Oid.Value == _subjectAlternateNameOID).
            Select(n => new AsnEncodedData(n.Oid, n.RawData)).
            Select(n => n.Format(true)).FirstOrDefault();
    }

    /// <summary>
    /// Gets all DNS-names in the Subject Alternate Name(s)
    /// </summary>
    /// <param name="cert"></param>
    /// <returns>DNS-names in list</returns>
    public static List<string> SubjectAlternativeNamesDns(this X509Certificate2 cert)
    {
        var san = GetSubjectAlternativeNameString(cert);
        if (!string.IsNullOrWhiteSpace(san))
        {
            // The formatted text differs by platform, "DNS Name=x" or "DNS:x", separated by lines
            // or commas. Both are handled. "DNS:one, DNS:two" gives ["one","two"], and non-DNS
            // entries are dropped.
            return san.
                    Split(new[] { "\r\n", "\r", "\n", "," }, StringSplitOptions.RemoveEmptyEntries).
                    Select(n => Regex.Match(n.Trim(), @"^(?:DNS Name=|DNS:)(.+)")).
                    Where(r => r.Success && !string.IsNullOrWhiteSpace(r.Groups[1].Value)).
                    Select(r => r.Groups[1].Value).
                    ToList();
        }
        return new List<string>();
    }

    public static string SubjectAlternativeNameUpn(this X509Certificate2 cert)
    {
        // false reads the subject, not the issuer.
        return cert.GetNameInfo(X509NameType.UpnName, false);
    }
}
