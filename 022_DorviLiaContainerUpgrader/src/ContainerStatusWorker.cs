/*
 * Collects container status announcements from a message queue and writes them to the database in
 * batches. A receiver callback parses each message and drops it if the version is above 1, the
 * content type is not "ContainerStatus" or the content is null. Any other status is stored in a
 * dictionary keyed by hostname and container type. ExecuteAsync starts that listener and tries
 * once to delete old rows. It then loops every 60 seconds, swapping the dictionary for an empty
 * one under the lock and upserting the swapped-out values. The lock guards the dictionary
 * reference, which the callback and the loop share.
 */
using RabbitMQ.Client.Events;
using DorviLia.Appliance.Core.Library.Container;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.ContainerStatus;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Database;

namespace DorviLia.ContainerUpgrader;

public class ContainerStatusWorker : BackgroundService
{
    private readonly IRabbitClient            _rabbitClient;
    private readonly ILogger<ContainerStatusWorker> _logger;

    private readonly IContainerStatusReceiver _containerStatusReceiver;
    private readonly Lock                     _containerStatusLock = new();
    private readonly SynergyConnectRepository _synergyConnectRepository;

    /// <summary>
    /// Not readonly because the loop replaces it with a fresh instance each cycle; every read or
    /// write of this field happens inside _containerStatusLock.
    /// </summary>
    private Dictionary<string, ContainerStatusData> _containerIdToContainerStatus = new();

    public ContainerStatusWorker(IRabbitClient               rabbitClient, SynergyConnectRepository synergyConnectRepository,
                                 IContainerStatusReceiver    containerStatusReceiver,
                                 ILogger<ContainerStatusWorker> logger)
    {
        _synergyConnectRepository = synergyConnectRepository;
        _logger                   = logger;
        _containerStatusReceiver  = containerStatusReceiver;
        _rabbitClient             = rabbitClient;
    }

    private void StartListenForContainerStatusData()
    {
        _containerStatusReceiver.ListenForContainerStatusData((_, args) =>
        {
            try
            {
                var message = _rabbitClient.ParseReceivedMessage<ContainerStatusData>(args);

                if (message.Version > 1)
                {
                    _logger.JalviviaWarning($"Received container status message with version {message.Version}, ignoring...");
                    return Task.CompletedTask;
                }

                if (message.ContentType != "ContainerStatus")
                {
                    _logger.JalviviaWarning($"Received container status message with content type {message.ContentType}, ignoring...");
                    return Task.CompletedTask;
                }

                var announcer = message.Content;

                if (announcer is null)
                {
                    return Task.CompletedTask;
                }

                // Example: hostname "node1" and container type "worker" give "node1.worker"; a
                // later message for the same key in the same window overwrites the earlier one, so
                // only the latest is upserted.
                var key = announcer.Hostname + "." + announcer.ContainerType;

                using (_containerStatusLock.EnterScope())
                {
                    _containerIdToContainerStatus[key] = announcer;
                }
            }
            catch (Exception e)
            {
                // A parse failure is logged and that message is dropped; the callback still
                // returns a completed task.
                _logger.JalviviaError(e, "An error occured while trying to parse received container status data"); 
            }

            return Task.CompletedTask;
        });
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.JalviviaInformation("Starting Container Status Worker");
        StartListenForContainerStatusData();

        try
        {
            _logger.JalviviaDebug("Cleaning old container status rows");
            // Runs after the listener is started, so messages arriving during cleanup are already
            // being collected; a failure here is logged without the exception and does not stop
            // the loop.
            await _synergyConnectRepository.DeleteOldContainerStatusRows();
        }
        catch
        {
            _logger.JalviviaError("Failed to delete old container status rows");
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            Dictionary<string, ContainerStatusData> containerStatusCopy;

            // Swapping the reference rather than copying entries keeps the lock short: the
            // callback writes into the new dictionary while the old one is read outside the lock.
            using (_containerStatusLock.EnterScope())
            {
                containerStatusCopy = _containerIdToContainerStatus;
                _containerIdToContainerStatus = new Dictionary<string, ContainerStatusData>();
            }

            try
            {
                if (containerStatusCopy.Count > 0) 
                {
                    _logger.JalviviaDebug("Upserting container status in database");

                    // If the upsert throws, the swapped-out batch is not put back, so those
                    // statuses reach the database only when their containers announce again.
                    await _synergyConnectRepository.UpsertContainerStatus(containerStatusCopy.Values.ToList());
                }
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e, "Failed to move container status into database");
            }

            // The stopping token cuts the 60-second wait short, after which the loop condition
            // ends the worker.
            await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken).IgnoreExceptions();
        }
    }
}
