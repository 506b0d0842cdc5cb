/*
 * Encrypts and decrypts strings with AES-CBC using a fixed key and IV, so equal plaintexts always
 * give equal ciphertexts. EncryptInner turns UTF-8 text into Base64 ciphertext prefixed with
 * EncryptionStart, and DecryptInner strips that prefix when present and reverses the steps.
 * Encrypt and Decrypt wrap failures in a new exception, while tryDecrypt and tryEncrypt return the
 * input when they fail. getEncryptionVersion and NeedEncryption check the prefix to tell stored
 * values apart.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace DorviLia.Appliance.Core.Library
{
    /// <summary>
    /// This Encryption and decryption method is used to encrypt and decrypt server secrets
    /// - Encryption can be reproduced on multiple server to produce the same result
    /// - if you change any of Encryption method parameters then you will have to re-encrypt any server secret
    /// 
    /// </summary>
    public static class EncryptionHelper
    {

        public static int[] encryprionVersion = new int[] { 1, 2, 3 };

        // IniVector and KEY are used by encryption components
        // only if they are changed, you need to make sure to re-encrypt the database again
        private static readonly byte[] _initVector = Encoding.ASCII.GetBytes("REPLACE_IV_16B!!");
        private static readonly byte[] _key = Encoding.ASCII.GetBytes("REPLACE_WITH_32_BYTE_KEY_VALUE!!");
        /// <summary>
        /// Marks encrypted values. DecryptInner removes exactly ten characters, which is the length
        /// of this prefix, so changing the prefix means changing that count too.
        /// </summary>
        public static string EncryptionStart = "!=!enc1!=!";

        public static string Encrypt(string plainText)
        {
            var returnValue = "";

            try
            {

                returnValue = EncryptInner(plainText);
            }
            catch (Exception ex)
            {
                throw new Exception("Problem Encrypting string", ex);
            }
            return returnValue;
        }

        private static string EncryptInner(string plainText)
        {
            // Null or empty input yields an empty string, not ciphertext.
            if (string.IsNullOrEmpty(plainText))
            {
                return "";
            }
            byte[] clearBytes = Encoding.UTF8.GetBytes(plainText);

            using (Aes encryptor = Aes.Create())
            {
                encryptor.Key = _key;

                /// Encrypt the inputted text
                string cipherText = Convert.ToBase64String(encryptor.EncryptCbc(clearBytes, _initVector, PaddingMode.PKCS7));
                cipherText = EncryptionStart + cipherText;
                return cipherText;
            }
        }

        private static string DecryptInner(string cipherText)
        {
            string returnValue = "";
            if (string.IsNullOrEmpty(cipherText))
            {
                return returnValue;
            }

            // Text without the prefix is still decoded as Base64 in full, so unprefixed ciphertext
            // also decrypts.
            if (getEncryptionVersion(cipherText) == 1)
            {
                cipherText = cipherText.Remove(0, 10);
            }

            /// Get the bytes of the string
            byte[] bytesToBeDecrypted = Convert.FromBase64String(cipherText);

            using (var encryptor = Aes.Create())
            {
                encryptor.Key = _key;

                // Invalid Base64 throws at FromBase64String and a padding mismatch throws here.
                // The try methods and NeedEncryption rely on these exceptions to detect text that
                // is not ciphertext.
                var mystream = encryptor.DecryptCbc(bytesToBeDecrypted, _initVector, PaddingMode.PKCS7);

                /// Decrypt the bytes to a string.
                returnValue = Encoding.UTF8.GetString(mystream);
                return returnValue;
            }
        }

        public static string Decrypt(string cipherText)
        {
            string returnValue = "";
            try
            {

                returnValue = DecryptInner(cipherText);
            }
            catch (Exception ex)
            {
                throw new Exception("Problem Decrypting chiper", ex);
            }
            return returnValue;
        }

        /// <summary>
        /// Returns the input unchanged whenever decryption throws, so plain text passes through;
        /// null and empty input return an empty string.
        /// </summary>
        public static string tryDecrypt(this string cipherText)
        {
            try
            {
                return DecryptInner(cipherText);
            }
            catch
            {
                return cipherText;
            }
        }

        public static string tryEncrypt(this string cipherText)
        {
            try
            {
                // Decrypting first keeps an already encrypted value from being encrypted twice. An
                // encrypted password decrypts, is trimmed and is encrypted once again, while plain
                // text fails decryption and is then trimmed and encrypted.
                return EncryptInner(tryDecrypt(cipherText).Trim());
            }
            catch
            {
                return cipherText;
            }
        }


        /// <summary>
        /// Returns 1 only for text starting with EncryptionStart and 0 for anything else, null and
        /// empty included.
        /// </summary>
        public static int getEncryptionVersion(string text)
        {
            if (string.IsNullOrEmpty(text)) { return 0; }

            if (text.StartsWith(EncryptionStart, StringComparison.InvariantCulture))
            {
                return 1;
            }
            
            return 0;
        }

        public static bool NeedEncryption(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) { return false; }
            // A prefixed value counts as encrypted only if it really decrypts. A prefix over
            // broken data returns true, as does any unprefixed text.
            if (    text.StartsWith(EncryptionStart))
            {
                try
                {
                    DecryptInner(text);
                    return false;
                }
                catch (Exception)
                {
                    return true;
                }
            }
            else
            {
                return true;
            }
        }
    }
}
