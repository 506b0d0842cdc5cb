/*
 * Maps the running platform to a DorviLiaOsTypes value, reports the OS processor architecture, and
 * runs wmic with caller-supplied arguments, returning its standard output. Platforms are checked
 * in the order Linux, macOS, Windows.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;

namespace DorviLia.Appliance.Core.Library.OperatingSystems
{
  public static class Helper
  {
    public static DorviLiaOsTypes GetOsType()
    {
      if (IsLinux())
        return DorviLiaOsTypes.Linux_Debian;

      if (IsMacOS())
        return DorviLiaOsTypes.MacOSX;

      if (IsWindows())
        return DorviLiaOsTypes.Windows_Server_2022;

      // Any platform matching none of the three checks falls back to Linux_Debian, the same value
      // Linux itself gets.
      return DorviLiaOsTypes.Linux_Debian;
    }

    public static Architecture GetProcessorType()
    {
      var architecture = RuntimeInformation.OSArchitecture;

      return architecture;
    }

    private static bool IsWindows() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    private static bool IsMacOS() => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    private static bool IsLinux() => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
  }

  public static class WindowsHelper
  {
    /// <summary>
    /// Starts wmic directly rather than a shell, passing the arguments unchanged.
    /// </summary>
    public static string RunInCmd_silentlyAndReturnOutput(string arguments)
    {
      try
      {
        var startInfo = new ProcessStartInfo
        {
          FileName = "wmic",
          Arguments = arguments,
          RedirectStandardOutput = true
        };

        using (var process = Process.Start(startInfo))
        {
          // Reading to the end blocks until wmic closes its output stream.
          return process.StandardOutput.ReadToEnd();
        }

      }
      catch (Exception ex)
      {
        // The failing arguments are attached to the exception data, then the original exception is
        // rethrown with its stack intact.
        ex.AddData_withUniqueKey("arguments", arguments);
        throw;
      }
    }

  } //End of class WindowsHelper
} //End of namespace
