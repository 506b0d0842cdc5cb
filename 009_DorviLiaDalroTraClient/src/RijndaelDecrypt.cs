/*
 * Decrypts a Base64 string with Rijndael in CBC mode and reads the plaintext back through a
 * CryptoStream and StreamReader. The key is derived from a passphrase and salt with
 * PasswordDeriveBytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DorviLia.DalroTra.Client
{
    public sealed class RijndaelDecrypt
    {
        public static string Decrypt(
            String cipherText,
            String passPhrase, String saltValue, String hashAlgorithm, int passwordIterations, String initVector, int keySize)
        {
            string plainText = "";
            // Salt and IV are taken as ASCII bytes, so the IV string must be 16 ASCII characters
            // to fill one 16-byte block.
            var initVectorBytes = Encoding.ASCII.GetBytes(initVector);
            var saltValueBytes = Encoding.ASCII.GetBytes(saltValue);
            // Text that is not valid Base64 throws here, before any decryption starts.
            var cipherTextBytes = Convert.FromBase64String(cipherText);
            var password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations);
            // keySize is in bits, so 256 asks for 32 key bytes.
            byte[] keyBytes = password.GetBytes(keySize / 8);
            var symmetricKey = Rijndael.Create();
            symmetricKey.Mode = CipherMode.CBC;
            ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);
            using (var memoryStream = new MemoryStream(cipherTextBytes))
            {
                using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                {
                    using (var streamReader = new StreamReader(cryptoStream))
                    {
                        // A wrong key or salt usually shows up as a CryptographicException from
                        // padding while the stream is read.
                        plainText = streamReader.ReadToEnd();
                    }
                    memoryStream.Close();
                    cryptoStream.Close();
                }
            }
            return plainText;
        }
    }
}
