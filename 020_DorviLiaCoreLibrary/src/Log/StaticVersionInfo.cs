namespace DorviLia.Core.Library.Log;

/// <summary>
/// A program's fixed version identity, written into its ProgramVersion. The program's log name is
/// the software key that starts every log line.
/// </summary>
public class StaticVersionInfo : IVersionInfo
{
    private readonly string _programLogName;
    private readonly string _majorVersion;
    private readonly string _commitId;
    private readonly string _ga;

    public StaticVersionInfo(string ProgramLogName, string MajorVersion, string CommitId, string Ga)
    {
        _programLogName = ProgramLogName;
        _majorVersion = MajorVersion;
        _commitId = CommitId;
        _ga = Ga;
    }

    public string GetSoftwareKey() => _programLogName;

    public string GetVersion() => _majorVersion;

    public string GetSourceControlRevision() => _commitId;

    public string GetReleaseType() => _ga;
}
