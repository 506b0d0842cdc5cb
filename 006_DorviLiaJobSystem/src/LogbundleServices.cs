using System.Diagnostics;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.Models.JobSystem;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JobSystem;

/// <summary>
/// Writes the journal of each service into the bundle folder, one "service.log" per service. The
/// payload's services narrow the list (empty means all DorviLia services), and timeLimit with
/// timeUnit (e.g. "2" "hours") keeps only the most recent entries.
/// </summary>
public class LogbundleServices
{
    private readonly string _bundleFolder;
    private readonly ILogger<LogbundleServices> _logger;

    public LogbundleServices(string bundleFolder, ILoggerFactory loggerFactory)
    {
        _bundleFolder = bundleFolder;
        _logger = loggerFactory.CreateLogger<LogbundleServices>();
    }

    public void CreateServiceLogFiles(Job job, IJobManager jobManager)
    {
        LogBundlePayload payload = jobManager.GetPayload<LogBundlePayload>(job);
        List<string> services = payload?.services?.Count > 0 ? payload.services : SynergyContainerServiceList.SynergyServiceNames;

        foreach (string service in services)
        {
            jobManager.UpdateProgress(job.JobId, "Collecting log of " + service);
            var startInfo = new ProcessStartInfo("journalctl")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            startInfo.ArgumentList.Add("-u");
            startInfo.ArgumentList.Add(service);
            startInfo.ArgumentList.Add("--no-pager");
            if (!string.IsNullOrWhiteSpace(payload?.timeLimit) && !string.IsNullOrWhiteSpace(payload.timeUnit))
            {
                startInfo.ArgumentList.Add("--since");
                startInfo.ArgumentList.Add($"{payload.timeLimit} {payload.timeUnit} ago");
            }

            try
            {
                using var process = Process.Start(startInfo);
                var errorTask = process.StandardError.ReadToEndAsync();
                string log = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                File.WriteAllText(Path.Combine(_bundleFolder, service + ".log"), log + errorTask.Result);
            }
            catch (Exception ex)
            {
                // One missing service log does not stop the bundle.
                _logger.JalviviaWarning($"Could not collect the log of {service}: {ex.Message}");
            }
        }
    }
}
