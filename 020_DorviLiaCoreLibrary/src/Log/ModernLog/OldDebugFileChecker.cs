namespace DorviLia.Core.Library.Log.ModernLog;

public class OldDebugFileChecker : IOldDebugFileChecker
{
    private static readonly string _rootDir = Directory.GetDirectoryRoot(Directory.GetCurrentDirectory());
    /// <summary>
    /// Fixed once per process as the working directory's root plus usr/local/etc/dorvilia/debug. The
    /// file's existence is checked again on every read.
    /// </summary>
    private static readonly string _fullPath = Path.Combine(_rootDir, "usr", "local", "etc", "dorvilia", "debug");

    public bool FileExists => File.Exists(_fullPath);
}
