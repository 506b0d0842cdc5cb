namespace DorviLia.DalroTra;

/// <summary>
/// The data type names equal Type.FullName of string, int and bool.
/// </summary>
public class Constants
{
    // Header for API key
    public const string DorviLiaApiKeyHeader = "synskyapikey";

    // Data type constants for license
    public const string ValueDataTypeString = "System.String";
    public const string ValueDataTypeInt32 = "System.Int32";
    public const string ValueDataTypeBoolean = "System.Boolean";
}
