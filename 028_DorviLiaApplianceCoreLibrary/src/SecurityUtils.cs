/*
 * Masks encoded passwords in JSON text by replacing every quoted string that starts with
 * EncryptionHelper.EncryptionStart with "PASSWORD REMOVED".
 */
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Logging;

namespace DorviLia.Appliance.Core.Library
{
    public static class SecurityUtils
    {
        public static string ReplaceDorviLiaEncodedPasswordsFromJson(string inputjson, ILogger logger)
        {
            const string replacementPassword = "\"PASSWORD REMOVED\"";
            // The lazy .+? stops at the next quote and needs at least one character after the
            // prefix; '.' does not match a newline, so a value split across lines is not matched.
            string CustomRegexFormatForEncodedPasswords ="\""+EncryptionHelper.EncryptionStart+ @".+?""";
             
            try
            {
                string newjson = Regex.Replace(inputjson, CustomRegexFormatForEncodedPasswords, replacementPassword, RegexOptions.Multiline);

                if (newjson != inputjson)
                {
                    logger.JalviviaDebug("Replaced encoded passwords with: " + replacementPassword + " ");
                    return newjson;
                }
            }
            catch (Exception e)
            {
                logger.JalviviaError("Failed to replace password in file. Exception message:  " + e.Message + " ");
            }
            // Returns an empty string both when nothing was replaced and when replacement failed,
            // so callers get text back only when a password was masked.
            return "";
        }



    }
}
