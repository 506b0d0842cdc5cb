/*
 * Returns the raw /proc/version text without parsing it.
 */
namespace DorviLia.Appliance.Core.Library.SystemDiagnostics;

public static class LinuxOsinfoHelper
{
    public static string GetOsinfo_fromFilesystem()
    {
        return File.ReadAllText("/proc/version");
    }
}
