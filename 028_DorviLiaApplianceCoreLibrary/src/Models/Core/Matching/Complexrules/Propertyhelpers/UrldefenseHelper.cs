using System;
using System.Collections.Generic;
using System.Linq;
namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.Propertyhelpers;

public static class UrldefenseHelper
{
    /// <summary>
    /// Each prefix ends with "/", so a host that only starts with these names, e.g.
    /// "urldefense.com.example", is not treated as Urldefense.
    /// </summary>
    private static readonly List<string> _urldefenseUrlStartVariants  = new() 
    {
        "https://urldefense.com/",
        "https://urldefense.us/",
        "https://urldefense.proofpoint.com/",
        "https://urldefense.proofpoint.us/"
    };
    /// <summary>
    /// Returns true if the URL is an Urldefense link (has any of the known Urldefense URL start variants).
    /// </summary>
    public static bool IsUrldefenseLink(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        return _urldefenseUrlStartVariants.Any(variant =>
            url.StartsWith(variant, StringComparison.OrdinalIgnoreCase));
    }
}
