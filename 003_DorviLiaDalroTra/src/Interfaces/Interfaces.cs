/*
 * Declares the pluggable pieces DorviLiaLicense uses: encryption and decryption keyed by machine
 * ID, unique ID and variant, plus machine-ID and seed sources.
 */
using DorviLia.DalroTra.Enums;

namespace DorviLia.DalroTra.Interfaces;

public interface IEncryptor
{
    string Encrypt(string plainText, string machineId, string uniqueId, LicenseVariant variant);
}

public interface IDecryptor
{
    string Decrypt(string cipherText, string machineId, string uniqueId, LicenseVariant variant);
}

public interface IMachineId
{
    string FindSystemID();
}
public interface ISeed
{
    int GetSeed();
}
