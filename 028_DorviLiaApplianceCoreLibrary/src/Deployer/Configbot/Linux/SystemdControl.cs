using Microsoft.Extensions.Logging;
using DorviLia.Core.Library;
using DorviLia.Core.Library.ExternalProcess;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Deployer.Configbot.Linux;

/// <summary>
/// Runs "systemctl action service" when constructed and waits for it, at most httpTimeout
/// seconds; a run that takes longer is aborted. The exit code and output are read afterwards.
/// </summary>
public class SystemdControl : AbstractExecExternalProcess
{
    public SystemdControl(ILogger<SystemdControl> logger, string action, string serviceName, int httpTimeout = 60, bool throwOnFailure = false)
        : base(logger, DorviLiaOsTypes.Linux, new List<string> { action, serviceName })
    {
        AddOsProgramPath(DorviLiaOsTypes.Linux, "/usr/bin", "systemctl");

        RunAsyncronized();
        var until = DateTime.UtcNow.AddSeconds(httpTimeout);
        while (!IsDone && DateTime.UtcNow < until)
        {
            Thread.Sleep(100);
        }
        if (!IsDone)
        {
            AbortRunningProcess();
        }

        if (throwOnFailure && GetExitCode() != 0)
        {
            throw new Exception($"systemctl {action} {serviceName} failed with exit code {GetExitCode()}: {GetAnyOutput()}");
        }
    }

    /// <summary>
    /// Runs "systemctl disable service" and logs the outcome to logger.
    /// </summary>
    public static void DisableService(ILogger<SystemdControl> systemdLogger, string serviceName, ILogger logger)
    {
        using var systemdControl = new SystemdControl(systemdLogger, "disable", serviceName);
        logger.JalviviaInformation($"Disabled service {serviceName}, exit code {systemdControl.GetExitCode()}");
    }

    public override void PreRun()
    {
    }

    public override void PostRun()
    {
    }
}
