/*
 * Builds short random strings from a fixed alphanumeric alphabet drawn with a cryptographic random
 * source, each followed by the current millisecond digits.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace DorviLia.Core.Library;

// ------------------------------------------------------------------------------------------------------------------
public class Misc
{
    private static object randomlock = new();
    
    private static string RandomString(int length)
    {
        lock (randomlock)
        {
            const string valid = "ABCDEFGHIJKLMNOPQRSTUVWXYZ" + "0123456789" + "abcdefghijklmnopqrstuvwxy";
            // Repeats the alphabet length times and picks one character per copy, so length 0
            // gives an empty random part.
            return new string(Enumerable.Repeat(valid, length).Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());
        }
    }
    // ------------------------------------------------------------------------------------------------------------------
    public static string CreateShortUniqueString()
    {
        string millisecs = DateTime.Now.ToString("fff");
        // Three random characters plus the three-digit millisecond field, e.g. "aB7" + "042" gives
        // "aB7042", always six characters.
        return RandomString(3) + millisecs;
    }    
    
    // ------------------------------------------------------------------------------------------------------------------
    public static string CreatePassword(int length)
    {
        string millisecs = DateTime.Now.ToString("fff");
        return RandomString(length) + millisecs;
    }

}
