namespace DorviLia.DalroTra.Enums;

/// <summary>
/// The variant's number is shifted into the key's first part, so renumbering breaks decoding of
/// existing keys.
/// </summary>
public enum LicenseVariant
{
    NotSet,
    GEN1,
    GEN2 = 0x4,     //I'll keep the number from GEN2, so the decryption won't brake for the early ones ...
    ACCESSCODE
}

public enum ProductTypeIDs
{
    NOT_SET     = 0,
    SUITE       = 0x0004,
    SOT         = 0x0008,
    JOIN        = 0x0010,
    ANALYZE     = 0x0020,
    CONTROL     = 0x0040,
    VERITHINGS  = 0x0400,
    CE          = 0x0800,
    Gatsby      = 0x1000,
    Application = 0x2000,
    ConfigV2Container = 0x4000,
}
