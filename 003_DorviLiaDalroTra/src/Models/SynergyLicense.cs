/*
 * Carries two license forms: SynergyLicense is a JSON shape with Newtonsoft names, and
 * DorviLiaLicense is a license key encoded and decoded through injected factories. ToCompactString
 * writes every field as 'PREFIX:value|' text, and Encrypt prepends a shifted variant and UniqueId
 * to the encrypted result. DecryptAndLoad splits a key, recovers the variant with the same
 * ConsistantRandom seed, decrypts with the factory's machine ID and hands the text to Load.
 * Whether a key can be read or written depends on which factories the constructor received.
 */
using DorviLia.DalroTra.BusinessLogic;
using DorviLia.DalroTra.Enums;
using DorviLia.DalroTra.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace DorviLia.DalroTra.Models;

public class SynergyLicense
{
    [JsonProperty("apiKey")]
    public string ApiKey { get; set; }
    [JsonProperty("license")]
    public string License { get; set; }
    [JsonProperty("valid")]
    public bool Valid { get; set; }
    [JsonProperty("expires")]
    public DateTime Expires { get; set; }

    //SynergyCloud specifics
    [JsonProperty("numberOfVideoSystems")]
    public int NumberOfVideoSystems { get; set; }
    [JsonProperty("suiteCcw")]
    public bool SuiteCcw { get; set; }
    [JsonProperty("fcLicense")]
    public bool FcLicense { get; set; }
    [JsonProperty("gatewayType")]
    public string GatewayType { get; set; }
    [JsonProperty("gatewayClouds")]
    public List<GatewayCloudUserDetail> GatewayClouds { get; set; }

    [JsonProperty("gatewaySecurity")]
    public SynergyCloudSecurity GatewaySecurity { get; set; }

    [JsonProperty("gatewayProvider")]
    public bool GatewayProvider { get; set; }

    [JsonProperty("hasOfflineLicense")]
    public bool HasOfflineLicense { get; set; }
}

public sealed class DorviLiaLicense
{
    public string Key = string.Empty; //This is where the customer key holds the string
    public string SerialNumber = "Not Set"; //This is the human readable form of the serial number.
    public int KeyVersion = 0; 
    public ProductTypeIDs ProductTypeID; //Spesific ID of product type. NEVER CHANGE THIS.

    private IDecryptor DecryptorFactory;
    private IEncryptor EncryptorFactory;

    private IMachineId MachineIdFactory;
    public string UniqueId = string.Empty;
    public string MachineId = string.Empty;
    /// <summary>
    /// Both expiry dates default to DateTime.MinValue marked UTC until they are set or loaded.
    /// </summary>
    public DateTime ExpireAt = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
    public DateTime ContractExpireAt = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
    public OptionsObject Options = new OptionsObject();
    public LicenseVariant Variant = LicenseVariant.GEN1;

    public DorviLiaLicense()
    {
    }

    /// <summary>
    /// Decrypts and loads at once, so the decryptor and the machine-ID factory must be non-null;
    /// fields absent from the key keep their defaults.
    /// </summary>
    public DorviLiaLicense(ISeed seedfactory, IMachineId machineidfactory, IDecryptor decryptorfactory, string chipper)
    {
        ExpireAt = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        MachineIdFactory = machineidfactory;
        DecryptorFactory = decryptorfactory;

        DecryptAndLoad(chipper);
    }

    public DorviLiaLicense(ISeed seedfactory, IMachineId machineidfactory, IDecryptor decryptorfactory = null, IEncryptor encryptorfactory = null)
    {
        ExpireAt = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

        MachineIdFactory = machineidfactory;
        DecryptorFactory = decryptorfactory;
        EncryptorFactory = encryptorfactory;

        // The machine ID is fixed here from the factory and later written into the key by
        // ToCompactString.
        MachineId = MachineIdFactory.FindSystemID();

        return;
    }


    /// <summary>
    /// Each of these flags reports whether its factory was supplied; assigning to it has no effect.
    /// </summary>
    bool IsEncrypting
    {
        get
        {
            if (EncryptorFactory == null)
                return false;
            return true;
        }

        set { }
    }
    bool IsDecrypting
    {
        get
        {
            if (DecryptorFactory == null)
                return false;
            return true;
        }

        set { }
    }
    bool IsHavingMachineIdFactory
    {
        get
        {
            if (MachineIdFactory == null)
                return false;
            return true;
        }

        set { }
    }

    public string Encrypt()
    {
        if (IsEncrypting)
        {
            // we need a consistent way to generate the modifier from same seed, since validation needs to be able to read it as well
            var rng = new ConsistantRandom(0x54);// magic number
            var extraseedgen = rng.Next(2, 43252);
            var seedtoremoveonvariant = ((long)Variant) << extraseedgen;

            // Key layout is '<shifted variant>|<UniqueId>|<cipher>'; DecryptAndLoad reads exactly
            // parts 0, 1 and 2, so UniqueId and the cipher text must not contain '|'.
            return seedtoremoveonvariant + "|" + UniqueId + "|" + EncryptorFactory.Encrypt(ToCompactString(), MachineId, UniqueId, Variant);
        }

        throw new Exception("Can't encrypt, missing encryption factory");
    }

    void DecryptAndLoad(string chipper)
    {
        if (IsDecrypting)
        {
            // The raw key is stored before any parsing, so Key is set even if a later step throws.
            Key = chipper;

            var parts = chipper.Split('|');

            // For gen2-licenses we bitshift by a special way, we need to read the seed from part 1
            var seedtoremoveonvariant = long.Parse(parts[0]);
            var rng = new ConsistantRandom(0x54);
            var extraseedgen = rng.Next(2, 43252);
            var variant = (LicenseVariant)(seedtoremoveonvariant >> extraseedgen);

            // The machine ID comes from the factory at load time, not from the key, and the unique
            // ID comes from part 1; Load then sets MachineId and UniqueId from the decrypted UID
            // and MID entries.
            var plainstring = DecryptorFactory.Decrypt(parts[2], MachineIdFactory.FindSystemID(), parts[1], variant);
            Load(plainstring);
            return;
        }

        throw new Exception("Can't decrypt, missing decryption factory");
    }

    string ToCompactString()
    {
        var sb = new StringBuilder();
        sb.Append($"UID:{UniqueId}|");
        sb.Append($"MID:{MachineId}|");
        sb.Append($"VER:{KeyVersion}|");
        sb.Append($"EXP:{ExpireAt.Ticks}|");
        sb.Append($"CEXP:{ContractExpireAt.Ticks}|");
        // Variant is written by name, e.g. 'VAR:GEN2', which Enum.Parse in Load reads back.
        sb.Append($"VAR:{Variant}|");
        sb.Append($"SN:{SerialNumber}|");
        sb.Append($"PROD:{((int)ProductTypeID)}|");

        foreach (var item in Options.OptionsData)
        {
            // Option keys and values must not contain '|', and keys must not contain '=', or Load
            // will split them at that character.
            sb.Append($"O:{item.Key}={item.Value}|");
        }

        return sb.ToString();
    }

    void Load(string compstring)
    {
        var items = compstring.Split('|');
        foreach (var item in items)
        {
            if (String.IsNullOrEmpty(item))
                continue;

            var itemsplit = item.IndexOf(":");
            var prefix = item.Substring(0, itemsplit).Trim();
            var content = item.Substring(itemsplit + 1).Trim();

            // Prefixes with no case below are ignored.
            switch (prefix)
            {
                case "UID":
                    UniqueId = content;
                    break;
                case "MID":
                    MachineId = content;
                    break;
                case "VER":
                    KeyVersion = int.Parse(content);
                    break;
                case "EXP":
                    ExpireAt = new DateTime(long.Parse(content)).ToUniversalTime();
                    break;
                case "CEXP":
                    ContractExpireAt = new DateTime(long.Parse(content)).ToUniversalTime();
                    break;
                case "VAR":
                    Variant = (LicenseVariant)Enum.Parse(typeof(LicenseVariant), content);
                    break;
                case "SN":
                    SerialNumber = content;
                    break;
                case "O":
                    // The key ends at the first '='; 'max=a=b' gives key 'max' and value 'a=b',
                    // stored as a string whatever type it was written as.
                    var optionkey = content.Remove(content.IndexOf('='));
                    var optionvalue = content.Substring(optionkey.Length + 1);
                    Options.AddOption(optionkey, optionvalue);
                    break;
            }
        }
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append($"Serial Number: {SerialNumber}, ");
        sb.Append($"UniqueID: {UniqueId}, ");
        sb.Append($"MachineID: {MachineId}, ");
        sb.Append($"Version: {KeyVersion}, ");
        sb.Append($"ExpiresAt: {ExpireAt}, ");
        sb.Append($"ContractExpiresAt: {ContractExpireAt}, ");
        sb.Append($"Variant: {Variant}, ");
        sb.Append($"Product ID: {ProductTypeID}, ");
        sb.Append("Options: ");

        foreach (var item in Options.OptionsData)
        {
            sb.Append("[" + item.Key + " = " + item.Value + "]");
        }

        return sb.ToString();
    }
}
