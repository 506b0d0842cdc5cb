/*
 * Pushes configuration to reachable video endpoints on each run: a TLS verify setting, a phonebook
 * URL, and a set of macros that are each pushed or removed according to the endpoint's macro
 * flags. WorkerLoop gathers the Cisco endpoints that have an IP address and all WebexTeams
 * endpoints, keeps those the state helper reports as connected, and places them in a concurrent
 * queue that four parallel workers drain. For each macro, the content last recorded in the
 * endpoint's status values is compared with the wanted macro, and a success is written back
 * through the status repository, so the stored status decides what the next run does. A restart
 * request stops new work at the start of a run and between endpoints, and a cancellation on its
 * token ends a worker. The thread registers itself as a critical service with the restart service
 * when it is constructed.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.EndpointMacros;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Service.Threads
{
    /// <summary>
    /// Runs under RunAsThread and passes it the interval constant; IsRunning, required by
    /// ICriticalService, reports the base class's worker loop flag.
    /// </summary>
    internal class EndpointSettingsPusherThread : RunAsThread, ICriticalService
    {
        /// <summary>
        /// Passed to the base constructor as the run interval; 600 seconds is ten minutes.
        /// </summary>
        const int ThreadIntervalSeconds = 600;
        private readonly ILogger<EndpointSettingsPusherThread> _logger;
        private readonly ApplicationSettings _appSettings;

        private readonly IEndpointConfigPusherManagerFactory _endpointConfigPusherManagerFactory;
        private readonly RequestRestartService _requestRestartService;
        private readonly IEndpointStatusRepository _endpointStatusRepository;
        private readonly IEndpointStateHelper _endpointStateHelper;
        private readonly IMacroFactory _macroFactory;
        private readonly IMiniProfiler _joinMiniProfiler;
        private readonly WebexCommandWrapper _webexCommandWrapper;
        /// <summary>
        /// Gives per-device lock scopes keyed by WebexDeviceId, so two workers never handle the
        /// same Webex device at once.
        /// </summary>
        private readonly WebexDeviceLocks _webexDeviceLocks;

        public bool IsRunning => this.IsWorkerloopRunning;

        public EndpointSettingsPusherThread(ILogger<EndpointSettingsPusherThread> logger, ApplicationSettings appsettings, IEndpointConfigPusherManagerFactory endpointConfigPusherManagerFactory, RequestRestartService requestRestartService, IEndpointStatusRepository endpointStatusRepository, IEndpointStateHelper endpointStateHelper, IMacroFactory macroFactory, IMiniProfiler joinMiniProfiler, WebexCommandWrapper webexCommandWrapper, WebexDeviceLocks webexDeviceLocks) : base(logger, "EndpointSettingsPusherThread", ThreadIntervalSeconds)
        {

            _logger = logger;
            _appSettings = appsettings;
            _endpointConfigPusherManagerFactory = endpointConfigPusherManagerFactory;
            _requestRestartService = requestRestartService;
            _endpointStatusRepository = endpointStatusRepository;
            _endpointStateHelper = endpointStateHelper;
            _macroFactory = macroFactory;
            _joinMiniProfiler = joinMiniProfiler;
            _webexCommandWrapper = webexCommandWrapper;
            _webexDeviceLocks = webexDeviceLocks;

            // Registration happens in the constructor, so the thread is known to the restart
            // service as soon as it is built.
            requestRestartService.RegisterCriticalService(this);
        }

        public override void WorkerLoop()
        {
            // Checked before any work, so no pushes begin once a restart has been requested.
            if (_requestRestartService.IsRestartRequested)
            {
                return;
            }

            // In emulate mode nothing is pushed at all.
            if (_appSettings.emulateMode) { return; }

            _joinMiniProfiler.Start(ThreadName);

            // Captured once before the workers start, so every endpoint in this run sees the same
            // flags.
            var pushTlsVerify = _appSettings.PushConfigTlsVerify;
            var pushPhonebook = _appSettings.PushConfigPhonebook;

            // Quick initial check, if no endpoints are defined, just return out
            var endpointsWithCalendar = _appSettings.endpoints;
            var endpointsWithoutCalendar = _appSettings.endpointsWithoutCalendar;
            if (endpointsWithCalendar.Count == 0 && endpointsWithoutCalendar.Count == 0)
            {
                return;
            }

            // A concurrent queue is needed because four workers dequeue at the same time; each
            // endpoint is taken by exactly one worker.
            var endpointsQueue = new System.Collections.Concurrent.ConcurrentQueue<EndpointHardware>();

            using (_joinMiniProfiler.Step(nameof(WorkerLoop)))
            {
                // Load up our queue of individual endpoints from all applicable endpoint classes
                EnqueueEndpoints(endpointsWithCalendar, endpointsQueue);
                EnqueueEndpoints(endpointsWithoutCalendar, endpointsQueue);

                // Four workers run whatever the queue length; with ten endpoints each worker keeps
                // taking the next one, so a slow endpoint holds one worker while the others drain
                // the rest. Parallel.For returns only after all four workers have finished.
                System.Threading.Tasks.Parallel.For(0, 4, i =>
                {
                    // TryDequeue returns false once the queue is empty, which ends that worker.
                    while (endpointsQueue.TryDequeue(out var videoSystem))
                    {
                        // Stops this worker between endpoints; any endpoints still queued are left
                        // for a later run.
                        if (_requestRestartService.IsRestartRequested)
                        {
                            break;
                        }
                        
                        // Every step for one endpoint sits inside this try, so a failure is logged
                        // and the worker moves on to the next endpoint. The lock scope below is
                        // null for non-Webex endpoints, which a using declaration accepts. It is
                        // held to the end of the try, covering all pushes for that device, and it
                        // receives the restart token, so a cancelled wait that throws
                        // OperationCanceledException ends the worker.
                        try
                        {
                            // Webex endpoints mutate shared per-device config cache in Pusher.
                            // Serialize by device key to avoid concurrent read/merge/write races.
                            using var webexLockScope = videoSystem.EndpointType == EndpointType.WebexTeams
                                ? _webexDeviceLocks.Acquire(videoSystem.WebexDeviceId, _requestRestartService.CancellationToken)
                                : null;

                            // The factory picks the push manager that matches this endpoint.
                            using (_joinMiniProfiler.Step("Pushing settings to endpoint"))
                            {
                                // load up the correct endpoint config pusher
                                var manager = _endpointConfigPusherManagerFactory.GetEndpointConfigPushManager(videoSystem);

                                // Check TLSVerify && IsTlsVerifyAlreadyOn
                                if (pushTlsVerify && _appSettings.PushConfigTlsVerifySetting != IsTlsVerifyAlreadyOn(videoSystem))
                                {
                                    // Reached only when TLS pushing is on and the wanted setting
                                    // differs from the recorded one. For example, a setting of
                                    // true with a stored "on" value skips the push. Either outcome
                                    // is only logged, and no TLS status value is written here.
                                    using (_joinMiniProfiler.Step("Pushing TLS Verify"))
                                    {
                                        if (manager.PushTlsVerify(videoSystem, _appSettings.PushConfigTlsVerifySetting, _requestRestartService.CancellationToken))
                                        {
                                            _logger.JalviviaDebug("Pushed TLS Verify to endpoint id " + videoSystem.VideoSystemId);
                                        }
                                        else
                                        {
                                            _logger.JalviviaDebug("Failed to push TLS Verify to endpoint id " + videoSystem.VideoSystemId);
                                        }  
                                    }
                                }

                                // Check Phonebook
                                if (pushPhonebook)
                                {
                                    // Unlike TLS and the macros, the phonebook is pushed on every
                                    // run while the option is enabled, with no comparison against
                                    // the endpoint's current state.
                                    using (_joinMiniProfiler.Step("Pushing Phonebook"))
                                    {
                                        // Handle phonebooks here
                                        if (manager.PushPhonebook(videoSystem, _appSettings.PushConfigPhonebookUrl, _requestRestartService.CancellationToken))
                                        {
                                            _logger.JalviviaDebug("Pushed phonebook to endpoint id " + videoSystem.VideoSystemId);
                                        }
                                        else
                                        {
                                            if (videoSystem.EndpointType != EndpointType.WebexTeams) // Web manager doesn't use phonebook and returns false always, don't log that as a warning
                                            {
                                                _logger.JalviviaDebug("Failed to push phonebook to endpoint id " + videoSystem.VideoSystemId);
                                            }
                                        }

                                    }
                                }

                                // Inroom Booking Macro
                                using (_joinMiniProfiler.StepIf("Pushing Macro: " + nameof(videoSystem.VideosystemMacros.InRoomBooking), 200))
                                {
                                    // Each macro call passes the endpoint's flag for that macro,
                                    // which chooses between push and remove, together with the
                                    // status key that records it and the macro built by the
                                    // factory.
                                    PushOrRemoveMacro(videoSystem.VideosystemMacros.InRoomBooking, EndpointStatusKeys.BookingMacro, _macroFactory.GetMacro(MacroType.InroomBooking), videoSystem, manager, _requestRestartService.CancellationToken);
                                }

                                // InRoom Join Macro
                                using (_joinMiniProfiler.StepIf("Pushing Macro: " + nameof(videoSystem.VideosystemMacros.AutoDial), 200))
                                {
                                    PushOrRemoveMacro(videoSystem.VideosystemMacros.AutoDial, EndpointStatusKeys.AutodialMacro, _macroFactory.GetMacro(MacroType.Autodial), videoSystem, manager, _requestRestartService.CancellationToken);
                                }

                                // Connect control Macro
                                using (_joinMiniProfiler.StepIf("Pushing Macro: " + nameof(videoSystem.VideosystemMacros.ConnectControl), 200))
                                {
                                    PushOrRemoveMacro(videoSystem.VideosystemMacros.ConnectControl, EndpointStatusKeys.ConnectControlMacro, _macroFactory.GetMacro(MacroType.ConnectControl), videoSystem, manager, _requestRestartService.CancellationToken);
                                }

                                // Join By ID Macro
                                using (_joinMiniProfiler.StepIf("Pushing Macro: Join By ID", 200))
                                {
                                    PushOrRemoveMacro(videoSystem.VideosystemMacros.JoinById, EndpointStatusKeys.JoinByIdMacro, _macroFactory.GetMacro(MacroType.JoinById), videoSystem, manager, _requestRestartService.CancellationToken);
                                }

                                // Join By ID Pwd Macro
                                using (_joinMiniProfiler.StepIf("Pushing Macro: Join By ID Pwd", 200))
                                {
                                    PushOrRemoveMacro(videoSystem.VideosystemMacros.JoinByIdPwd, EndpointStatusKeys.JoinByIdPwdMacro, _macroFactory.GetMacro(MacroType.JoinByIdPwd), videoSystem, manager, _requestRestartService.CancellationToken);
                                }

                                // Dual Screens Macro
                                using (_joinMiniProfiler.StepIf("Pushing Macro: Dual Screens", 200))
                                {
                                    // The ScreenMirroring flag controls the dual screens macro.
                                    PushOrRemoveMacro(videoSystem.VideosystemMacros.ScreenMirroring, EndpointStatusKeys.DualScreensMacro, _macroFactory.GetMacro(MacroType.DualScreens), videoSystem, manager, _requestRestartService.CancellationToken);
                                }

                                // Go Macro
                                using (_joinMiniProfiler.StepIf("Pushing Macro: Go", 200))
                                {
                                    PushOrRemoveMacro(videoSystem.VideosystemMacros.GoMacro, EndpointStatusKeys.GoMacro, _macroFactory.GetMacro(MacroType.Go), videoSystem, manager, _requestRestartService.CancellationToken);
                                }
                            }
                        }
                        catch (OperationCanceledException) when (_requestRestartService.CancellationToken.IsCancellationRequested)
                        {
                            // The when filter catches only cancellations on the restart token; any
                            // other OperationCanceledException reaches the general catch and is
                            // logged. Break ends only this worker, and the others stop when they
                            // see the restart flag or their own cancellation.
                            break; // Restart requested, stop pushing settings
                        }
                        catch (Exception ex)
                        {
                            // log push failed
                            _logger.JalviviaError(ex, "Pushing config values for " + videoSystem.SystemIPAddress + " failed with error " + ex.Message);
                        }
                    }
                });
            }

            // Runs after Parallel.For has returned, so the profile covers every push made in this
            // run.
            _joinMiniProfiler.Stop();
        }

        /// <summary>
        /// Cisco endpoints without an IP address and all other endpoint types except WebexTeams are
        /// skipped. Connectivity is checked when an endpoint is queued, not when a worker reaches
        /// it.
        /// </summary>
        private void EnqueueEndpoints(List<Endpoint> endpoints, System.Collections.Concurrent.ConcurrentQueue<EndpointHardware> endpointsQueue)
        {
            foreach (var endpoint in endpoints)
            {
                foreach (var videoSystem in endpoint.VideoSystems.Where(e => (e.EndpointType == EndpointType.Cisco && !string.IsNullOrEmpty(e.SystemIPAddress)) || (e.EndpointType == EndpointType.WebexTeams)))
                {
                    // Check if endpoint is online or not
                    var connectivityState = _endpointStateHelper.GetEndpointConnectivityState(videoSystem);
                    // Only the Connected state counts; every other state causes the endpoint to be
                    // logged and skipped for this run.
                    var isOnline = connectivityState == EndpointConnectivityState.Connected;
                    if (!isOnline)
                    {
                        _logger.JalviviaDebug($"Won't push settings to endpoint {videoSystem.VideoSystemId} as we can't currently connect");
                        continue;
                    }
                    endpointsQueue.Enqueue(videoSystem);
                }
            }
        }
        /// <summary>
        /// When push is true, the stored content is compared through the manager and the macro is
        /// pushed only if it changed; a successful push is recorded, while a failed push leaves the
        /// stored status as it was, so the next run compares again. When push is false, any status
        /// value under the key means the macro was pushed earlier and must be removed.
        /// </summary>
        private void PushOrRemoveMacro(bool push, string endpointStatusKey, IEndpointMacro endpointMacro, EndpointHardware videoSystem, IEndpointSettingsPushManager manager, CancellationToken cancellationToken = default)
        {
            if (push)
            {
                // check if current state matches, if not make the change and find endpoint id and then report the follow Endpoint Status Keys
                var currentMacroContents = GetCurrentlyPushedMacro(videoSystem, endpointMacro);
                // currentMacroContents is an empty string when nothing readable is recorded for
                // this macro, so the manager compares against no content.
                var macroChanged = manager.MacroChanged(endpointMacro, currentMacroContents, videoSystem);
                if (macroChanged)
                {
                    // change it
                    var macroPushed = manager.PushMacro(endpointMacro, videoSystem, cancellationToken);
                    if (macroPushed)
                    {
                        // Recorded only after a successful push, so the next comparison sees the
                        // new content.
                        SetMacroStatusValue(endpointMacro, endpointStatusKey, videoSystem);
                        _logger.JalviviaDebug("Changed(pushed or removed): " + endpointMacro.MacroName + " macro to endpoint id " + videoSystem.VideoSystemId);
                    }
                    else
                    {
                        _logger.JalviviaDebug("Failed to push " + endpointMacro.MacroName + " macro to endpoint id " + videoSystem.VideoSystemId);
                    }
                }
            }
            else
            {
                // make sure the macro isn't on the endpoint
                // check if there is a macro status value tag
                var macroPushed = _endpointStateHelper.GetStatusValues(videoSystem, endpointStatusKey).Any();
                // With no recorded value, no remove call is made, because nothing is known to have
                // been pushed.
                if (macroPushed)
                {
                    var macroRemoved = manager.RemoveMacro(endpointMacro, videoSystem, cancellationToken);
                    if (macroRemoved)
                    {
                        // The status is deleted only after a successful removal; a failed removal
                        // keeps the key, so the next run tries the removal again.
                        _endpointStatusRepository.RemoveStatusValue(videoSystem.VideoSystemId, endpointStatusKey);
                        _logger.JalviviaDebug("Removed " + endpointMacro.MacroName + " macro from endpoint id " + videoSystem.VideoSystemId);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the macro content again from the appliance IP, the endpoint's macro settings and
        /// the SIP B2B user agent flag for its room, rather than taking it from PushMacro. The
        /// result is stored as JSON with Name and Content, the shape GetCurrentlyPushedMacro reads
        /// back.
        /// </summary>
        private void SetMacroStatusValue(IEndpointMacro endpointMacro, string endpointStatusKey, EndpointHardware endpoint)
        {
            var macroContents = endpointMacro.GetMacro(_appSettings.ApplianceIpAddress, endpoint.VideosystemMacros, _appSettings.AdvancedSettings.IsSipB2BUserAgentEnabled(endpoint.RoomAddress, endpoint.VideosystemMacros.SipB2BUserAgent));
            var macroContentJson = Newtonsoft.Json.JsonConvert.SerializeObject(new CiscoEndpointMacro() { Name = endpointMacro.MacroName, Content = macroContents });
            var updateData = new Dictionary<string, string>
            {
                { endpointStatusKey, macroContentJson }
            };

            // Writes only this one key for the endpoint.
            _endpointStatusRepository.UpdateStatusValues(endpoint.VideoSystemId, updateData);
        }

        /// <summary>
        /// Reads the first status value under the macro's StatusValueKey and returns its Content
        /// only when it deserializes and its Name equals the macro's name. No values, a name
        /// mismatch, or any exception, such as bad JSON or a null entry, all give an empty string.
        /// </summary>
        private string GetCurrentlyPushedMacro(EndpointHardware videoSystem, IEndpointMacro macro)
        {
            var contentStatusValues = _endpointStateHelper.GetStatusValues(videoSystem, macro.StatusValueKey);
            if (contentStatusValues.Count > 0)
            {
                try
                {
                    var entry = Newtonsoft.Json.JsonConvert.DeserializeObject<CiscoEndpointMacro>(contentStatusValues.First().StatusValue);
                    if (entry.Name == macro.MacroName)
                    {
                        return entry.Content;
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
                catch
                {
                    return string.Empty;
                }
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns true when one status value under the TLS key equals "on" in any letter case, so
        /// "ON" counts. SingleOrDefault throws if more than one value matches, and that exception
        /// reaches the worker's general catch and is logged.
        /// </summary>
        private bool IsTlsVerifyAlreadyOn(EndpointHardware videoSystem)
        {
            var statusValues = _endpointStateHelper.GetStatusValues(videoSystem, EndpointStatusKeys.TlsVerifyOn);

            if (statusValues.Count > 0)
            {
                var foundOn = statusValues.SingleOrDefault(v => v.StatusValue.ToLower() == "on");
                if (foundOn != null)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
