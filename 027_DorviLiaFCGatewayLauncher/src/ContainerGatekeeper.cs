/*
 * Tracks which media containers count against this gateway's capacity, both reserved here and seen
 * running in podman, and decides whether another one may start. Callers reserve through
 * TryReserveContainer, which asks the chosen capacity policy and records the reservation in a
 * shared cache under one lock. The background loop compares that cache with podman's running
 * containers on a fixed interval. It adopts containers it does not know and releases reservations
 * that never appeared in time. The policy is picked once in the constructor from USE_CPU_POOL: a
 * CPU pool, or a call count weighted by dual screens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Library.Apis.Podmanapi;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Extensions.Hosting;
using DorviLia.Appliance.Core.Library.ApplianceSetup;
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;
using DorviLia.Appliance.Core.Library.DateAndTime;
using DorviLia.FC.Library.Helpers;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;

namespace DorviLia.FC.GatewayLauncher
{
    public class ContainerGatekeeper : BackgroundService
    {
        /// <summary>
        /// Static, so it is shared by every instance and incremented by each constructor; it is
        /// only written into log text, so messages from several instances, as in tests, can be told
        /// apart.
        /// </summary>
        private static int _instanceCounter = 0;
        //IMPORTANT NOTE:
        //This class contains state shared across all instances of GatewayController.
        //In test code many instances of this class is created and each will run the BackgroundService,
        //meaning each instance will continously contact the podman-API which may lead to port-collisions in testing.
        //Therefore, DO NOT have any tests contact podman-API, as no tests should call BackgroundService implementation.
        private readonly object _runningContainersLock = new object();
        /// <summary>
        /// Holds both reservations made here and containers adopted from podman. The same list
        /// instance is passed to MaxCallsCapacityPolicy, so every add and remove here is visible to
        /// that policy.
        /// </summary>
        private readonly List<MediacontainerInfo> _containerCache = new List<MediacontainerInfo>();
        private readonly IContainerCapacityPolicy _capacityPolicy;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        public readonly int MaxSimultaneousCalls;
        private readonly IPodmanapiClient _podmanApiClient;
        private readonly TimeSpan _intervalCheckingActualRunningContainers;
        private readonly TimeSpan _maxTimeBeforeReservedContainersAreExpectToBeVisibleInPodman;


        //Note: This constructor is called by DI
        public ContainerGatekeeper(
            ICloudpropertiesFilehandler cloudpropertiesHandler,
            IPodmanapiClient podmanApiClient,
            IServiceProvider serviceProvider,
            Microsoft.Extensions.Logging.ILogger<ContainerGatekeeper> logger
        )
        {
            _instanceCounter++;
            // In cpu-pool mode this must be 0, or ValidateCapacityConfiguration throws.
            MaxSimultaneousCalls = cloudpropertiesHandler.AzMachineProfileMaxCalls();
            _podmanApiClient = podmanApiClient;
            _logger = logger;
            // Reservations get 3 seconds to show up in podman and the cache is checked every 30
            // seconds, so an unused reservation is normally released at the first refresh at least
            // 3 seconds after it was made.
            _maxTimeBeforeReservedContainersAreExpectToBeVisibleInPodman = TimeSpan.FromSeconds(3);
            _intervalCheckingActualRunningContainers = TimeSpan.FromSeconds(30);
            var dualScreenWeight = 2.0f;
            // If the variable is unset or not a valid float, the weight stays 2.0; only the
            // max-calls policy uses it.
            if (float.TryParse(Environment.GetEnvironmentVariable("DUAL_SCREEN_WEIGHT"), out var envScreenWeight))
            {
                dualScreenWeight = envScreenWeight;
            }

            var useCpuPool = false;
            // bool.TryParse accepts only true or false, in any case; anything else leaves
            // max-calls mode.
            if (bool.TryParse(Environment.GetEnvironmentVariable("USE_CPU_POOL"), out var envUseCpuPool))
            {
                useCpuPool = envUseCpuPool;
            }

            // Runs before the policy is built, so a bad mix of settings fails while DI constructs
            // the service rather than at the first reservation.
            ValidateCapacityConfiguration(useCpuPool);
            LogCapacityMode(useCpuPool, dualScreenWeight);

            // Resolved only in cpu-pool mode; GetRequiredService throws if CpuPool is not
            // registered, so max-calls mode does not need it.
            var cpuPool = useCpuPool ? serviceProvider.GetRequiredService<CpuPool>() : null;
            _capacityPolicy = CreateCapacityPolicy(useCpuPool, cpuPool, dualScreenWeight);
        }

        //Note: This constructor is called by tests 
        private ContainerGatekeeper(
            TimeSpan maxTimeBeforeContainersAreExpectToBeVisible,
            TimeSpan intervallCheckingActualRunningContainers,
            ICloudpropertiesFilehandler cloudpropertiesHandler,
            IPodmanapiClient podmanApiClient,
            CpuPool cpuPool = null,
            bool useCpuPool = false)
        {
            // Unlike the DI constructor, this skips validation and mode logging, sets no logger,
            // fixes the dual weight at 2 and lets the caller pick both timings.
            _instanceCounter++;
            MaxSimultaneousCalls = cloudpropertiesHandler.AzMachineProfileMaxCalls();
            _podmanApiClient = podmanApiClient;
            _maxTimeBeforeReservedContainersAreExpectToBeVisibleInPodman = maxTimeBeforeContainersAreExpectToBeVisible;
            _intervalCheckingActualRunningContainers = intervallCheckingActualRunningContainers;
            _capacityPolicy = CreateCapacityPolicy(useCpuPool, cpuPool, 2f);
        }

        public static ContainerGatekeeper ContainerGatekeeperOverriddenForTests(
                            TimeSpan maxTimeBeforeExpectedToBeVisible,
                            TimeSpan intervallCheckingActualRunningContainers,
                            ICloudpropertiesFilehandler cloudpropertiesHandler,
                            IPodmanapiClient podmanapiClient,
                            CpuPool cpuPool = null,
                            bool useCpuPool = false)
        {
            return new ContainerGatekeeper(maxTimeBeforeExpectedToBeVisible, intervallCheckingActualRunningContainers, cloudpropertiesHandler, podmanapiClient, cpuPool, useCpuPool);
        }

        /// <summary>
        /// Reserves capacity and records it in one locked step, so two callers cannot both take the
        /// last slot. On false, reservation is null when the duplicate check fails; otherwise it is
        /// whatever the policy returned.
        /// </summary>
        public bool TryReserveContainer(string requestedInstanceId, bool isDual, out ContainerReservation reservation)
        {
            lock (_runningContainersLock)
            {
                if (!_capacityPolicy.TryReserve(requestedInstanceId, isDual, out reservation))
                {
                    return false;
                }

                // Checks the id on the reservation the policy returned, not the requested id,
                // since that is the id the cache is keyed on.
                if (IsDuplicate(reservation.InstanceId, requestedInstanceId))
                {
                    // The policy has already counted this reservation, so it must be given back,
                    // or a rejected duplicate would still use capacity.
                    _capacityPolicy.Release(reservation);
                    reservation = null;
                    return false;
                }

                // Stamps the reservation time and the deadline by which podman must report the
                // container.
                _containerCache.Add(new MediacontainerInfo(reservation, _maxTimeBeforeReservedContainersAreExpectToBeVisibleInPodman));
                return true;
            }
        }

        /// <summary>
        /// Thread-safe: 
        /// Check if there is available capacity to start a react-native container, without risking it is taken while executing commands after this method completes
        /// </summary>
        public bool CheckCapacityConcurrent(bool dual)
        {
            lock (_runningContainersLock)
            {
                // Only reads capacity; a later TryReserveContainer can still fail if another
                // caller reserves first.
                return _capacityPolicy.HasCapacity(dual);
            }
        }

        private bool IsDuplicate(string reservedInstanceId, string requestedInstanceId)
        {
            // Linear scan over the cache; must run inside the lock, as TryReserveContainer does.
            var existing = _containerCache.Where(c => c.InstanceId == reservedInstanceId).FirstOrDefault();
            if (existing != null)
            {
                _logger.JalviviaWarning(
                    $@"Duplicate container reservation rejected.
RequestedInstanceId:'{requestedInstanceId}', ReservedInstanceId:'{reservedInstanceId}',
ExistingInstanceId:'{existing.InstanceId}', ExistingReservedAgo:'{DatetimeStringHelper.TimeagoCompact(existing.TimeReserved, true)}',
InstanceCounter:{_instanceCounter}."
                );
                return true;
            }
            return false;
        }

        public bool IsRunning { get; private set; }

        /// <summary>
        /// Refreshes until the host stops. A failed refresh is logged and the loop goes on. When
        /// stopping, Task.Delay throws on the token, the outer catch takes it without logging, and
        /// IsRunning goes back to false.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            IsRunning = true;
            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    try
                    {
                        await RefreshWithInfoFromActualRunningContainers();
                    }
                    catch (Exception ex)
                    {
                        if (!stoppingToken.IsCancellationRequested)
                        {
                            _logger.JalviviaWarning(
                                ex,
                                $"Failed with '{ex.Message}' when trying to refresh internal cache with info from podman api. InstanceCounter:{_instanceCounter}."
                                );
                        }
                    }
                    await Task.Delay(_intervalCheckingActualRunningContainers, stoppingToken);
                }

            }
            catch (Exception ex)
            {
                if (!stoppingToken.IsCancellationRequested)
                {
                    _logger.JalviviaError(
                        ex,
                        $"Failed fatally with '{ex.Message}'. InstanceCounter:{_instanceCounter}."
                        );
                }
            }
            IsRunning = false;
        }

        private async Task RefreshWithInfoFromActualRunningContainers()
        {
            // A null reply is treated as no running containers; at most 25 are fetched per
            // refresh.
            var containers = (await _podmanApiClient.GetRunningMediaContainers(maxToFetch: 25)) ?? new();
            List<MediacontainerInfo> watchedContainers;
            lock (_runningContainersLock)
            {
                // Works on a copy so the lock is not held while comparing against podman's list.
                watchedContainers = _containerCache.ToList();
            }

            var containersToAdd = new List<MediacontainerInfo>();
            var containersToRemove = new List<MediacontainerInfo>();

            foreach (var container in containers)
            {
                // The container's first name with every slash removed is used as its instance id,
                // e.g. "/abc" becomes "abc".
                string instanceId = container.Names[0].Replace("/", "");
                bool alreadyInCache = watchedContainers.Where(c => c.InstanceId == instanceId).Any();
                if (alreadyInCache == false)
                {
                    // A running container with no cache entry, such as one started before this
                    // process, gets a reservation from the policy so it counts against capacity.
                    var reservation = _capacityPolicy.CreateReservationFromObservedContainer(instanceId);
                    containersToAdd.Add(new MediacontainerInfo(reservation, _maxTimeBeforeReservedContainersAreExpectToBeVisibleInPodman));
                }
            }

            // With a 3 second window, an entry reserved at 12:00:00 becomes eligible after
            // 12:00:03; it is removed only if podman does not list it at that refresh.
            var reservedMaxTimePassed = watchedContainers.Where(c => DateTime.UtcNow > c.MaxTimeBeforeExpectedToBeVisible).ToList();
            foreach (var reserved in reservedMaxTimePassed)
            {
                bool alreadyInCache = containers.Where(c => c.Names[0].Replace("/", "") == reserved.InstanceId).Any();
                if (alreadyInCache == false)
                {
                    // Capacity is given back before the entry leaves the cache, and both happen
                    // only for entries missing from podman.
                    _capacityPolicy.Release(reserved.Reservation);
                    containersToRemove.Add(reserved);
                }
            }

            bool containersChanged = containersToAdd.Any() || containersToRemove.Any();
            if (containersChanged)
            {
                try
                {
                    // Changes are applied to the live list, not the copy, so reservations made
                    // during the podman call are kept.
                    lock (_runningContainersLock)
                    {
                        foreach (MediacontainerInfo container in containersToAdd)
                        {
                            _containerCache.Add(container);
                        }

                        foreach (MediacontainerInfo container in containersToRemove)
                        {
                            _containerCache.Remove(container);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.JalviviaWarning(
                        $"Failed with {ex.Message} when trying to update cached list of containers with actual running containers." +
                        $" Had {containersToAdd.Count} new to add, and {containersToRemove.Count} to remove."
                        );
                }
            }
        }

        /// <summary>
        /// Output details about our internal representation of how many react-native containers are currently being managed, at what weight.
        /// </summary>
        public string GetCapacityDetails(bool orderByTimeCreated = true)
        {
            List<MediacontainerInfo> result;
            lock (_runningContainersLock)
            {
                result = _containerCache.ToList();
            }
            // The usage figure is the number of cached entries, not their summed weights.
            var capacityDetails =
                $@"----------------
CAPACITY DETAILS
----------------
Currently using {result.Count} media container capacity of a max capacity of {MaxSimultaneousCalls}.
InstanceCounter:{_instanceCounter}.
MEDIA CONTAINERS RUNNING RIGHT NOW:
";
            var runningContainerCount = 1;
            List<MediacontainerInfo> listToIterateOver;
            if (orderByTimeCreated)
            {
                // Newest reservation first; otherwise sorted by instance id.
                listToIterateOver = result.OrderByDescending(c => c.TimeReserved).ToList();
            }
            else
            {
                listToIterateOver = result.OrderBy(c => c.InstanceId).ToList();
            }

            foreach (var c in listToIterateOver)
            {
                capacityDetails +=
                $" - ({runningContainerCount}) {c.InstanceId}" +
                $" - StartedTimeAgo:{DatetimeStringHelper.TimeagoCompact(c.TimeReserved, true)}" +
                $"{Environment.NewLine}";
                runningContainerCount++;
            }
            return capacityDetails;
        }

        private IContainerCapacityPolicy CreateCapacityPolicy(bool useCpuPool, CpuPool cpuPool, float dualScreenWeight)
        {
            if (useCpuPool)
            {
                return new CpuPoolCapacityPolicy(cpuPool);
            }

            // Passes the live cache, so this policy sees the same entries the gatekeeper adds and
            // removes.
            return new MaxCallsCapacityPolicy(MaxSimultaneousCalls, dualScreenWeight, _containerCache);
        }

        private void ValidateCapacityConfiguration(bool useCpuPool)
        {
            // Cpu-pool mode requires MAX_CALLS to be 0; any other value logs an error and throws.
            if (useCpuPool && MaxSimultaneousCalls != 0)
            {
                var message = $"Invalid capacity configuration. {ConfigurationEnvironmentvariablename.USE_CPU_POOL}=true requires MAX_CALLS to be 0, but actual value is {MaxSimultaneousCalls}.";
                _logger.JalviviaError(message);
                throw new InvalidOperationException(message);
            }
        }

        private void LogCapacityMode(bool useCpuPool, float dualScreenWeight)
        {
            if (useCpuPool)
            {
                _logger.JalviviaInformation($"Container capacity mode: cpu-pool.");
                return;
            }

            _logger.JalviviaInformation($"Container capacity mode: max-calls. MaxSimultaneousCalls={MaxSimultaneousCalls}, DualScreenWeight={dualScreenWeight}.");
        }

        internal class MediacontainerInfo
        {
            /// <summary>
            /// Both times are UTC; the deadline is the reservation time plus the given window, e.g.
            /// 10:00:00 plus 3 seconds gives 10:00:03.
            /// </summary>
            public MediacontainerInfo(ContainerReservation reservation, TimeSpan maxTimeBeforeExpectedToBeVisible)
            {
                Reservation = reservation;
                TimeReserved = DateTime.UtcNow;
                MaxTimeBeforeExpectedToBeVisible = TimeReserved.Add(maxTimeBeforeExpectedToBeVisible);
            }
            public DateTime TimeReserved { get; }
            public DateTime MaxTimeBeforeExpectedToBeVisible { get; }
            public string InstanceId => Reservation.InstanceId;
            public float Weight => Reservation.Weight;
            public CpuAllocation Alloc => Reservation.Alloc;
            public ContainerReservation Reservation { get; }
        }
    }

}
