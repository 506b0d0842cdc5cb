using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules.Propertyhelpers;

public static class ZoomPasswordSearcher
{
    /// <summary>
    /// For Zoom meetings, searches for potential meeting passwords
    /// that are not found by regex, for instance when Zoom is returning a
    /// link on a line where the SIP URI normally should be.
    ///
    /// Uses language specific words in the list to
    /// pinpoint where the meeting password might be.
    ///
    /// Examples;
    ///   - In French, 'Code secret' (secret code) not 'mot de passe' (password)
    ///   - In Japanese, 'パスコード' (literally meaning 'passcode')
    /// </summary>
    /// <param name="contentNoHtml">The meeting mail content without any HTML in it</param>
    /// <param name="logger">For logging</param>
    /// <param name="afterText">
    /// If set, then we take the content AFTER this text in the content, and that part is used to try to find a 
    /// suitable password for the meeting. 
    /// </param>
    /// <param name="beforeText">
    /// If set, then we take the content BEFORE this text in the email. <br />
    /// This is used to avoid getting wrong 'videoPassword' when a link is provided in addition to the main invite link.
    /// </param>
    /// <returns></returns>
    public static string TryFind(MatchingresultItem match, string contentNoHtml, ILogger logger, string afterText = null, string beforeText = null
        )
    {
        try
        {
            if (string.IsNullOrEmpty(contentNoHtml))
            {
                // Null input returns null, but an empty string returns an empty string rather than
                // null.
                return contentNoHtml;
            }

            // IndexOf(string) is case-sensitive. If afterText is missing, the whole content is
            // searched rather than nothing.
            if (!string.IsNullOrWhiteSpace(afterText) && contentNoHtml.IndexOf(afterText) > -1)
            {
                contentNoHtml = TextHelper.GetTextAfter(contentNoHtml, afterText);
            }

            // This cut is applied after the afterText cut, so beforeText is searched only in the
            // remaining tail.
            if (!string.IsNullOrWhiteSpace(beforeText) && contentNoHtml.IndexOf(beforeText) > -1)
            {
                contentNoHtml = TextHelper.GetTextBefore(contentNoHtml, beforeText);
            }
            
            // List order is the priority: the first phrase that yields a valid result wins, even
            // if a later phrase appears earlier in the text.
            foreach (string identifier in _indentifiers)
            {
                string result = TryMatchPasscodeWithRegex(contentNoHtml, identifier, logger);
                if (result != null)
                {
                    return result;
                }
            }
        }
        catch (Exception e)
        {
            // Any exception, including a failure inside a helper, is logged and turns into a null
            // result.
            logger.JalviviaWarning(e,
                $"Failed with '{e.Message}' when trying to find the meeting password in the content with language specific texts.");
        }
        return null;
    }

    /// <summary>
    /// Each phrase is inserted into the regex unescaped, so entries must not contain regex
    /// metacharacters. The French entry keeps its space before the colon.
    /// </summary>
    private static readonly List<string> _indentifiers = new List<string>
    {
        "PASSCODE:",
        "PASSWORD:",
        "CODE SECRET :",
        "パスコード:"
    };

    private static string TryMatchPasscodeWithRegex(
        string content,
        string phraseToLookFor,
        ILogger logger,
        int minLength = 4,
        int maxLength = 100
    )
    {
        if (content.Contains(phraseToLookFor, StringComparison.OrdinalIgnoreCase))
        {
            // "\s*" also skips line breaks, so a passcode on the following line is captured. Group
            // 1 is the rest of that line.
            string regexPatternTryingCaptureJustVideoPassword = phraseToLookFor + @"\s*([^\n]*)";
            Regex regex = new Regex(regexPatternTryingCaptureJustVideoPassword,
                RegexOptions.IgnoreCase | RegexOptions.Multiline);

            MatchCollection matches = regex.Matches(content);
            if (matches.Count > 0)
            {
                // Length limits apply to the raw capture, before spaces are removed. For example,
                // "12 3" passes the 4-character minimum and becomes "123".
                var validPasswords = matches
                    .Where(m => m.Groups.Count > 1 && !string.IsNullOrEmpty(m.Groups[1].Value) &&
                                m.Groups[1].Value.Length >= minLength && m.Groups[1].Value.Length <= maxLength)
                    .Select(m => TextHelper.RemoveLinebreaks_osSafe(m.Groups[1].Value).Replace(" ", ""))
                    .Distinct()
                    .ToList();

                // Distinct keeps first-seen order, so the earliest valid occurrence in the text is
                // returned.
                if (validPasswords.Count > 0)
                {
                    string password = validPasswords.FirstOrDefault();
                    return password;
                }
                else
                {
                    logger.JalviviaDebug(
                        $"Zoom. Regex found no matches when searching with the phrase '{phraseToLookFor}', that had a length between {minLength} - {maxLength}.");
                }
            }
            else
            {
                logger.JalviviaDebug($"Zoom. Regex found zero potential matches with the phrase '{phraseToLookFor}'.");
            }
        }
        else
        {
            logger.JalviviaDebug($"Zoom. The content did not contain the phrase '{phraseToLookFor}'.");
        }

        return null;
    }

    /// <summary>
    /// Accepts 4 to 12 characters, all digits. For example, "123456" is valid, "12345a" is not, and
    /// a 13-digit value is not.
    /// </summary>
    public static bool IsValidVideoconferencePassword(string potentialPassword)
    {
        if (potentialPassword == null)
        {
            return false;
        }
        
        if (potentialPassword.Length < 4)
        {
            return false;
        }

        if (potentialPassword.Length > 12)
        {
            return false;
        }
        
        return TextHelper.IsOnlyDigits(potentialPassword);
    }
}
