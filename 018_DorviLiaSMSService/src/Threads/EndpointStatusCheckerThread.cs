/*
 * On each worker pass, collects health status for codecs and Webex room devices and records it as
 * status data. The pass builds a queue from both configured endpoint lists and drops endpoints
 * that failed recently. It then polls codecs directly on a pool of parallel workers, and Webex
 * devices one at a time through their own status manager, holding a per-device lock and pausing
 * between calls. Each non-null result becomes six status records via SaveStatusDataValues. The
 * instance registers itself with the restart service, whose restart flag and cancellation token
 * end every stage early.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Appliance.Core.Library.StatusUpdating;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.Models;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace DorviLia.SMS.Service.Threads
{
    internal class EndpointStatusCheckerThread : RunAsThread, ICriticalService
    {
        /// <summary>
        /// Passed to the base constructor as the interval argument, together with the thread name.
        /// </summary>
        private const int ThreadIntervalSeconds = 600;
        private readonly ILogger<EndpointStatusCheckerThread> _logger;
        private readonly ApplicationSettings _appSettings;
        private readonly IEndpointStatusManagerFactory _endpointStatusManagerFactory;
        private readonly RequestRestartService _requestRestartService;
        private readonly IEndpointStateHelper _endpointStateHelper;
        private readonly IMiniProfiler _joinMiniProfiler;
        private readonly StatusDataManager _statusDataManager;
        /// <summary>
        /// Shared per-device lock set; each Webex status call holds the lock for that device's
        /// WebexDeviceId while it runs.
        /// </summary>
        private readonly WebexDeviceLocks _webexDeviceLocks;
        public bool IsRunning => IsWorkerloopRunning;

        /// <summary>
        /// True until the first pass completes, so that pass checks every Webex device and later
        /// passes check a random sample of up to 200. It is cleared only at the end of the try
        /// block, so a cancelled pass leaves it true and the next pass is full again.
        /// </summary>
        private bool _fullRunRequired = true;

        public EndpointStatusCheckerThread(
            ILogger<EndpointStatusCheckerThread> logger,
            ApplicationSettings appSettings,
            IEndpointStatusManagerFactory endpointStatusManagerFactory,
            RequestRestartService requestRestartService,
            IEndpointStateHelper endpointStateHelper,
            IMiniProfiler joinMiniProfiler,
            StatusDataManager statusDataManager,
            WebexDeviceLocks webexDeviceLocks
        )
            : base(logger, $"EndpointStatusCheckerThread", ThreadIntervalSeconds)
        {
            _logger = logger;
            _appSettings = appSettings;
            _endpointStatusManagerFactory = endpointStatusManagerFactory;
            _requestRestartService = requestRestartService;
            _endpointStateHelper = endpointStateHelper;
            _joinMiniProfiler = joinMiniProfiler;
            _statusDataManager = statusDataManager;
            _webexDeviceLocks = webexDeviceLocks;

            // Registers this instance as a critical service as soon as it is built, so the restart
            // service can read IsRunning.
            _requestRestartService.RegisterCriticalService(this);
        }

        /// <summary>
        /// Adds entries from _appSettings.endpoints first, then from endpointsWithoutCalendar.
        /// Nothing removes duplicates, so hardware listed under both is queued twice.
        /// </summary>
        internal List<EndpointHardware> GetWorkQueue()
        {
            var workQueue = new List<EndpointHardware>();

            EnqueueEndpoints(_appSettings.endpoints, workQueue);
            EnqueueEndpoints(_appSettings.endpointsWithoutCalendar, workQueue);

            return workQueue;
        }

        private static void EnqueueEndpoints(List<Endpoint> endpoints, List<EndpointHardware> workQueue)
        {
            foreach (var endpoint in endpoints)
            {
                // Only codec and Webex room device entries are queued; other hardware types are
                // never status-checked here.
                foreach (var bookableSystem in endpoint.VideoSystems.Where(e => e.EndpointType == EndpointType.Codec || e.EndpointType == EndpointType.WebexRoomDevice))
                {
                    workQueue.Add(bookableSystem);
                }
            }
        }

        /// <summary>
        /// If the endpoint hasn't want seen as online then don't check endpoint status again in an attempt to prevent the service spending too many of it's worker loops timing out and failing.
        /// </summary>
        /// <param name="videoSystems"></param>
        /// <returns></returns>
        internal List<EndpointHardware> RemoveEndpointsNotSeenRecently(List<EndpointHardware> videoSystems)
        {
            var filteredVideoSystems = new List<EndpointHardware>();
            // The PauseEndpointStatusChecker setting is the look-back window passed to
            // WasUnreachableRecently; the helper decides what counts as recent.
            var endpointStatusCheckerIntervalSeconds = _appSettings.AdvancedSettings.PauseEndpointStatusChecker;
            foreach (var videoSystem in videoSystems)
            {
                // Skipped endpoints are only logged and left out of the result; kept endpoints
                // keep their input order.
                if (_endpointStateHelper.WasUnreachableRecently(videoSystem, endpointStatusCheckerIntervalSeconds))
                {
                    var lastConnectionDateTime = _endpointStateHelper.GetLastConnectionDateTime(videoSystem);
                    // When the helper has a last connection time, the log includes it in
                    // round-trip ISO 8601 form.
                    if (lastConnectionDateTime.HasValue)
                    {
                        _logger.JalviviaDebug($"Temporarily not checking endpoint {videoSystem.SystemIPAddress} as the connection failed {lastConnectionDateTime?.ToString("o")}");
                    } 
                    else
                    {
                        _logger.JalviviaDebug($"Temporarily not checking endpoint {videoSystem.SystemIPAddress} as the connection failed");
                    }
                }
                else
                {
                    filteredVideoSystems.Add(videoSystem);
                }
            }

            return filteredVideoSystems;
        }

        public override void WorkerLoop()
        {
            // Returns before the profiler starts, so nothing is checked in emulate mode or once a
            // restart is pending.
            if (_requestRestartService.IsRestartRequested || _appSettings.emulateMode)
            {
                return;
            }

            try
            {
                _joinMiniProfiler.Start(ThreadName);

                using (_joinMiniProfiler.Step($"WorkerLoop"))
                {
                    var workQueue = GetWorkQueue();
                    workQueue = RemoveEndpointsNotSeenRecently(workQueue);

                    // Codecs need a non-empty IP address because they are contacted directly;
                    // Webex devices are kept whatever their address.
                    var codecs = workQueue.Where(e => e.EndpointType == EndpointType.Codec && !string.IsNullOrEmpty(e.SystemIPAddress)).ToList();
                    var webexEndpoints = workQueue.Where(e => e.EndpointType == EndpointType.WebexRoomDevice).ToList();

                    //use random set to get different order each time, if we are not performing a full run
                    if (!_fullRunRequired)
                    {
                        // Example: with 750 Webex devices, each pass after the first full one
                        // checks a fresh random 200. Devices are therefore reached by chance over
                        // several passes, not by a fixed rotation.
                        webexEndpoints =
                            webexEndpoints
                            .OrderBy(x => Guid.NewGuid())
                            //only do 200 endpoints in one go, so it doesn't take too long
                            .Take(200)
                            .ToList();
                    }

                    // Types are taken from the whole filtered queue before the 200-device sample.
                    // A codec without an IP address still adds the Codec type, so a manager can be
                    // initialised for a type whose list ends up empty. InitialiseManagers is
                    // awaited synchronously before any check starts.
                    var systemTypes = workQueue.Select(e => e.EndpointType).Distinct().ToList();

                    //get auth tokens if not already got.
                    _endpointStatusManagerFactory.InitialiseManagers(systemTypes, _requestRestartService.CancellationToken).GetAwaiter().GetResult();

                    using (_joinMiniProfiler.Step($"Checking Endpoints Directly"))
                    {
                        // Codecs finish before any Webex call starts, because
                        // CheckEndpointsDirectly returns only after every parallel worker has
                        // drained the queue.
                        CheckEndpointsDirectly(codecs);
                    }

                    using (_joinMiniProfiler.Step($"Checking Endpoints with Webex API"))
                    {
                        CheckWebexEndpoints(webexEndpoints);
                    }
                }

                // Reached only when both stages return without throwing.
                _fullRunRequired = false;
            }
            catch (OperationCanceledException) when (_requestRestartService.CancellationToken.IsCancellationRequested)
            {
                // Only cancellations raised after the restart token has fired are caught here; any
                // other exception leaves WorkerLoop.
                return;
            }

            _joinMiniProfiler.Stop();
        }

        private void CheckEndpointsDirectly(List<EndpointHardware> videoSystems)
        {
            if (videoSystems.Count == 0) 
            {
                return;
            }

            //worker queue of endpoints to check
            var endpointsQueue = new ConcurrentQueue<EndpointHardware>(videoSystems);

            // All parallel workers below share this one codec status manager.
            var statusManager = _endpointStatusManagerFactory.GetEndpointStatusManager(EndpointType.Codec);

            //not async to avoid holding huge numbers of ports open
            var threadCount = _appSettings.AdvancedSettings.StatusCheckerThreads;
            // Starts StatusCheckerThreads workers that each pull from the shared ConcurrentQueue
            // until it is empty, so each codec is taken once per pass. Example: 40 codecs and 8
            // workers gives about five each, with faster workers taking more. A setting of 0 runs
            // no iterations, so nothing is checked.
            Parallel.For(0, threadCount, i =>
            {
                while (endpointsQueue.TryDequeue(out var endpoint))
                {
                    // This check comes after the dequeue, so a restart drops the endpoint just
                    // taken. Each worker stops on its own when it sees the flag.
                    if (_requestRestartService.IsRestartRequested) 
                    { 
                        break; 
                    }
                    
                    try
                    {
                        EndpointStatusCheckResults? statusCheckResults;
                        using (_joinMiniProfiler.Step("Getting and Saving Endpoint Status Values"))
                        {
                            // Blocks this worker on the async call, keeping one request in flight
                            // per worker.
                            statusCheckResults = statusManager.UpdateStatusValues(endpoint, _requestRestartService.CancellationToken).GetAwaiter().GetResult();
                        }

                        // A null result skips saving and logging for this endpoint.
                        if (statusCheckResults == null)
                        {
                            continue;
                        }

                        SaveStatusDataValues(endpoint, statusCheckResults);

                        if (statusCheckResults.ConnectionOK && statusCheckResults.AuthorisationOK)
                        {
                            // The count includes only status values with non-empty text.
                            _logger.JalviviaDebug($"Getting endpoint status values for {endpoint.SystemIPAddress} got {statusCheckResults.StatusValues.Count(v => !string.IsNullOrEmpty(v.Value))} values");
                        }
                        else
                        {
                            _logger.JalviviaWarning($"Could not collect endpoint status values for {endpoint.SystemIPAddress}. Connection OK: {statusCheckResults.ConnectionOK} Authorisation OK: {statusCheckResults.AuthorisationOK}");
                        }
                    }
                    catch (OperationCanceledException) when (_requestRestartService.CancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is logged and the endpoint is marked offline. A
                        // failure while marking is ignored so the worker keeps draining the queue.
                        _logger.JalviviaError(ex, $"Getting endpoint status values for {endpoint.SystemIPAddress} failed with error {ex.Message}");

                        try
                        {
                            _endpointStateHelper.MarkEndpointOffline(endpoint);
                        }
                        catch { }
                    }
                }
            });
        }

        private void CheckWebexEndpoints(List<EndpointHardware> videoSystems)
        {
            if (videoSystems.Count == 0) 
            {
                return;
            }

            // Fixed 400 ms pause after each saved result; for 200 sampled devices, the pauses
            // alone add about 80 seconds to a pass.
            var sleepTimeMilliseconds = 400;
            var statusManager = _endpointStatusManagerFactory.GetEndpointStatusManager(EndpointType.WebexRoomDevice);

            var stopWatch = new Stopwatch();
            stopWatch.Start();

            foreach (var endpoint in videoSystems)
            {
                if (_requestRestartService.IsRestartRequested) 
                { 
                    break; 
                }

                try
                {
                    EndpointStatusCheckResults? statusCheckResults;
                    // The device lock, which also receives the restart token, is held only around
                    // the status call and released before saving.
                    using (_webexDeviceLocks.Acquire(endpoint.WebexDeviceId, _requestRestartService.CancellationToken))
                    {
                        using (_joinMiniProfiler.Step("Getting and Saving Endpoint Status Values"))
                        {
                            statusCheckResults = statusManager.UpdateStatusValues(endpoint, _requestRestartService.CancellationToken).GetAwaiter().GetResult();
                        }
                    }
                    
                    // A null result moves straight to the next device and skips the pause.
                    if (statusCheckResults == null)
                    {
                        continue;
                    }

                    SaveStatusDataValues(endpoint, statusCheckResults);

                    if (statusCheckResults.ConnectionOK && statusCheckResults.AuthorisationOK)
                    {
                        _logger.JalviviaDebug($"Getting endpoint status values for {endpoint.SystemIPAddress} got {statusCheckResults.StatusValues.Count(v => !string.IsNullOrEmpty(v.Value))} values");
                    }
                    else
                    {
                        _logger.JalviviaWarning($"Could not collect endpoint status values for {endpoint.SystemIPAddress}. Connection OK: {statusCheckResults.ConnectionOK} Authorisation OK: {statusCheckResults.AuthorisationOK}");
                    }

                    // Exceptions and null results jump past this pause, so only completed checks
                    // are spaced out.
                    Thread.Sleep(sleepTimeMilliseconds);
                }
                catch (OperationCanceledException) when (_requestRestartService.CancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Unlike the codec path, this logs a warning, and a failed offline save is
                    // logged rather than ignored.
                    _logger.JalviviaWarning(ex, $"Getting endpoint status values for {endpoint.SystemIPAddress} failed with error {ex.Message}");

                    try
                    {
                        _endpointStateHelper.MarkEndpointOffline(endpoint);
                    }
                    catch (Exception exception)
                    {
                        _logger.JalviviaWarning(exception, $"Failed to save offline Endpoint status to database");
                    }
                }
            }

            stopWatch.Stop();
            // Reports the size of the input list even when a restart ends the loop early; the
            // elapsed time is formatted as minutes:seconds.hundredths.
            _logger.JalviviaInformation($"{videoSystems.Count} Endpoints Checked with Webex API in: {stopWatch.Elapsed:mm\\:ss\\.ff} (mins:seconds)");
        }

        /// <summary>
        /// Turns one check result into six records keyed by VideoSystemId and sends them in a
        /// single UpdateStatus call.
        /// </summary>
        private void SaveStatusDataValues(EndpointHardware endpoint, EndpointStatusCheckResults statusCheckResults)
        {
            var statusDataList = new List<StatusData>
            {
                new()
                {
                    // Booleans are stored as lowercase "true" or "false". TLS verify takes the
                    // first status value keyed TlsVerifyOn and falls back to "false" when its
                    // value is null. The last three flags are inverted: any diagnostic message of
                    // the named type stores "false", otherwise "true". Types are compared after
                    // lowering, so a "CameraStatus" message sets CameraSuccess to "false".
                    EventKey = endpoint.VideoSystemId,
                    EventType = EndpointHealthCheckKeys.ConnectivitySuccess,
                    EventValue = statusCheckResults.ConnectionOK.ToString().ToLower(),
                },
                new()
                {
                    EventKey = endpoint.VideoSystemId,
                    EventType = EndpointHealthCheckKeys.AuthorisationSuccess,
                    EventValue = statusCheckResults.AuthorisationOK.ToString().ToLower(),
                },
                new()
                {
                    EventKey = endpoint.VideoSystemId,
                    EventType = EndpointHealthCheckKeys.TlsVerifyOn,
                    EventValue = statusCheckResults.StatusValues.FirstOrDefault(v => v.Key == EndpointStatusKeys.TlsVerifyOn).Value ?? "false",
                },
                new()
                {
                    EventKey = endpoint.VideoSystemId,
                    EventType = EndpointHealthCheckKeys.HttpFeedbackSuccess,
                    EventValue = statusCheckResults.DiagnosticMessages.Any(v => v.Type.ToLower() == "httpfeedbackfailed") ? "false" : "true",
                },
                new()
                {
                    EventKey = endpoint.VideoSystemId,
                    EventType = EndpointHealthCheckKeys.CameraSuccess,
                    EventValue = statusCheckResults.DiagnosticMessages.Any(v => v.Type.ToLower() == "camerastatus") ? "false" : "true",
                },
                new()
                {
                    EventKey = endpoint.VideoSystemId,
                    EventType = EndpointHealthCheckKeys.ProvisioningSuccess,
                    EventValue = statusCheckResults.DiagnosticMessages.Any(v => v.Type.ToLower() == "provisioningstatus") ? "false" : "true",
                },
            };

            _statusDataManager.UpdateStatus(statusDataList);
        }
    }
}
