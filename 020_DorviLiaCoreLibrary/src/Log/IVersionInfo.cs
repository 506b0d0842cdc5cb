namespace DorviLia.Core.Library.Log;

/// <summary>
/// Version data is returned only as text; callers must parse it before comparing.
/// </summary>
public interface IVersionInfo
{
    string GetSoftwareKey();

    // ie 1.5.751
    string GetVersion();

    string GetSourceControlRevision();

    // ie build, stable, alpha
    string GetReleaseType();
}
