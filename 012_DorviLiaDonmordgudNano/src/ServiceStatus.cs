using Microsoft.Extensions.Logging;

using DorviLia.Appliance.Core.Library.Deployer.Configbot.Linux;

using DorviLia.Core.Library.Log.ModernLog;



namespace DorviLia.DonmordgudNano;



/// <summary>

/// Static class for checking enabled services.

/// </summary>

public static class ServiceStatus

{

    /// <summary>

    /// Check if service is enabled by running systemctl and checking its output

    /// </summary>

    public static bool IsServiceEnabled(ILoggerFactory loggerFactory, string serviceName, ILogger logger)

    {

        // A blank name counts as not enabled, and systemctl is not run.
        if (string.IsNullOrWhiteSpace(serviceName))

        {

            return false;

        }



        using SystemdControl systemdControl = new SystemdControl(loggerFactory.CreateLogger<SystemdControl>(), "status", serviceName, httpTimeout: 60);

        int result = systemdControl.GetExitCode();

        string? output = systemdControl.GetAnyOutput();

        // Only non-empty output without "enabled" returns false. Empty output counts as enabled.
        // The exit code is only logged and never decides the result.
        if (!string.IsNullOrWhiteSpace(output) && !output.Contains("enabled"))

        {

            logger.JalviviaDebug($"Service output does not contain enabled, so service {serviceName} is not running. Service exit Code {result} ");

            return false;

        }



        return true;

    }

}
