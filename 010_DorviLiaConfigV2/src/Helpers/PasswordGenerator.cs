using System.Security.Cryptography;
using System.Text;

namespace DorviLia.ConfigV2.Helpers
{
    public static class PasswordGenerator
    {
        /// <summary>
        /// 62 symbols. At the default length of 20 this gives about 20 × log2(62) ≈ 119 bits.
        /// </summary>
        private const string DefaultAllowedCharacters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    
        public static string GenerateRandomPassword(int length = 20, string allowedCharacters = DefaultAllowedCharacters)
        {
            if (length <= 0)
                throw new ArgumentOutOfRangeException(nameof(length), "Password length must be greater than zero.");

            if (string.IsNullOrEmpty(allowedCharacters))
                throw new ArgumentException("Allowed characters cannot be empty.", nameof(allowedCharacters));

            // Using StringBuilder is more efficient for building strings of known length
            var passwordBuilder = new StringBuilder(length);

            for (int i = 0; i < length; i++)
            {
                // RandomNumberGenerator.GetInt32(fromInclusive, toExclusive) is the most precise way to get a random int within bounds
                int index = RandomNumberGenerator.GetInt32(0, allowedCharacters.Length);
                passwordBuilder.Append(allowedCharacters[index]);
            }

            return passwordBuilder.ToString();
        }
    }
}
