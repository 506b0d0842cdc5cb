/*
 * Publishes this container's own status message every minute. The status holds the hostname, IP
 * address, container type from the CONTAINER_MODE environment variable and the trimmed version
 * file contents. It is built once in the constructor, and the same object is sent on every cycle.
 * A missing version file throws from the constructor, so the service cannot be created. Publish
 * failures are logged and the loop keeps going.
 */
using Microsoft.Extensions.Hosting;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.ContainerStatus;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Appliance.Core.Library.Container;
using DorviLia.Appliance.Core.Library.ExtensionMethods;

namespace DorviLia.ContainerUpgrader;

public class ContainerStatusWriter : BackgroundService
{
    private readonly IRabbitClient _rabbitClient;
    private readonly ILogger<ContainerStatusWriter> _logger;

    private readonly ContainerStatusPublisher _containerStatusPublisher;
    private          ContainerStatusData?     _containerStatusData;

    public ContainerStatusWriter(IRabbitClient rabbitClient,
        ILogger<ContainerStatusWriter> logger)
    {
        _containerStatusPublisher = new ContainerStatusPublisher(rabbitClient);
        _rabbitClient             = rabbitClient;
        _logger                   = logger;
        // Built here only, so changes to the IP, hostname, environment or version file after
        // startup are not reflected in later messages.
        _containerStatusData      = GetContainerStatusData();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.JalviviaInformation("Starting container status writer");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _containerStatusPublisher.SendContainerStatusData(_containerStatusData);
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e, "An error occured while trying to publish container status data");
            }

            // One-minute interval, matching the 60-second flush of the worker that consumes these
            // messages.
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken).IgnoreExceptions();
        }
    }

    private ContainerStatusData GetContainerStatusData()
    {
        IContainerFileSystemHelper containerFileSystemHelper = new ContainerFileSystemHelper();

        if (!containerFileSystemHelper.ContainerVersionFileExists())
        {
            throw new Exception("Did not find version file at " + containerFileSystemHelper.ContainerVersionFilePath);
        }

        var version     = containerFileSystemHelper.LoadContainerVersionFile();
        var myIpAddress = NetworkHelper.GetMyIpAddress();
        // An unset CONTAINER_MODE yields an empty container type, which the worker turns into a
        // key such as "node1.".
        var envMode     = Environment.GetEnvironmentVariable("CONTAINER_MODE") ?? "";
        var hostname    = NetworkHelper.GetHostname();

        return new ContainerStatusData
        {
            Hostname      = hostname,
            HostIp        = myIpAddress,
            ContainerType = envMode,
            Version       = version.Trim()
        };
    }
}
