/*
 * Runs housekeeping for the gateway host on a loop that wakes about once a minute. Each pass moves
 * gateway logs into bundles, deletes old zip files and dead-container log folders, and prunes
 * podman images once per day. During the first minute of each hour it removes gateway containers
 * older than 13 hours.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.FC.Library.Apis.Podmanapi;
using DorviLia.Core.Library.Log;
using System.IO;
using System.IO.Compression;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library;

namespace DorviLia.FC.GatewayLauncher
{
    public class GatewayJanitor : BackgroundService
    {
        private readonly ILogger<GatewayJanitor> _logger;
        private readonly IPodmanapiClient _podmanClient;
        /// <summary>
        /// Starting at MinValue makes the first pass prune images right away.
        /// </summary>
        DateTime _lastContainerPruning = DateTime.MinValue;

        private readonly string _allContainersLogPath;
        private readonly Helpers.GatewayLogBundleCollector _gatewayLogBundleCollector;
        public GatewayJanitor(IPodmanapiClient podmanClient, ILogger<GatewayJanitor> logger)
        {
            _podmanClient = podmanClient;
            _logger = logger;
            // Zip bundles are looked for in the gateway folder under the DORVILIA config folder.
            _allContainersLogPath = Path.Combine(FilepathsHelper.Get_configfolder_DORVILIA(), "gateway");
            _gatewayLogBundleCollector = new Helpers.GatewayLogBundleCollector(
                Helpers.GatewayLauncherPathHelper.InitialContainerLogPath,
                Helpers.GatewayLauncherPathHelper.DeadContainerLogsPath,
                logger,
                NetworkHelper.GetMyIpAddress()
            );
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The loop runs on its own task and ExecuteAsync returns at once, so host startup does
            // not wait for it; stopping cancels Task.Delay and ends the loop.
            Task.Run(async () =>
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    TryCleanLogFiles();
                    // Only a pass that lands in minute 0 of a UTC hour removes containers; with a
                    // one-minute delay that is at most about once an hour.
                    if (DateTime.UtcNow.Minute == 0)
                    {
                        await RemoveOldGatewayContainers();
                    }
                    // The timestamp is set before pruning, so a failed prune is not retried until
                    // a day later.
                    if (_lastContainerPruning.AddDays(1) < DateTime.UtcNow)
                    {
                        _lastContainerPruning = DateTime.UtcNow;
                        await PrunePodmanImages();
                    }
                    await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                }
            }, stoppingToken);
            return Task.CompletedTask;
        }

        private void TryCleanLogFiles()
        {
            try
            {
                _gatewayLogBundleCollector.TryMoveGatewayLogsAndSetName();
                DeleteOldZipFiles();
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "An error occured while trying to clean log files");
            }
        }

        private void DeleteOldZipFiles()
        {
            _logger.JalviviaDebug("Deleting old zip files");
            // Only files directly in the folder are listed; only names ending in .zip are passed
            // on.
            var allFileNames = System.IO.Directory.GetFiles(_allContainersLogPath);
            foreach (var fileName in allFileNames)
            {
                if (fileName.EndsWith(".zip"))
                {
                    DeleteTooOldFile(fileName);
                }
            }
            // Dead-container log folders are cleaned only if that folder exists.
            if (System.IO.Directory.Exists(Helpers.GatewayLauncherPathHelper.DeadContainerLogsPath))
            {
                RemoveOldDirectories(Helpers.GatewayLauncherPathHelper.DeadContainerLogsPath);
            }
        }

        private void RemoveOldDirectories(string directoryPath)
        {
            var allDirectories = Directory.GetDirectories(directoryPath);
            foreach(var directory in allDirectories)
            {
                var creationTime = Directory.GetCreationTime(directory);
                var now = DateTime.UtcNow;
                // A subfolder is deleted with all its contents once it is more than a day old.
                if (now - creationTime > TimeSpan.FromDays(1))
                {
                    Directory.Delete(directory, true);
                }
            }
        }

        private void DeleteTooOldFile(string fileName)
        {
            var attributes = System.IO.File.GetAttributes(fileName);
            if ((attributes & FileAttributes.Directory) == FileAttributes.Directory)
            {
                var creationTime = Directory.GetCreationTime(Environment.CurrentDirectory);
                if (creationTime >= DateTime.UtcNow.AddDays(-14))
                {
                    return;
                }
                try
                {
                    Directory.Delete(fileName, true);
                }
                catch (Exception ex)
                {
                    _logger.JalviviaInformation($"Failed to delete a directory {fileName} due to error: {ex}");
                }
                return;
            }
            var fileInfo = new FileInfo(fileName);
            // A zip file is kept while its last access time is within the last day; delete
            // failures are logged and skipped.
            if (fileInfo.LastAccessTime >= DateTime.UtcNow.AddDays(-1))
            {
                return;
            }
            try
            {
                _logger.JalviviaInformation($"Deleting file " + fileName);
                fileInfo.Delete();
            }
            catch (Exception ex)
            {
                _logger.JalviviaInformation($"Failed to delete a file {fileName} due to error: {ex}");
            }
        }

        private async Task PrunePodmanImages()
        {
            try
            {
                _logger.JalviviaDebug("Pruning images.");
                await _podmanClient.PodmanImagePrune();
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "An error occured while pruning podman images");
            }
        }

        private async Task RemoveOldGatewayContainers()
        {
            // Passes 25 to the podman client; only gateway containers created more than 13 hours
            // ago are removed.
            var containers = await _podmanClient.GetAllContainers(25);
            var tasks = containers
                .Where(container => container.IsGatewayContainer && container.Containerresponse.Created < DateTime.UtcNow.AddHours(-13))
                .Select(async container =>
                {
                    _logger.JalviviaError("GatewayJanitor is removing podman container with ID: " + container.Containerresponse.ID + " which may be in a invalid state. Removed since it had been running more than 13 hours.");
                    await _podmanClient.RemoveContainer(container.Containerresponse.ID, true);
                });

            // Removals run at the same time, and this waits until all have finished.
            await Task.WhenAll(tasks);
        }
    }
}
