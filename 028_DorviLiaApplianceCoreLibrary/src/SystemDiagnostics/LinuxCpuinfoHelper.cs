/*
 * Parses /proc/cpuinfo text for the "siblings" and "cpu cores" values and wraps them in a small
 * result object. The filesystem method reads the file and passes its text to the content parser,
 * which also accepts text directly.
 */
namespace DorviLia.Appliance.Core.Library.SystemDiagnostics;

public static class LinuxCpuinfoHelper
{
    public static CpuInfoLinux GetCpuinfo_fromfilesystem()
    {
        return GetCpuinfo_fromContent(File.ReadAllText("/proc/cpuinfo"));
    }

    public static CpuInfoLinux GetCpuinfo_fromContent(string cpuinfoData)
    {
        int TotalNumberOfCores = 0;
        int TotalNumberOfProcessors = 0;

        if (!string.IsNullOrWhiteSpace(cpuinfoData))
        {
            // Lines are split on Environment.NewLine, so the input must use the platform's line
            // ending.
            foreach (var line in cpuinfoData.Split(Environment.NewLine))
            {
                if (line.Contains("siblings"))
                {
                    // A failed parse sets the value back to 0, so scanning goes on to later lines.
                    int.TryParse(line.Split(":")[1].Trim(), out TotalNumberOfProcessors);
                }
                if (line.Contains("cpu cores"))
                {
                    int.TryParse(line.Split(":")[1].Trim(), out TotalNumberOfCores);
                }
                // Scanning stops once both values are nonzero, so the values come from the first
                // processor block that has both.
                if (TotalNumberOfProcessors != 0 && TotalNumberOfCores != 0)
                    break;
            }

            return new CpuInfoLinux(TotalNumberOfProcessors, TotalNumberOfCores);
        }
        else
        {
            // Empty or whitespace-only input is an error rather than a result of zeros.
            throw new Exception("Can't read /proc/cpuinfo, this is weird");
        }
    }

    public class CpuInfoLinux
    {
        public readonly int Total_numberOfProcessors;
        public readonly int Total_numberOfCores;

        public CpuInfoLinux(int totalNumberOfProcessors, int totalNumberOfCores)
        {
            Total_numberOfCores = totalNumberOfCores;
            Total_numberOfProcessors = totalNumberOfProcessors;
        }
    }
}
