/*
 * Decrypts license payloads for the ACCESSCODE variant by building an IV from a constant-seeded
 * generator and passing the call to RijndaelDecrypt; any other variant throws
 * NotImplementedException.
 */
using DorviLia.DalroTra.BusinessLogic;
using DorviLia.DalroTra.Interfaces;
using System.Text;

namespace DorviLia.DalroTra.Client
{
    public sealed class DecryptFactory : IDecryptor
    {
        public string Decrypt(string cipherText, string passPhrase, string initVector, DorviLia.DalroTra.Enums.LicenseVariant licenseVariant)
        {
            if (licenseVariant == DorviLia.DalroTra.Enums.LicenseVariant.ACCESSCODE)
            {
                // Generate a random initVector based on the same process as the API.
                StringBuilder ivBuilder = new StringBuilder();
                // The IV string must match what the issuing side produces: 16 characters, each
                // from Next(20, 128) of a generator seeded with this constant. Changing the seed,
                // count or range stops existing keys from decrypting.
                var seededRandomGenerator = new ConsistantRandom(5234265);
                for (int i = 0; i < 16; i++)
                {
                    ivBuilder.Append((char)seededRandomGenerator.Next(20, 128));
                }

                // The caller's initVector is the key passphrase here and passPhrase is the salt.
                // The key is derived with SHA512 over 13 iterations into 256 bits, and the
                // generated string is the IV.
                return RijndaelDecrypt.Decrypt(cipherText, initVector, passPhrase, @"SHA512", 13, ivBuilder.ToString(), 256);
            }
            throw new System.NotImplementedException($"{licenseVariant} not implemented");
        }
    }
}
