namespace DorviLia.ConfigV2.Services;

/// <summary>
/// Result of a successful macro.bundle CONNECT endpoint call.
/// </summary>
public record MacroBundleResult(string FileName, byte[] BundleBytes);
