namespace DorviLia.ConferenceControl;

/// <summary>
/// The version parts that the settings view shows, taken from ProgramVersion.
/// </summary>
public static class VersionInfo
{
    public static string Version => ProgramVersion.Version.GetVersion();
    public static string VersionSuffix => ProgramVersion.Version.GetReleaseType();
    public static string BuildNumber => ProgramVersion.Version.GetSourceControlRevision();
}
