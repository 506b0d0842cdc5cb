/*
 * Decides from marker files whether the process runs on an appliance, in debug mode or in
 * development mode. Nothing is cached: each call looks at the file system again, so creating or
 * deleting a marker takes effect on the next call. Files in the temp directory act as overrides.
 * IsAppliance and IsInDebug look at them only after their primary checks fail. Whenever a temp
 * file decides the result, a notice is printed to the console.
 */
namespace DorviLia.Core.Library.Appliance;

public static class Basic
{
    private const string ApplianceVersionFile = "/skypatchversion";
    private const string ApplianceDebugFile = "debug";

    public static bool IsAppliance()
    {
        var overrideFile = Path.Combine(Path.GetTempPath(), "skypatchversion");
        // An absolute path at the file-system root, checked before the temp override, so a real
        // marker wins without printing the notice.
        if (File.Exists(ApplianceVersionFile))
        {
            return true;
        }
        else
        {
            if (File.Exists(overrideFile))
            {
                Console.WriteLine("Found override version file (" + overrideFile + "), pretending to be appliance");
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Note that if in debug mode, logs will be written to console quiet. 
    /// Is only for the developer, not something customer wants or needs
    /// </summary>
    /// <returns></returns>
    public static bool IsInDebug()
    {
        if (System.Diagnostics.Debugger.IsAttached) return true;
        // The root of the current directory's drive, for example "/" on Linux or "C:\" on Windows,
        // so the first path becomes /usr/local/etc/dorvilia/debug there. The bare
        // ApplianceDebugFile name in the next check is resolved against the current directory
        // instead.
        string rootDir = Directory.GetDirectoryRoot(Directory.GetCurrentDirectory());
        if (File.Exists(Path.Combine(rootDir, "usr", "local", "etc", "dorvilia", ApplianceDebugFile)) || File.Exists(ApplianceDebugFile))
        {
            return true;
        }

        var overrideFile = Path.Combine(System.IO.Path.GetTempPath(), ApplianceDebugFile);
        if (File.Exists(overrideFile))
        {
            Console.WriteLine("Found override version file (" + overrideFile + "), pretending to be appliance");
            return true;
        }

        return false;
    }

    public static bool IsInDevelopmentMode()
    {
        var overrideFile = Path.Combine(Path.GetTempPath(), "development_mode");
        if (!string.IsNullOrEmpty(overrideFile) && File.Exists(overrideFile))
        {
            Console.WriteLine("Found development_mode file. Development mode is insecure and will not remove debug file. ");
            return true;
        }
        return false;
    }
}
