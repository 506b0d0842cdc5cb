/*
 * Static helpers for the service: fixed heartbeat settings, a config check that accepts anything,
 * client certificate strings, and compact tenant ids derived from a customer name.
 */
using DorviLia.Appliance.Core.Library.Helpers;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.ServiceProviderAPI.Models;
using System.Text.RegularExpressions;

namespace DorviLia.FC.ServiceProviderAPI.Helpers
{
    public static class Helpers
    {
        /// <summary>
        /// Returns a new dictionary on each call; the colon in each key is the section separator
        /// used by .NET configuration keys.
        /// </summary>
        public static Dictionary<string, string> GetHeartBeatConfig()
        {
            var hostConfig = new Dictionary<string, string>
            {
                ["heartbeat:ServiceId"] = "3d3b7570-875e-4ba7-a534-ea86316c38e3",
                ["heartbeat:Name"] = "Orbital Service provider API",
                ["heartbeat:Type"] = "fightclub_api",
                ["heartbeat:Role"] = "master",
                ["heartbeat:Version"] = "0.1_hard_coded"
            };

            return hostConfig;
        }

        public static bool ConfigIsValid(Models.Config config)
        {
            return true;
        }

        /// <summary>
        /// The GUID suffix makes each returned string different.
        /// </summary>
        public static string CreateClientCert()
        {
            return "certcertcert" + Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Derives a compact id and returns null instead of throwing on failure. For example, if
        /// sanitizing gives "AcmeCorp", it takes "Ac", appends randomStringLength random characters
        /// such as "Q7x2k", and lowercases the result to "acq7x2k".
        /// </summary>
        public static string CreateShortIdFromTenantNameAndRandomString(string customerName, ILogger logger, int randomStringLength = 5)
        {
            if (string.IsNullOrEmpty(customerName))
            {
                logger.JalviviaError("Could not create compact tenantId, customer name is null or empty");
                return null;
            }

            //takes first two letters from the customer name to create the extension
            var cleanName = Santize(customerName);

            if (string.IsNullOrEmpty(cleanName))
            {
                logger.JalviviaError("Could not create compact tenantId, sanitized customer name for customer " + customerName + " is empty");
                return null;
            }

            // A name that sanitizes to a single character contributes just that character.
            var cleanNamePart = cleanName.Length > 1 ? cleanName.Substring(0, 2) : cleanName.Substring(0, 1);

            //create the random string using the configured length value
            var randomNumber = RandomStringGenerator.GenerateOnlySipUriCharacters(randomStringLength);

            if (string.IsNullOrEmpty(randomNumber))
            {
                logger.JalviviaError("Could not create compact tenantId, random string generator returned null or empty");
                return null;
            }

            // Lowercasing covers the random part too, so uppercase random characters never appear
            // in the result.
            var lowercasedResult = (cleanNamePart + randomNumber).ToLower();

            return lowercasedResult;
        }

        /// <summary>
        /// Matches any character that is not an ASCII letter or digit; Replace deletes those, so
        /// "Ac-me 1" becomes "Acme1".
        /// </summary>
        static readonly Regex _aToZrgx = new Regex("[^a-zA-Z0-9]");
        private static string Santize(string text)
        {
            // ConvertToAzSingle runs before the regex strip, and the strip removes whatever
            // non-alphanumeric characters remain in its output.
            var onlyAzSingle = TextHelper.ConvertToAzSingle(text);
            var onlyAzAndNb = OnlyAzAndDigits(onlyAzSingle);

            return onlyAzAndNb;
        }
        static string OnlyAzAndDigits(string input)
        {
            return _aToZrgx.Replace(input, "");
        }
    }
}
