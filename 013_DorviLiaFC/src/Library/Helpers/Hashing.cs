/*
 * Hashes a string's UTF-8 bytes with SHA-512. CreateHash returns the 64 raw bytes, and
 * CreateHashString renders them as 128 uppercase hex digits, two per byte.
 */
using System.Security.Cryptography;
using System.Text;

namespace DorviLia.FC.Library.Helpers;

public static class Hashing
{
    public static byte[] CreateHash(string data)
    {
        using (var sha256 = SHA512.Create())
        {
            return sha256.ComputeHash(Encoding.UTF8.GetBytes(data));
        }
    }

    public static string CreateHashString(string data)
    {
        var hashStringBuilder = new StringBuilder();
        var hash = CreateHash(data);
        for (var i = 0; i < hash.Length; i++)
        {
            hashStringBuilder.Append(hash[i].ToString("X2"));
        }
        return hashStringBuilder.ToString();
    }
}
