/*
 * Runs a recurring background pass that keeps VMRs and Connect gateways in step with the scheduled
 * meetings. Each pass does nothing if a restart has been requested. When any MCU is configured, it
 * provisions and then deprovisions VMRs. When Connect is enabled, it then creates missing
 * gateways, reconciles gateways for meetings changed since the last checked calendar sync
 * generation, and sends an hourly heartbeat. Meeting changes are written back through MergeUpsert
 * callbacks, and the last checked sync generation and last heartbeat time are kept in memory
 * between passes.
 */
using Microsoft.Extensions.Logging;
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Wrappers;
using DorviLia.Appliance.Core.Library.Database;
using System.Net;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.Profiling;
using DorviLia.FC.Library.Helpers;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Gateway;
using DorviLia.Appliance.Core.Library.UsageReport;

namespace DorviLia.SMS.Service.Threads
{
    /// <summary>
    /// Runs on the RunAsThread base loop, which calls WorkerLoop once per interval, and is
    /// registered as a critical service with the restart service.
    /// </summary>
    class ProvisioningThread :
        RunAsThread, ICriticalService
    {
        /// <summary>
        /// Forwards the base class's worker-loop flag, so it reports the loop's state rather than
        /// whether a pass is in progress.
        /// </summary>
        public bool IsRunning { get { return IsWorkerloopRunning; } }

        private readonly ILogger<ProvisioningThread> _logger;
        private readonly ApplicationSettings _appSettings;
        private readonly ProvisioningWrapper ProvWrapper;
        private readonly RequestRestartService requestRestartService;
        private readonly ConnectApiClientWrapperJoin papiClientWrapper;
        private readonly IProvisionedGatewayRepository provisionedGatewayRepository;
        private readonly CalendarSyncStatusRepository calendarSyncStatusRepository;
        private readonly ScheduledMeetingRepository scheduledMeetingRepository;
        private readonly PolycomTokenUpdateQueue polycomTokenUpdateQueue;
        private readonly IMiniProfiler _joinMiniProfiler;
        private readonly SendDialInInfoQueue _sendDialInInfoQueue;
        private readonly IMeetingProfilers _meetingProfilers;
        private readonly ConnectUriHelper _connectUriHelper;
        private readonly UsageTracker _usageTracker;
        /// <summary>
        /// Stays null until the first gateway check loads it from the calendar sync status
        /// repository. After that, only the in-memory value is compared against the latest
        /// completed sync generation.
        /// </summary>
        private int? lastGatewayCheckSyncGen = null;

        /// <summary>
        /// MinValue makes the first heartbeat check true, so a heartbeat is sent on the first pass
        /// that reaches it.
        /// </summary>
        private DateTime lastPapiHeartBeat = DateTime.MinValue;
        private TimeSpan heartBeatInterval = TimeSpan.FromHours(1);

        /// <summary>
        /// The base interval is the configured GatewayProvisioningThreadInterval cut to whole
        /// seconds, so 90.7 seconds becomes 90.
        /// </summary>
        public ProvisioningThread(
            ILogger<ProvisioningThread> logger,
            ApplicationSettings appsettings,
            ProvisioningWrapper provisioningWrapper,
            ScheduledMeetingRepository scheduledMeetingRepository,
            RequestRestartService requestRestartService,
            ConnectApiClientWrapperJoin papiClientWrapper,
            IProvisionedGatewayRepository provisionedGatewayRepository,
            CalendarSyncStatusRepository calendarSyncStatusRepository,
            PolycomTokenUpdateQueue polycomTokenUpdateQueue,
            IMiniProfiler joinMiniProfiler,
            ICalendarIntegrationAPI calendarIntegrationAPI,
            SendDialInInfoQueue sendDialInInfoQueue,
            IMeetingProfilers meetingProfilers,
            ConnectUriHelper connectUriHelper,
            UsageTracker usageTracker)
            : base(logger, "ProvisioningThread", (int)appsettings.AdvancedSettings.GatewayProvisioningThreadInterval.TotalSeconds)
        {
            _logger = logger; _connectUriHelper = connectUriHelper;
            _usageTracker = usageTracker;
            _appSettings = appsettings;
            ProvWrapper = provisioningWrapper;
            this.scheduledMeetingRepository = scheduledMeetingRepository;
            this.requestRestartService = requestRestartService;
            // Registration happens while the object is being built, before any pass has run.
            requestRestartService.RegisterCriticalService(this);
            this.papiClientWrapper = papiClientWrapper;
            this.provisionedGatewayRepository = provisionedGatewayRepository;
            this.calendarSyncStatusRepository = calendarSyncStatusRepository;
            this.polycomTokenUpdateQueue = polycomTokenUpdateQueue;
            _joinMiniProfiler = joinMiniProfiler;
            _sendDialInInfoQueue = sendDialInInfoQueue;
            _meetingProfilers = meetingProfilers;
        }

        public override void WorkerLoop()
        {
            // Blocks the base class's synchronous callback until the whole async pass, including
            // every awaited gateway call, has finished.
            WorkerLoopAsync().GetAwaiter().GetResult();
        }
        public async Task WorkerLoopAsync()
        {
            // Returning before Start means no profiler session is opened and no new provisioning
            // work begins once a restart is pending.
            if (requestRestartService.IsRestartRequested)
                return;

            // Start opens the profiler session that the Step blocks below report into, and Stop
            // closes it at the end of the pass.
            _joinMiniProfiler.Start(ThreadName);

            // VMR work runs only when at least one MCU is configured, and provisioning always
            // comes before deprovisioning within a pass.
            if (_appSettings.GetAllMCUs().Any())
            {
                using (_joinMiniProfiler.Step("ProvisioningVMRs"))
                {
                    ProvisioningVMRs();
                }

                using (_joinMiniProfiler.Step("DeProvisioningVMRs"))
                {
                    DeProvisioningVMRs();
                }
            }

            // Gateways are created first, then existing ones are reconciled, and the heartbeat
            // comes last.
            if (_appSettings.ConnectIsEnabled)
            {
                using (_joinMiniProfiler.Step("GatewayProvisioning"))
                {
                    await GatewayProvisioning();
                }

                using (_joinMiniProfiler.Step("GatewayUpdateOrDelete"))
                {
                    await GatewayUpdateOrDelete();
                }

                // The using has no braces, so the profiler step covers only the single awaited
                // heartbeat call.
                using (_joinMiniProfiler.Step("ProvisioningApiHeartBeat"))
                    await ProvisioningApiHeartBeat();
            }

            _joinMiniProfiler.Stop();
        }

        private async Task ProvisioningApiHeartBeat()
        {
            // Example: if the last send was at 10:00 UTC, the next one happens on the first pass
            // after 11:00. The timestamp is set only after the send returns, so a throwing send
            // does not advance it.
            if (lastPapiHeartBeat.Add(heartBeatInterval) < DateTime.UtcNow)
            {
                await papiClientWrapper.SendHeartbeatToAllProvisioningApis();
                lastPapiHeartBeat = DateTime.UtcNow;
            }

        }

        private async Task GatewayProvisioning()
        {
            // Returns meetings that depend on a gateway but lack one; each participant is then
            // checked separately.
            var meetingsWithoutGateway = scheduledMeetingRepository.GetGatewayDependentMeetingsWithoutGateway();

            foreach (var meeting in meetingsWithoutGateway)
            {
                // Meetings of a type Connect does not support are skipped without being flagged,
                // so they come back on every pass.
                if (ConnectMeetingTypeIdentifier.IsSupportedByConnect(meeting.BasicMeetingType))
                {
                    // Participants already marked as failed are left out. This is what stops a
                    // validation failure from being retried on every pass.
                    var participantsWithoutGateway = meeting.participants.Where(participant => participant.NeedsGateway && !participant.GatewayProvisioningFailed && string.IsNullOrEmpty(participant.GatewayId));

                    foreach (var participant in participantsWithoutGateway)
                    {
                        try
                        {
                            // SingleOrDefault throws when two endpoints share an alias, compared
                            // case-insensitively. The catch below logs that as an error. A
                            // participant with no matching endpoint is skipped without logging.
                            var endpoint = _appSettings.endpoints.SingleOrDefault(e => e.Alias.EqualsIgnoreCase(participant.EmailAddress));
                            if (endpoint != null)
                            {
                                // Example: a meeting ending at 10:00 with EndBuffer 15 gets no
                                // gateway after 10:15 UTC. Instead, the participant's NeedsGateway
                                // and the meeting's UsesGateway are cleared, so the meeting is not
                                // offered again.
                                if (meeting.meeting.endtime.AddMinutes(_appSettings.EndBuffer) < DateTime.UtcNow)
                                {
                                    _logger.JalviviaInformation(participant.EmailAddress + " in " + meeting.MeetingTitle +
                                                  " no longer needs gateway, meeting is in the past.");

                                    scheduledMeetingRepository.MergeUpsert(meeting, x =>
                                    {
                                        var p = x.participants.SingleOrDefault(p => p.EmailAddress.EqualsIgnoreCase(participant.EmailAddress));
                                        if (p != null)
                                            p.NeedsGateway = false;
                                        meeting.UsesGateway = false;
                                    });

                                    // Moves on to the next participant, skipping gateway creation
                                    // for this one.
                                    continue;
                                }

                                ProvisionedGateway provisionedGateway = null;
                                // A null result means the API returned no gateway. Nothing is
                                // stored, and the participant still has no GatewayId, so it is
                                // tried again on a later pass.
                                provisionedGateway = await CreateGatewayV2(meeting, endpoint, participant);

                                if (provisionedGateway != null)
                                {
                                    // The gateway record is stored first. The merge then links the
                                    // participant, found again by case-insensitive email, to the
                                    // gateway id, and sets the meeting's common dial URI.
                                    provisionedGatewayRepository.Upsert(provisionedGateway);
                                    scheduledMeetingRepository.MergeUpsert(meeting, x =>
                                    {
                                        var p = x.participants.SingleOrDefault(p => p.EmailAddress.EqualsIgnoreCase(participant.EmailAddress));
                                        if (p != null)
                                            p.GatewayId = provisionedGateway.Id;
                                        x.GatewayCommonDialUri = provisionedGateway.CommonDialUri;
                                    });

                                    // Either a Polycom system with InsertPolycomTokens or a
                                    // ClearPass system with InsertHybridCalendar queues a token
                                    // update. Because of the else-if, the meeting and alias pair
                                    // is queued at most once.
                                    if (endpoint.VideoSystems.Any(v => v.polycom && v.InsertPolycomTokens))
                                    {
                                        polycomTokenUpdateQueue.Enqueue(meeting.Id.ToString(), endpoint.Alias);
                                    }
                                    else if (endpoint.VideoSystems.Any(v => v.EndpointType == EndpointType.PolycomClearPass && v.InsertHybridCalendar))
                                    {
                                        polycomTokenUpdateQueue.Enqueue(meeting.Id.ToString(), endpoint.Alias);
                                    }

                                    // Dial-in info is queued only when a common dial URI is
                                    // present on the meeting object and invite template insertion
                                    // is enabled.
                                    if (!string.IsNullOrEmpty(meeting.GatewayCommonDialUri) && _appSettings.InsertCONNECTInviteTemplate)
                                    {
                                        _sendDialInInfoQueue.Enqueue(meeting.Id.ToString());
                                    }

                                    // Marks the provisioned-gateway step on the meeting's
                                    // profiler, keyed by the meeting's native id.
                                    _meetingProfilers.EmptyStepIfExists(meeting.meeting.NativeID, "Provisioned gateway");
                                }
                            }
                        }
                        catch (System.Exception e)
                        {
                            // This compares the exact type, so only
                            // ProvisioningValidationException itself flags the participant. Any
                            // other exception is just logged, and the participant is tried again
                            // next pass.
                            if (e.GetType() == typeof(ProvisioningValidationException))
                            {
                                _logger.JalviviaInformation("Could not provision gateway for participant " + participant.EmailAddress + ", will not retry unless the meeting changes. Details: " + e.Message);

                                SetParticipantGatewayProvisioningFailed(meeting, participant);
                            }
                            else
                            {
                                _logger.JalviviaError(e, "An error occured while provisioning gateway");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks the API for a v2 gateway using the endpoint's tag coordinates. It builds the stored
        /// record with UTC start and end times, which IsChanged later compares. It also stores the
        /// endpoint alias as VideoSystemAddress, which DeleteGatewaysForRemovedParticipants matches
        /// against participant emails.
        /// </summary>
        private async Task<ProvisionedGateway?> CreateGatewayV2(ScheduledMeeting meeting, Endpoint endpoint, ScheduledParticipant participant)
        {
            var (cloudId, gatewayResponse) = await papiClientWrapper.CreateGateway_v2(meeting, (endpoint.TagLatitude, endpoint.TagLongitude));

            if (gatewayResponse is not null)
            {
                _logger.JalviviaInformation($"Created gateway for meeting {meeting.MeetingTitle} for participant {participant.EmailAddress} with uri {gatewayResponse.EndpointDialUri}");

                return new()
                {
                    Id = gatewayResponse.Id,
                    CloudId = cloudId,
                    StartTime = meeting.meeting.starttime.ToUniversalTime(),
                    EndTime = meeting.meeting.endtime.ToUniversalTime(),
                    MeetingId = meeting.CoreMeeting?.MeetingEntrypoint?.MeetingId,
                    MeetingUrl = meeting.URL,
                    ScheduledMeetingId = meeting.Id.ToString(),
                    Uri = gatewayResponse.EndpointDialUri,
                    CommonDialUri = gatewayResponse.CommonDialUri,
                    VideoSystemAddress = endpoint.Alias
                };
            }

            return null;
        }

        /// <summary>
        /// Sets GatewayProvisioningFailed so the participant filter in GatewayProvisioning excludes
        /// this participant. FirstOrDefault flags only the first participant whose email matches,
        /// ignoring case.
        /// </summary>
        private void SetParticipantGatewayProvisioningFailed(ScheduledMeeting meeting, ScheduledParticipant participant)
        {
            scheduledMeetingRepository.MergeUpsert(meeting, x =>
            {
                var currentParticipant = x.participants.FirstOrDefault(y => y.EmailAddress.EqualsIgnoreCase(participant.EmailAddress));
                if (currentParticipant != null)
                    currentParticipant.GatewayProvisioningFailed = true;
            });
        }

        /// <summary>
        /// Reconciles stored gateways for meetings modified between the last gateway-check
        /// generation and the last completed sync generation. Example: with a stored 41 and a
        /// latest 44, the meetings in that range are processed. If every meeting succeeds, 44 is
        /// saved and cached. If any meeting fails, neither value changes, so the same range is read
        /// again on the next pass. Any other exception is caught and logged by the outer handler.
        /// </summary>
        private async Task GatewayUpdateOrDelete()
        {
            try
            {
                var lastSyncGen = calendarSyncStatusRepository.GetLastCompletedSyncGeneration();

                // The repository is read only once; later passes use the cached value.
                if (lastGatewayCheckSyncGen == null)
                    lastGatewayCheckSyncGen = calendarSyncStatusRepository.GetLastGatewayCheckSyncGeneration();

                // An equal generation means no sync has completed since the last check, so there
                // is nothing to do.
                if (lastGatewayCheckSyncGen == lastSyncGen)
                    return;

                var meetings = scheduledMeetingRepository.GetModifiedGatewayDependentMeetings(lastGatewayCheckSyncGen.Value, lastSyncGen);
                if (!meetings.Any())
                {
                    // With no modified meetings, only the in-memory generation moves forward; the
                    // repository value is not updated.
                    lastGatewayCheckSyncGen = lastSyncGen;
                    return;
                }

                var allGatewayUpdatesSucceeded = true;
                foreach (var meeting in meetings)
                {
                    try
                    {
                        // The order matters. Type-changed gateways are removed from this list in
                        // place, removed-participant gateways are then deleted and returned, and
                        // only the gateways left over are checked for updates. An exception here
                        // fails only this meeting, and the loop goes on to the next.
                        var gatewaysForMeeting = await provisionedGatewayRepository.GetByScheduledMeetingId(meeting.Id.ToString());

                        await DeleteGatewaysForChangedMeetingTypes(meeting, gatewaysForMeeting);
                        var removedGateways = await DeleteGatewaysForRemovedParticipants(meeting, gatewaysForMeeting);
                        // Except drops the gateways just deleted, which are objects taken from
                        // this same list.
                        var gatewaysToMaybeUpdate = gatewaysForMeeting.Except(removedGateways).ToList();
                        await UpdateGateways(meeting, gatewaysToMaybeUpdate);
                    }
                    catch (System.Exception exn)
                    {
                        allGatewayUpdatesSucceeded = false;
                        _logger.JalviviaError(exn, "An error occured while updating gateway");
                    }
                }

                if (allGatewayUpdatesSucceeded)
                {
                    calendarSyncStatusRepository.UpdateLastGatewayCheckSyncGeneration(lastSyncGen);
                    lastGatewayCheckSyncGen = lastSyncGen;
                }
            }
            catch (System.Exception ex)
            {
                _logger.JalviviaError(ex, "Error during gateway check");
            }
        }

        /// <summary>
        /// Deletes gateways whose URI encodes a different meeting type. It clears the participant's
        /// GatewayId, so GatewayProvisioning can create a new gateway for the new type. It also
        /// removes those gateways from the caller's list so that later steps skip them.
        /// </summary>
        private async Task DeleteGatewaysForChangedMeetingTypes(ScheduledMeeting meeting, List<ProvisionedGateway> gateways)
        {
            List<ProvisionedGateway> removedGateways = new();
            foreach (var gateway in gateways)
            {
                if (IsMeetingTypeChanged(gateway.Uri, meeting.BasicMeetingType))
                {
                    _logger.JalviviaInformation($"Meeting type for meeting {meeting.MeetingTitle} changed to {meeting.BasicMeetingType}, deleting gateway with previous meeting type");
                    RemoveGatewayFromDatabase(meeting, gateway.Id);
                    removedGateways.Add(gateway);
                }
            }
            // RemoveAll mutates the list passed in by GatewayUpdateOrDelete, which is why the
            // method has no return value.
            gateways.RemoveAll(x => removedGateways.Contains(x));
        }

        private bool IsMeetingTypeChanged(string uri, Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum basicMeetingType)
        {
            try
            {
                // Reads the meeting type encoded in the gateway's dial URI, passing a fallback
                // type id as the second argument.
                var currentMeetingType = _connectUriHelper.TryGetMeetingtypeFromConnectUri(uri, "unknown-type-id");
                var newMeetingType = ConnectMeetingTypeIdentifier.FromBasicMeetingType(basicMeetingType);

                var hasTypeChanged = currentMeetingType != newMeetingType;
                // Example: both the old and new types are Teams variants, so the type counts as
                // unchanged and the gateway is kept.
                if (hasTypeChanged && ConnectMeetingTypeIdentifier.IsTeamsMeeting(currentMeetingType) && ConnectMeetingTypeIdentifier.IsTeamsMeeting(newMeetingType))
                {
                    return false; //Meeting type has changed in Connect app but the underlying meeting is still teams, no need to create new gateway
                }
                return hasTypeChanged;
            }
            catch //Work around to address infinite gateway delete and create
            {
                // Any exception counts as a changed type, so the gateway is deleted and later
                // re-created.
                return true;
            }
        }

        /// <summary>
        /// Compares only the four fields copied at creation time; the cloud id and common dial URI
        /// are not part of the check. Times are compared in UTC, the form in which they are stored.
        /// </summary>
        private bool IsChanged(ScheduledMeeting meeting, ProvisionedGateway gateway)
        {
            return gateway.StartTime != meeting.meeting.starttime.ToUniversalTime() ||
                   gateway.EndTime != meeting.meeting.endtime.ToUniversalTime() ||
                   gateway.MeetingId != meeting.CoreMeeting?.MeetingEntrypoint?.MeetingId ||
                   gateway.MeetingUrl != meeting.URL;
        }

        /// <summary>
        /// Copies the meeting's current times, id and URL onto each changed gateway before calling
        /// the API. The record is upserted only after the call succeeds. A 404 removes the gateway
        /// locally, and any other failure propagates to the per-meeting catch in
        /// GatewayUpdateOrDelete without saving.
        /// </summary>
        private async Task UpdateGateways(ScheduledMeeting meeting, List<ProvisionedGateway> gatewaysToMaybeUpdate)
        {
            foreach (var gateway in gatewaysToMaybeUpdate)
            {
                if (IsChanged(meeting, gateway))
                {
                    _logger.JalviviaInformation("Updating gateway with id " + gateway.Id + " for meeting " + meeting.MeetingTitle);

                    gateway.StartTime = meeting.meeting.starttime.ToUniversalTime();
                    gateway.EndTime = meeting.meeting.endtime.ToUniversalTime();
                    gateway.MeetingId = meeting.CoreMeeting?.MeetingEntrypoint?.MeetingId;
                    gateway.MeetingUrl = meeting.URL;

                    try
                    {
                        var response = await papiClientWrapper.UpdateGateway_v2(meeting, gateway.CloudId, gateway.Id);
                        // Only a changed common dial URI is written back to the gateway and the
                        // meeting, and only then is dial-in info sent again.
                        if (response.CommonDialUri != gateway.CommonDialUri)
                        {
                            gateway.CommonDialUri = response.CommonDialUri;
                            scheduledMeetingRepository.MergeUpsert(meeting, x => x.GatewayCommonDialUri = response.CommonDialUri);

                            if (!string.IsNullOrEmpty(meeting.GatewayCommonDialUri) && _appSettings.InsertCONNECTInviteTemplate)
                            {
                                _sendDialInInfoQueue.Enqueue(meeting.Id.ToString());
                            }
                        }

                        provisionedGatewayRepository.Upsert(gateway);
                    }
                    catch (HttpRequestException exn) when (exn.StatusCode == HttpStatusCode.NotFound)
                    {
                        _logger.JalviviaWarning("Got 404 from api, clearing from database so that a new gateway will be provisioned");
                        RemoveGatewayFromDatabase(meeting, gateway.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Unlinks the first participant holding this gateway id, then deletes the gateway record.
        /// After this the participant again matches the "without gateway" filter.
        /// </summary>
        private void RemoveGatewayFromDatabase(ScheduledMeeting meeting, string gatewayId)
        {
            scheduledMeetingRepository.MergeUpsert(meeting, x =>
            {
                var p = x.participants.FirstOrDefault(e => e.GatewayId == gatewayId);
                if (p != null)
                    p.GatewayId = null;
            });
            provisionedGatewayRepository.Delete(gatewayId);
        }

        /// <summary>
        /// Deletes the stored gateways whose VideoSystemAddress matches no participant that still
        /// needs a gateway, comparing case-insensitively. Participant GatewayIds are not cleared
        /// here. If no participant needs a gateway, the meeting's UsesGateway is cleared and its
        /// common dial URI is set to null. The deleted gateways are returned so that UpdateGateways
        /// skips them.
        /// </summary>
        private async Task<List<ProvisionedGateway>> DeleteGatewaysForRemovedParticipants(ScheduledMeeting meeting, List<ProvisionedGateway> gatewaysForMeeting)
        {
            var participantsNeedingGateway = meeting.participants.Where(x => x.NeedsGateway);

            var gatewaysToRemove = gatewaysForMeeting.Where(x => !participantsNeedingGateway.Any(y => y.EmailAddress.EqualsIgnoreCase(x.VideoSystemAddress)));

            foreach (var gateway in gatewaysToRemove)
            {
                _logger.JalviviaInformation("Deleting gateway with id " + gateway.Id + " for meeting " + meeting.MeetingTitle);
                provisionedGatewayRepository.Delete(gateway.Id);
            }

            if (!participantsNeedingGateway.Any())
            {
                scheduledMeetingRepository.MergeUpsert(meeting, x =>
                {
                    x.UsesGateway = false;
                    x.GatewayCommonDialUri = null;
                });
            }

            return gatewaysToRemove.ToList();
        }

        private void ProvisioningVMRs()
        {
            //Add start buffer to handle video endpoints that start slow
            var nearestStart = DateTime.UtcNow.AddMinutes(_appSettings.StartBuffer).AddMinutes(2);
            // Example: with StartBuffer 10 and EndBuffer 15 at 09:00 UTC, the query bounds are
            // 09:12 for the start and 08:45 for the end.
            var farthestEnd = DateTime.UtcNow.AddMinutes(-1 * _appSettings.EndBuffer);

            var meetingsForProvisining = scheduledMeetingRepository.GetMeetingsDueForProvisioning(nearestStart, farthestEnd);

            foreach (var scheduledmeeting in meetingsForProvisining)
            {
                // Meetings skipped here are not flagged, so they are returned again on every pass.
                if (string.IsNullOrEmpty(scheduledmeeting.meeting.organizer_email)) continue; //VMR requires an organizer to start

                // Repeats the window check per meeting. Example: with StartBuffer 10, a meeting
                // starting at 09:10 qualifies from just after 08:58 until its end plus EndBuffer.
                // Meetings already provisioned, in progress or flagged not to provision are left
                // alone.
                if (scheduledmeeting.meeting.starttime.AddMinutes(_appSettings.StartBuffer * -1 - 2) < DateTime.UtcNow &&
                    DateTime.UtcNow < scheduledmeeting.meeting.endtime.AddMinutes(_appSettings.EndBuffer) &&
                    !scheduledmeeting.VMRProvisioned &&
                    !scheduledmeeting.DoNotProvisionVMR &&
                    !scheduledmeeting.VMRProvisioningInProgress)
                {
                    // A meeting with no meeting-room participants is flagged so it is never
                    // provisioned.
                    if (scheduledmeeting.GetMeetingRoomParticipants(_appSettings).Count > 0)
                    {
                        // The one-time path needs all of the following: the VMR pool's MCU is
                        // Cisco CMS, an IVR resource account is configured, the meeting is a
                        // OneTimeMeeting, and that account is among the room participants.
                        if (_appSettings.GetMCUForVmrPool(scheduledmeeting.VMRPoolId).MCUType == MCUType.CiscoCMS &&
                            !string.IsNullOrWhiteSpace(_appSettings.ivrResourceAccount) &&
                            scheduledmeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.OneTimeMeeting &&
                            scheduledmeeting.GetMeetingRoomParticipants(_appSettings).Any(x => x.EmailAddress.EqualsIgnoreCase(_appSettings.ivrResourceAccount)))
                        {
                            // The in-progress flag is set on the loaded meeting object before it
                            // is handed to Provision.
                            scheduledmeeting.VMRProvisioningInProgress = true;
                            _usageTracker.UpdateCounterAndTimestamp("join.vmr.provisioning");

                            //Call async method, don't await it.
                            ProvWrapper.Provision(scheduledmeeting);
                        }
                        else if (scheduledmeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.RecurringMeeting &&
                            _appSettings.createVMRMeetingsConditional(scheduledmeeting.GetMeetingRoomParticipantEmails(), scheduledmeeting.MeetingTitle))
                        {
                            // The recurring path depends on createVMRMeetingsConditional, which is
                            // given the room participant emails and the meeting title.
                            scheduledmeeting.VMRProvisioningInProgress = true;
                            _usageTracker.UpdateCounterAndTimestamp("join.vmr.provisioning");

                            //Call async method, don't await it.
                            ProvWrapper.Provision(scheduledmeeting);
                        }
                        else
                        {
                            // The flag is persisted, so the meeting is excluded from later
                            // provisioning checks.
                            scheduledMeetingRepository.MergeUpsert(scheduledmeeting, x => x.DoNotProvisionVMR = true);

                            if (scheduledmeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.RecurringMeeting)
                            {
                                _logger.JalviviaWarning($"CreateVMRmeetings is not enabled or the oneTimeVMRresourcesAccount was not found in the booking. Flagging meeting '{scheduledmeeting.MeetingTitle}' as not to be provisioned.");
                            }
                            else
                            {
                                _logger.JalviviaInformation($"Meeting {scheduledmeeting.MeetingTitle} is not a OneTimeVMR. Flagging meeting '{scheduledmeeting.MeetingTitle}' as not to be provisioned.");
                            }
                        }
                    }
                    else
                    {
                        scheduledMeetingRepository.MergeUpsert(scheduledmeeting, x => x.DoNotProvisionVMR = true);
                        _logger.JalviviaInformation($"Meeting '{scheduledmeeting.MeetingTitle}' has no active endpoints, flagging it as not to be provisioned.");
                    }
                }
            }
        }

        /// <summary>
        /// Fetches meetings whose end falls before now minus EndBuffer. Each one is then checked by
        /// MeetingCanBeDeprovisioned and must also have VMRProvisioned set. Deprovisioning is
        /// queued on the thread pool and not awaited, so this pass does not wait for it.
        /// </summary>
        private void DeProvisioningVMRs()
        {
            var nearestEnd = DateTime.UtcNow.AddMinutes(-1 * _appSettings.EndBuffer);

            var unprovisionMeetings = scheduledMeetingRepository.GetMeetingsDueForUnprovisioning(nearestEnd);

            foreach (var scheduledmeeting in unprovisionMeetings)
            {
                if (MeetingCanBeDeprovisioned(scheduledmeeting) && scheduledmeeting.VMRProvisioned)
                {
                    _usageTracker.UpdateCounterAndTimestamp("join.vmr.deprovisioning");
                    // Each queued lambda captures its own scheduledmeeting, because a foreach
                    // variable is fresh on every iteration.
                    ThreadPool.QueueUserWorkItem(state => ProvWrapper.Deprovision(scheduledmeeting));
                }
            }
        }

        /// <summary>
        /// Takes the later of the meeting's end time and its extended end time. Example: an end of
        /// 10:00 extended to 10:30, with EndBuffer 15, counts as ended from 10:45. A meeting whose
        /// start minus StartBuffer minus 2 minutes is still in the future counts as not started,
        /// and it also qualifies.
        /// </summary>
        private bool MeetingCanBeDeprovisioned(ScheduledMeeting scheduledmeeting)
        {
            var effectiveEndTime = scheduledmeeting.meeting.endtime;

            if (scheduledmeeting.ExtendedEndTime != null && scheduledmeeting.ExtendedEndTime > effectiveEndTime)
            {
                effectiveEndTime = scheduledmeeting.ExtendedEndTime.Value;
            }

            var meetingHasEnded = effectiveEndTime.AddMinutes(_appSettings.EndBuffer) <= DateTime.UtcNow;

            var startTimeWithBuffer = scheduledmeeting.meeting.starttime.AddMinutes(-1 * _appSettings.StartBuffer - 2);

            var meetingDidNotStart = startTimeWithBuffer > DateTime.UtcNow;

            return meetingHasEnded || meetingDidNotStart;
        }

    }
}
