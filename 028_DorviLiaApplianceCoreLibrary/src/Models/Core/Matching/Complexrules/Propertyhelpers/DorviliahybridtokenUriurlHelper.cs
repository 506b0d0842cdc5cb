/*
 * Pulls out the text between the two hybrid token markers. Returns null for null or empty content,
 * and for a helper result that is null, empty or whitespace, so callers only need to test for
 * null.
 */
using System;
using DorviLia.Appliance.Core.Library.Helpers.Text;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.Propertyhelpers;

public class DorviliahybridtokenUriurlHelper
{
    public const string SYNERGY_HYBRID_TOKEN_START = "--=BEGIN SYNERGY HYBRID TOKEN=--";
    public const string SYNERGY_HYBRID_TOKEN_END = "--=END SYNERGY HYBRID TOKEN=--";
    
    public static string TryGet(string content)
    {
        if (!string.IsNullOrEmpty(content))
        {
            string tokenFound = TextHelper.GetTextBetween(content, SYNERGY_HYBRID_TOKEN_START, SYNERGY_HYBRID_TOKEN_END, StringComparison.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(tokenFound))
            {
                return tokenFound;
            }
        }

        return null;
    }
}
