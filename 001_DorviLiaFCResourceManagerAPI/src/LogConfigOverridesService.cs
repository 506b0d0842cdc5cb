using Microsoft.Extensions.Hosting;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.FC.ResourceManagerAPI;

/// <summary>
/// A background service that will log config overridden by environment variables or other places.
/// Hack to write it at the end of the startup. Will forcefully run overridden GetConfigLogMessage().
/// This is not optimal design.
/// </summary>
public class LogConfigOverridesService : BackgroundService
{
    /// <summary>
    /// The parameter is not used in the body; asking for it makes the container create
    /// IConfigOverrides, whose constructor logs the config.
    /// </summary>
    public LogConfigOverridesService(IConfigOverrides configOverrides)
    {
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        return Task.CompletedTask;
    }
}
