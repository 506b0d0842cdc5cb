/*
 * Derives a secret key once, at construction, as the lower-case hex SHA-512 hash of the chosen
 * input followed by a fixed salt; GetSecretKey returns that cached string.
 */
using System.Security.Cryptography;
using System.Text;

namespace DorviLia.FC.ProvisioningAPI.Authentication
{
    public class SecretProviderBase
    {
        private const string Salt = "SALT_PLACEHOLDER";
        private readonly string _secret;

        protected SecretProviderBase(string defaultValue, string overrideValue)
        {
            // A non-blank override wins; otherwise the default is hashed, even if blank.
            string inputString = !string.IsNullOrWhiteSpace(overrideValue) ? overrideValue : defaultValue;

            _secret = GenerateSha512Hash(inputString, Salt);
        }
        public string GetSecretKey()
        {
            return _secret;
        }

        private string GenerateSha512Hash(string input, string salt)
        {
            string combinedString = input + salt;
            byte[] bytes = Encoding.UTF8.GetBytes(combinedString);

            using (SHA512 sha512 = SHA512.Create())
            {
                byte[] hashBytes = sha512.ComputeHash(bytes);
                // 64 hash bytes give 128 hex characters.
                return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
            }
        }
    }
}
