/*
 * String helpers that tolerate null: null and empty count as equal, empty becomes null, and a
 * prefix is stripped once.
 */
namespace DorviLia.Appliance.Core.Library.ExtensionMethods;

public static class StringExtensions
{
    public static bool EqualsIgnoreCase(this string str1, string str2)
    {
        // Null and empty are treated alike here, so both being null-or-empty counts as equal.
        if (string.IsNullOrEmpty(str1) && string.IsNullOrEmpty(str2)) return true;
        if (string.IsNullOrEmpty(str1) || string.IsNullOrEmpty(str2)) return false;
        return str1.Equals(str2, StringComparison.OrdinalIgnoreCase);
    }

    public static string? NullIfEmpty(this string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        return s;
    }

    public static string? TrimStart(this string? s, string? trimString)
    {
        if (string.IsNullOrEmpty(s)) return s;
        if (string.IsNullOrEmpty(trimString)) return s;
        // Removes the prefix only once, using culture-sensitive StartsWith. For example, "abab"
        // with "ab" gives "ab".
        if (s.StartsWith(trimString)) return s.Substring(trimString.Length);
        return s;
    }
}
