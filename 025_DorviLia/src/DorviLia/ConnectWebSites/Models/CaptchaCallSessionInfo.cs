/*
 * Holds captcha state for one call: its activity id, an optional short code, a base64 image, a
 * SHA-256 fingerprint of id plus image, and a last-used timestamp.
 */
using System.Security.Cryptography;
using System.Text;

namespace DorviLia.ConnectWebSites.Models;

public class CaptchaCallSessionInfo
{
    public CaptchaCallSessionInfo(string gatewaycallActivityId, string imageBase64)
    {
        GatewaycallActivityId = gatewaycallActivityId;
        ImageBase64 = imageBase64;
        // The hash is computed once here from "id-image" as lowercase hex, 64 characters, so
        // RemoveImage or a later ImageBase64 change leaves it as it was.
        Hash = ComputeSha256Hash(GatewaycallActivityId + "-" + ImageBase64);
        // The constructor stamps LastUsedInUtc, so a new instance counts as just used.
        MarkAsWasUsedNow();
    }

    public string GatewaycallActivityId { get; set; }

    public string? ShortCode { get; set; }

    public string? ImageBase64 { get; set; }
    public string Hash { get; private set; }
    public DateTime LastUsedInUtc { get; private set; }

    public void MarkAsWasUsedNow()
    {
        LastUsedInUtc = DateTime.UtcNow;
    }

    public void RemoveImage()
    {
        ImageBase64 = null;
    }

    private static string ComputeSha256Hash(string rawData)
    {
        using (var sha256Hash = SHA256.Create())
        {
            var bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));
            var builder = new StringBuilder();

            foreach (var b in bytes)
                builder.Append(b.ToString("x2"));

            return builder.ToString();
        }
    }
}
