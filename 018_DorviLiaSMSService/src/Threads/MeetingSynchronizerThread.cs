/*
 * Runs a background loop that pulls changed, cancelled and unsupported meetings from the calendar
 * integration and acts on them. It sends dial-in information, resets per-meeting flags,
 * deprovisions VMRs and gateway records, and refreshes Polycom token and hybrid calendar bodies on
 * endpoints. Each iteration bumps a sync generation and records it through
 * CalendarSyncStatusRepository, opening it with true and closing it with false. A batch is either
 * handled at once or, when AccumulateMeetingUpdates is set, held for ten seconds in
 * delayedUpdatedMeetings and merged with overlapping batches before handling. With calendar
 * subscriptions the loop first blocks until a calendar is pending or the Polycom queue has work,
 * and an optional minimum spacing between iteration starts can be enforced.
 */
namespace DorviLia.SMS.Service.Threads;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Metrics;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Appliance.Core.Library.UsageReport;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library;
using RunAsThread = DorviLia.SMS.Library.RunAsThread;
using EndpointType = DorviLia.SMS.Library.Models.EndpointType;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.Wrappers;
using static DorviLia.SMS.Library.PolycomTokenUpdateQueue;

/// <summary>
/// Runs through RunAsThread, which calls WorkerLoop repeatedly. It registers itself with
/// RequestRestartService as a critical service, and IsRunning exposes whether that loop is active.
/// </summary>
public class MeetingSynchronizerThread : RunAsThread, ICriticalService
{
    private readonly ILogger<MeetingSynchronizerThread> _logger;

    // Internal helpers
    private readonly ProvisioningWrapper ProvWrapper;

    // Integration objects
    private readonly EmailWrapper mailer;
    private readonly ApplicationSettings _appSettings;
    private readonly ICalendarIntegrationAPI CalendarAPI;
    private readonly CiscoOBTPWrapper _ciscoObtpWrapper;
    private readonly RequestRestartService requestRestartService;
    private readonly IVideoSystemCompatibilityChecker videoSystemCompatibilityChecker;
    private readonly ILicenseReader licenseReader;
    private readonly ConnectApiClientWrapperJoin papiClientWrapper;
    private readonly IProvisionedGatewayRepository provisionedGatewayRepository;
    private readonly IConnectivityPreferenceChecker connectivityPreferenceChecker;
    private readonly DialInUriResolver _dialInUriResolver;
    private readonly PolycomTokenUpdateQueue polycomTokenUpdateQueue;
    private readonly ForceObtpRepository _forceObtpRepository;
    private readonly IMiniProfiler _joinMiniProfiler;
    private readonly CalendarSyncMetrics _calendarSyncMetrics;
    private readonly UsageTracker _usageTracker;

    // DB repository
    private ScheduledMeetingRepository ScheduledMeetingRepository { get; }
    private CalendarSyncStatusRepository CalendarSyncStatusRepository { get; }
    public bool IsRunning
    {
        get
        {
            return IsWorkerloopRunning;
        }
    }

    /// <summary>
    /// Buffered batches awaiting their DelayedUntil time. EnqueueUpdates adds to it, and
    /// ProcessDelayedUpdates merges, handles and removes entries.
    /// </summary>
    private readonly List<DelayedUpdatedMeetingResponse> delayedUpdatedMeetings = [];
    /// <summary>
    /// Zero means the generation has not been loaded yet. On the first iteration the stored value
    /// is read and then incremented, so a stored 41 makes that iteration use 42.
    /// </summary>
    private int CurrentSyncGeneration = 0;
    /// <summary>
    /// MinValue makes the first elapsed-time check huge, so the first iteration never waits.
    /// </summary>
    private DateTime _lastIterationStart = DateTime.MinValue;
    /// <summary>
    /// Counts consecutive iterations that found nothing. It is reset as soon as an iteration
    /// reports any updated, unsupported or cancelled meeting.
    /// </summary>
    private int _suppressedLogCount = 0;

    /// <summary>
    /// Stays null unless the advanced MeetingSyncMinimumDurationSeconds setting exists. When null,
    /// WaitForMinimumSyncDuration does nothing.
    /// </summary>
    private TimeSpan? _minimumSyncDuration;


    public MeetingSynchronizerThread(
        ILogger<MeetingSynchronizerThread> logger,
        ApplicationSettings appsettings,
        IMCUIntegrationManager mcumanager,
        EmailWrapper msg,
        ICalendarIntegrationAPI calendarapi,
        ProvisioningWrapper provisioningWrapper,
        CiscoOBTPWrapper ciscoObtpWrapper,
        ScheduledMeetingRepository scheduledMeetingRepository,
        CalendarSyncStatusRepository calendarSyncStatusRepository,
        RequestRestartService requestRestartService,
        IVideoSystemCompatibilityChecker videoSystemCompatibilityChecker,
        ILicenseReader licenseReader,
        ConnectApiClientWrapperJoin papiClientWrapper,
        IProvisionedGatewayRepository provisionedGatewayRepository,
        IConnectivityPreferenceChecker connectivityPreferenceChecker,
        DialInUriResolver dialInUriResolver,
        PolycomTokenUpdateQueue polycomTokenUpdateQueue,
        ForceObtpRepository forceObtpRepository,
        IMiniProfiler joinMiniProfiler,
        CalendarSyncMetrics calendarSyncMetrics,
        UsageTracker usageTracker) : base(
            logger,
            "MeetingSynchronizerThread",
            minNumberOfTicksInSeconds: 6)
    {
        this._logger = logger;
        _appSettings = appsettings;
        CalendarAPI = calendarapi;
        mailer = msg;
        ProvWrapper = provisioningWrapper;
        // Zero minutes falls back to 15 seconds; otherwise minutes become seconds, so 2 gives 120.
        // The block below overrides this to 1 second when a minimum sync duration is configured,
        // and pacing then comes from WaitForMinimumSyncDuration.
        RunIntervalSeconds = _appSettings.CheckForUpdatesEveryXMinutes == 0 ? 15 : _appSettings.CheckForUpdatesEveryXMinutes * 60;
        if (_appSettings.AdvancedSettings.Has(Appliance.Core.Library.Config.AdvancedConfigNameHelper.Join.MeetingSyncMinimumDurationSeconds))
        {
            RunIntervalSeconds = 1;
            _minimumSyncDuration = TimeSpan.FromSeconds(_appSettings.AdvancedSettings.MeetingSyncMinimumDurationSeconds);
        }
        _ciscoObtpWrapper = ciscoObtpWrapper;
        ScheduledMeetingRepository = scheduledMeetingRepository;
        CalendarSyncStatusRepository = calendarSyncStatusRepository;
        this.requestRestartService = requestRestartService;
        this.videoSystemCompatibilityChecker = videoSystemCompatibilityChecker;
        this.licenseReader = licenseReader;
        this.papiClientWrapper = papiClientWrapper;
        this.provisionedGatewayRepository = provisionedGatewayRepository;
        this.connectivityPreferenceChecker = connectivityPreferenceChecker;
        this._dialInUriResolver = dialInUriResolver;
        this.polycomTokenUpdateQueue = polycomTokenUpdateQueue;
        this._joinMiniProfiler = joinMiniProfiler;
        _calendarSyncMetrics = calendarSyncMetrics;
        _usageTracker = usageTracker;
        // Registration lets the restart service track this thread. Its IsRestartRequested flag and
        // CancellationToken are what WorkerLoop checks to stop early.
        requestRestartService.RegisterCriticalService(this);
        _logger.JalviviaInformation("Connected to " + CalendarAPI.GetIntegrationVersion());
        _forceObtpRepository = forceObtpRepository;
    }

    /// <summary>
    /// Spaces iteration starts at least _minimumSyncDuration apart. With a 30 s minimum and a
    /// previous start 12 s ago, it waits 18 s. The token can cut the delay short. The start time is
    /// taken after waiting, so spacing runs from start to start.
    /// </summary>
    private void WaitForMinimumSyncDuration(CancellationToken cancellationToken)
    {
        if (_minimumSyncDuration is null)
        {
            return;
        }

        DateTime last = _lastIterationStart;
        TimeSpan elapsed = DateTime.UtcNow - last;
        if (elapsed < _minimumSyncDuration.Value)
        {
            TimeSpan delayTime = _minimumSyncDuration.Value - elapsed;
            _logger.JalviviaDebug($"Time since last iteration {elapsed} is less than configured minimum time, waiting {delayTime}");
            Task.Delay(delayTime, cancellationToken).IgnoreExceptions().GetAwaiter().GetResult();
        }

        _lastIterationStart = DateTime.UtcNow;
    }

    /// <summary>
    /// Polls once a second until some endpoint is pending sync (asking for at most one), the
    /// Polycom token queue has entries, or cancellation is requested. The one-second delay does not
    /// take the token, so cancellation is only seen at the next loop check.
    /// </summary>
    private void WaitForPendingCalendarSync(CancellationToken cancellationToken)
    {
        bool logged = false;
        while (!cancellationToken.IsCancellationRequested)
        {
            bool isOutlookPending = CalendarAPI.GetEndpointsPendingSync(1).Any();
            if (isOutlookPending)
            {
                return;
            }

            if (!polycomTokenUpdateQueue.IsEmpty())
            {
                return;
            }

            if (!logged)
            {
                _logger.JalviviaDebug("No calendars are pending sync, waiting");
                logged = true;
            }
            Task.Delay(TimeSpan.FromSeconds(1)).IgnoreExceptions().GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Blocking only makes sense with subscriptions and when nothing is buffered. Otherwise
    /// buffered batches and queued Polycom tokens would sit unprocessed until some calendar
    /// changed.
    /// </summary>
    private bool ShouldWaitForPendingCalendarSync()
    {
        bool subscriptionSync = _appSettings.AdvancedSettings.UseCalendarSubscriptions;
        bool hasEmptyAdvanceQueue = !delayedUpdatedMeetings.Any();
        bool hasEmptyPolycomQueue = polycomTokenUpdateQueue.IsEmpty();
        return subscriptionSync && hasEmptyAdvanceQueue && hasEmptyPolycomQueue;
    }

    /// <summary>
    /// One sync iteration: optional waits, generation bump, fetching changes, handling or buffering
    /// them, draining the Polycom queue, then closing the generation. A restart request before
    /// fetching ends the iteration without touching the generation.
    /// </summary>
    public override void WorkerLoop()
    {
        if (requestRestartService.IsRestartRequested) return;

        if (ShouldWaitForPendingCalendarSync())
        {
            WaitForPendingCalendarSync(requestRestartService.CancellationToken);
        }

        WaitForMinimumSyncDuration(requestRestartService.CancellationToken);
        if (requestRestartService.IsRestartRequested) return;

        _joinMiniProfiler.Start(ThreadName);
        DateTime lastSyncGen;
        UpdatedMeetingResponse updatedMeetings;

        // Loaded only once per thread lifetime; after that the in-memory counter is the source of
        // each new generation.
        if (CurrentSyncGeneration == 0)
        {
            using (_joinMiniProfiler.Step("GetCurrentSyncGeneration"))
            {
                CurrentSyncGeneration = CalendarSyncStatusRepository.GetCurrentSyncGeneration();
            }
        }

        CurrentSyncGeneration++;

        using (_joinMiniProfiler.Step("UpdateCalendarSyncStatus"))
        {
            // Marks the generation as in progress and returns the previous generation's time,
            // which GetUpdatedMeetings uses to work out what changed. The call further down with
            // false closes it.
            lastSyncGen = CalendarSyncStatusRepository.UpdateCalendarSyncStatus(CurrentSyncGeneration, true);
        }

        // Metrics cover only the fetch from the calendar integration, not the handling that
        // follows.
        _calendarSyncMetrics.StartNewIteration(CalendarSyncApplication.Join, _appSettings.endpoints.Count);

        updatedMeetings = new UpdatedMeetingResponse();
        using (_joinMiniProfiler.Step("GetUpdatedMeetings"))
        {
            updatedMeetings = CalendarAPI.GetUpdatedMeetings(
                CurrentSyncGeneration,
                lastSyncGen,
                requestRestartService.CancellationToken);
        }

        _calendarSyncMetrics.FinishCurrentIteration();

        // Only these three lists decide the logging and the last-successful usage timestamp. A
        // batch carrying only forceUpdateEndpoints is logged as having no updates, yet it still
        // goes on to the handling below.
        if (updatedMeetings.updatedMeetings.Any() || updatedMeetings.nonSupportedMeetings.Any() || updatedMeetings.cancelledMeetings.Any())
        {
            _usageTracker.UpdateLastUsedTimestamp("join.calendarsync.lastsuccessful");
            _logger.JalviviaInformation($"{updatedMeetings.updatedMeetings.Count} updated meetings found.");
            _logger.JalviviaInformation($"{updatedMeetings.nonSupportedMeetings.Count} nonSupported meetings found.");
            _logger.JalviviaInformation($"{updatedMeetings.cancelledMeetings.Count} cancelled meetings found.");
            _logger.JalviviaInformation($"Total meetings in db: {ScheduledMeetingRepository.GetCount()}.");
            _suppressedLogCount = 0;
        }
        else
        {
            _suppressedLogCount++;
            _logger.JalviviaInformation($"Meeting Synchronizer ran {_suppressedLogCount} times without updates");
        }

        // During a restart, buffering is skipped so the fresh batch is not left in memory.
        // Buffered batches whose delay has passed are handled first, then the current batch
        // directly.
        if (requestRestartService.IsRestartRequested)
        {
            using (_joinMiniProfiler.Step("ProcessDelayedUpdates and HandleUpdatedMeetings"))
            {
                ProcessDelayedUpdates();
                HandleUpdatedMeetings(updatedMeetings);
            }
        }
        else if (_appSettings.AccumulateMeetingUpdates)
        {
            using (_joinMiniProfiler.Step("EnqueueUpdates and ProcessDelayedUpdates"))
            {
                EnqueueUpdates(updatedMeetings);
                ProcessDelayedUpdates();
            }
        }
        else
        {
            using (_joinMiniProfiler.Step("HandleUpdatedMeetings"))
            {
                HandleUpdatedMeetings(updatedMeetings);
            }
        }

        // Runs every iteration, whether or not any meetings changed, so queued token updates are
        // handled promptly.
        using (_joinMiniProfiler.Step("SpecialHandlingForPolycomTokenWithConnect"))
        {
            SpecialHandlingForPolycomTokenWithConnect();
        }

        using (_joinMiniProfiler.Step("UpdateCalendarSyncStatus"))
        {
            CalendarSyncStatusRepository.UpdateCalendarSyncStatus(CurrentSyncGeneration, false);
        }

        _joinMiniProfiler.Stop();
    }

    /// <summary>
    /// Handles one batch in a fixed order. Force-update aliases are saved, updated meetings are
    /// swapped for their stored copies, and Polycom or hybrid bodies are refreshed. Then dial-in
    /// info goes out and flags are reset, unsupported-meeting emails are sent, and cancelled
    /// meetings are deprovisioned. An all-empty batch returns immediately.
    /// </summary>
    private void HandleUpdatedMeetings(UpdatedMeetingResponse responses)
    {
        if (!responses.updatedMeetings.Any() &&
            !responses.cancelledMeetings.Any() &&
            !responses.forceUpdateEndpoints.Any() &&
            !responses.nonSupportedMeetings.Any())
        {
            return;
        }


        // Aliases are stored through ForceObtpRepository for later use; nothing else in this class
        // reads them.
        if (responses.forceUpdateEndpoints.Any())
        {
            var aliases = responses.forceUpdateEndpoints
                .Select(r => r.Alias)
                .ToList();

            _forceObtpRepository.SaveAliases(aliases);
        }

        _logger.JalviviaInformation($"Handling calendar update with {responses.updatedMeetings.Count} updated meetings, {responses.nonSupportedMeetings.Count} nonsupported meetings, {responses.cancelledMeetings.Count} cancelled meetings");

        // Set the updated list of meetings in the calendar api change token to the current database state and not
        // the client updated set.
        for (int i = 0; i < responses.updatedMeetings.Count; i++)
        {
            // Looks each meeting up by Id. Meetings not in the repository come back null and are
            // removed on the next step, so later steps see only stored meetings.
            responses.updatedMeetings[i] = ScheduledMeetingRepository.Get(responses.updatedMeetings[i].Id.ToString());
        }

        // Remove non was provisioned meetings that cancelled
        responses.updatedMeetings.RemoveAll(x => x == null);

        //Provision any meetings that have Polycom endpoint participants that do not have tokens
        SpecialHandlingForPolycomAndHybrid(responses);

        // Shared across the loop below so a recurring series, keyed by cleanGlobalObjectId, gets
        // dial-in info at most once per batch.
        List<string> recurringMeetingsSentInfoFor = [];

        foreach (ScheduledMeeting meeting in responses.updatedMeetings)
        {
            // A meeting is passed to HandleNonUCMeeting only when the VMR-creation rule does not
            // apply to its room participants and title, it has no URI, and it is flagged as
            // non-UC.
            if (!_appSettings.createVMRMeetingsConditional(meeting.GetMeetingRoomParticipantEmails(), meeting.MeetingTitle) &&
                string.IsNullOrEmpty(meeting.URI) &&
                meeting.IsNonUCmeeting)
            {
                CalendarAPI.HandleNonUCMeeting(meeting);
            }

            SendDialInInfoToParticipants(meeting, recurringMeetingsSentInfoFor);
            ResetMeetingFlags(meeting);
        }

        // Organizer error emails go out only when this setting is on;
        // SendEmailAboutNonSupportedMeetings narrows them further.
        if (_appSettings.SendNotificationsErrorRecurringMeeting)
        {
            SendEmailAboutNonSupportedMeetings(responses);
        }

        // Both deprovision steps work on the cancelled list, comparing it against the refreshed
        // updated list. The gateway step returns before its work finishes.
        DeprovisionVMRsForCancelledMeetings(responses);
        DeprovisionGatewayForCancelledMeetings(responses);
        ResetGatewayProvisioningFailed(responses.updatedMeetings);
    }

    /// <summary>
    /// Applies the same emptiness rule as HandleUpdatedMeetings. Each non-empty batch gets a due
    /// time ten seconds from now and is handled later by ProcessDelayedUpdates.
    /// </summary>
    public void EnqueueUpdates(UpdatedMeetingResponse responses)
    {
        if (!responses.updatedMeetings.Any() &&
            !responses.cancelledMeetings.Any() &&
            !responses.forceUpdateEndpoints.Any() &&
            !responses.nonSupportedMeetings.Any())
        {
            return;
        }

        _logger.JalviviaInformation($"Delaying calendar update processing with {responses.updatedMeetings.Count} updated meetings, {responses.nonSupportedMeetings.Count} nonsupported meetings, {responses.cancelledMeetings.Count} cancelled meetings");
        delayedUpdatedMeetings.Add(new() { UpdatedMeetingResponse = responses, DelayedUntil = DateTime.UtcNow.AddSeconds(10) });
    }

    /// <summary>
    /// For each participant flagged as failing gateway provisioning, clears the flag in the stored
    /// meeting through MergeUpsert. The stored participant is matched by email address, ignoring
    /// case.
    /// </summary>
    private void ResetGatewayProvisioningFailed(List<ScheduledMeeting> updatedMeetings)
    {
        foreach (var meeting in updatedMeetings.Where(m => m.participants.Any(p => p.GatewayProvisioningFailed)))
        {
            foreach (var participant in meeting.participants.Where(y => y.GatewayProvisioningFailed))
            {
                ScheduledMeetingRepository.MergeUpsert(meeting, x => x.participants
                    .Find(p => participant.EmailAddress.EqualsIgnoreCase(p.EmailAddress))
                    .GatewayProvisioningFailed = false);
            }
        }
    }

    /// <summary>
    /// Handles buffered batches whose due time has passed. The ToList snapshot lets entries be
    /// removed while looping.
    /// </summary>
    private void ProcessDelayedUpdates()
    {
        foreach (var delayedUpdate in delayedUpdatedMeetings
            .Where(x => x.DelayedUntil < DateTime.UtcNow).ToList())
        {
            // Set when an earlier due batch absorbed this one, so its contents have already been
            // handled and it is just dropped.
            if (delayedUpdate.MergedWithOtherResponse)
            {
                delayedUpdatedMeetings.Remove(delayedUpdate);
                continue;
            }

            // Any other buffered batch, due or not, that shares an updated or cancelled meeting
            // Id, or an unsupported meeting's cleanGlobalObjectId, is folded in. The match must be
            // in the same list kind. Items are added without duplicates, and the other batch is
            // marked merged. Example: due batch A updates meeting 7; pending batch B updates 7 and
            // 9. A gains 9, and B is dropped once it becomes due.
            foreach (var otherUpdate in delayedUpdatedMeetings
                .Where(x => x != delayedUpdate && (
                    x.UpdatedMeetingResponse.updatedMeetings.Any(y => delayedUpdate.UpdatedMeetingResponse.updatedMeetings.Any(z => z.Id == y.Id)) ||
                    x.UpdatedMeetingResponse.cancelledMeetings.Any(y => delayedUpdate.UpdatedMeetingResponse.cancelledMeetings.Any(z => z.Id == y.Id)) ||
                    x.UpdatedMeetingResponse.nonSupportedMeetings.Any(y => delayedUpdate.UpdatedMeetingResponse.nonSupportedMeetings.Any(z => z.cleanGlobalObjectId == y.cleanGlobalObjectId))
                )))
            {
                otherUpdate.MergedWithOtherResponse = true;
                delayedUpdate.UpdatedMeetingResponse.updatedMeetings.AddRange(otherUpdate.UpdatedMeetingResponse.updatedMeetings.Where(x => !delayedUpdate.UpdatedMeetingResponse.updatedMeetings.Any(z => z.Id == x.Id)));
                delayedUpdate.UpdatedMeetingResponse.cancelledMeetings.AddRange(otherUpdate.UpdatedMeetingResponse.cancelledMeetings.Where(x => !delayedUpdate.UpdatedMeetingResponse.cancelledMeetings.Any(z => z.Id == x.Id)));
                delayedUpdate.UpdatedMeetingResponse.nonSupportedMeetings.AddRange(otherUpdate.UpdatedMeetingResponse.nonSupportedMeetings.Where(x => !delayedUpdate.UpdatedMeetingResponse.nonSupportedMeetings.Any(z => z.cleanGlobalObjectId == x.cleanGlobalObjectId)));
            }

            // Looks at cancellations in every buffered batch, including this one. If meeting 7 is
            // cancelled anywhere in the buffer, a pending update for meeting 7 in this batch is
            // dropped before handling.
            foreach (var cancelledMeeting in delayedUpdatedMeetings.SelectMany(x => x.UpdatedMeetingResponse.cancelledMeetings)
                .Where(x => delayedUpdate.UpdatedMeetingResponse.updatedMeetings.Any(z => z.Id == x.Id)))
            {
                var update = delayedUpdate.UpdatedMeetingResponse.updatedMeetings.FirstOrDefault(z => z.Id == cancelledMeeting.Id);
                if (update != null)
                {
                    _logger.JalviviaInformation("Meeting " + cancelledMeeting.MeetingTitle + " is cancelled, ignoring update");
                    delayedUpdate.UpdatedMeetingResponse.updatedMeetings.Remove(update);
                }
            }

            // The batch is removed only after handling, so an exception thrown by
            // HandleUpdatedMeetings leaves it in the buffer.
            HandleUpdatedMeetings(delayedUpdate.UpdatedMeetingResponse);
            delayedUpdatedMeetings.Remove(delayedUpdate);
        }
    }

    /// <summary>
    /// One buffered batch. MergedWithOtherResponse marks it as absorbed by an earlier due batch, so
    /// it is skipped rather than handled twice.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{DelayedUntil} {UpdatedMeetingResponse.updatedMeetings.Count} updated")]
    private class DelayedUpdatedMeetingResponse
    {
        public DateTime DelayedUntil { get; set; }
        public UpdatedMeetingResponse UpdatedMeetingResponse { get; set; }
        public bool MergedWithOtherResponse { get; set; }
    }

    /// <summary>
    /// For each cancelled meeting with a provisioned VMR, deprovisions when no updated meeting
    /// shares its cleanGlobalObjectId or when the updated one's VMRURI differs. A cancellation that
    /// still has a matching updated meeting and keeps the same VMR only gets logged as a partial
    /// cancel.
    /// </summary>
    private void DeprovisionVMRsForCancelledMeetings(UpdatedMeetingResponse responses)
    {
        foreach (ScheduledMeeting meeting in responses.cancelledMeetings)
        {
            ScheduledMeeting updated = responses.updatedMeetings.Find(x =>
                x.meeting.cleanGlobalObjectId == meeting.meeting.cleanGlobalObjectId);

            string title = meeting.MeetingTitle;
            if (meeting.VMRProvisioned)
            {
                if (updated is null || meeting.VMRURI != updated.VMRURI)
                {
                    _logger.JalviviaInformation(string.Format("Meeting '{0}' is cancelled or uri was changed. Deprovisioning VMR.", title));
                    //the provisioned meeting is cancelled
                    //Remove the provisioned meetings that is no longer valid.
                    // We can't await this as the Profiler won't be happy when
                    // it's current step finishes.
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        ProvWrapper.Deprovision(meeting);
                    });
                    continue;
                }
            }
            if (updated is not null)
            {
                _logger.JalviviaInformation(string.Format("Meeting '{0}' is cancelled by one or more endpoints, but not all. Deprovisioning not performed.", title));
            }
        }
    }

    /// <summary>
    /// Queues one unawaited task per cancelled meeting that deletes the meeting's provisioned
    /// gateway records. Single throws unless exactly one configured endpoint matches the gateway
    /// address. The catch then logs the exception and skips the remaining gateways of that meeting,
    /// leaving their records in place.
    /// </summary>
    private void DeprovisionGatewayForCancelledMeetings(UpdatedMeetingResponse responses)
    {
        foreach (ScheduledMeeting meeting in responses.cancelledMeetings)
        {
            Task.Run(async () =>
            {
                try
                {
                    foreach (var gateway in await provisionedGatewayRepository.GetByScheduledMeetingId(meeting.Id.ToString()))
                    {
                        _logger.JalviviaInformation($"Deprovisioning gateway for '{gateway.VideoSystemAddress}' in meeting '{meeting.MeetingTitle}'.");
                        _appSettings.endpoints.Single(x =>
                                x.Alias.EqualsIgnoreCase(gateway.VideoSystemAddress));

                        provisionedGatewayRepository.Delete(gateway.Id);
                    }
                }
                catch (Exception ex)
                {
                    _logger.JalviviaError(ex, "Failed when deprovisioning gateway");
                }
            });
        }
    }

    /// <summary>
    /// Only recurring meetings without an end date trigger the error email; other unsupported
    /// meetings are ignored here.
    /// </summary>
    private void SendEmailAboutNonSupportedMeetings(UpdatedMeetingResponse responses)
    {
        foreach (Meeting meeting in responses.nonSupportedMeetings)
        {
            if (meeting.IsRecurring && !meeting.RecurringInfo.HasEnd)
            {
                mailer.SendErrorMessageToOrganizer(meeting, "error_recurringmeeting");
            }
        }
    }

    /// <summary>
    /// Runs only when FirstSyncGen and LastSyncGen differ. It clears VMR provisioning flags if
    /// deprovisioned, clears each dial entry's OBTP pushed and verified flags, and sets states to
    /// NotConnected unless the meeting is running now. The same changes go to the in-memory meeting
    /// and, through MergeUpsert, to the stored copy.
    /// </summary>
    private void ResetMeetingFlags(ScheduledMeeting meeting)
    {
        if (meeting.FirstSyncGen != meeting.LastSyncGen)
        {
            if (meeting.VMRDeProvisioned)
            {
                meeting.VMRProvisioned = false;
                meeting.VMRDeProvisioned = false;
            }
            bool setParticipantsDisconnected = false;
            foreach (ScheduledParticipant participant in meeting.participants)
            {
                foreach (var info in participant.DialInfo)
                {
                    info.OBTPMessagePushed = false;
                    info.OBTPMessageVerified = false;
                }

                // True when the meeting is not in progress. For a 10:00–11:00 meeting, at 09:00
                // states are reset, while at 10:30 they are kept.
                if (!(meeting.meeting.starttime <= DateTime.UtcNow && meeting.meeting.endtime >= DateTime.UtcNow))
                {
                    _logger.JalviviaDebug(
                        $"Meeting \"{meeting.MeetingTitle}\" at {meeting.meeting.starttime}-{meeting.meeting.endtime} has been updated.");
                    foreach (var info in participant.DialInfo)
                    {
                        info.state = ScheduledParticipantStateEnum.NotConnected;
                    }

                    setParticipantsDisconnected = true;
                }
            }

            ScheduledMeetingRepository.MergeUpsert(meeting, x =>
            {
                if (x.VMRDeProvisioned)
                {
                    x.VMRProvisioned = false;
                    x.VMRDeProvisioned = false;
                }

                foreach (ScheduledParticipant participant in x.participants)
                {
                    foreach (var info in participant.DialInfo)
                    {
                        info.OBTPMessagePushed = false;
                        info.OBTPMessageVerified = false;
                    }

                    if (setParticipantsDisconnected)
                    {
                        foreach (var info in participant.DialInfo)
                        {
                            info.state = ScheduledParticipantStateEnum.NotConnected;
                        }
                    }
                }
            });
        }
    }

    /// <summary>
    /// Sends dial-in info for meetings with a URI that have not ended. Non-recurring meetings
    /// always send. In a recurring series only the first entry per cleanGlobalObjectId in the batch
    /// can send, and not if its change type is MET_NonRecurrentInstance. Skipped ones are marked
    /// InvitationSentToParticipants in the store.
    /// </summary>
    private void SendDialInInfoToParticipants(
        ScheduledMeeting meeting,
        List<string> recurringMeetingsSentInfoFor)
    {
        // This info is really only sent for invitations, which are created for UC meetings
        if (!string.IsNullOrWhiteSpace(meeting.URI) && meeting.meeting.endtime > DateTime.UtcNow)
        {
            bool shouldSend = true;
            _logger.JalviviaDebug($"SendDialInInfoToParticipants: is it recurring? {meeting.meeting.IsRecurring}");
            if (meeting.meeting.IsRecurring)
            {
                if (recurringMeetingsSentInfoFor.Contains(meeting.meeting.cleanGlobalObjectId))
                {
                    shouldSend = false;
                }
                else if (meeting.meeting.RecurringInfo.ChangeType == MeetingChangeTypeEnum.MET_NonRecurrentInstance)
                {
                    shouldSend = false;
                }
                // Recorded whether or not this entry sent, so later entries of the same series in
                // this batch are skipped.
                recurringMeetingsSentInfoFor.Add(meeting.meeting.cleanGlobalObjectId);
            }

            if (shouldSend)
            {
                mailer.SendDialinInfo(meeting, false);
            }
            else
            {
                ScheduledMeetingRepository.MergeUpsert(meeting, x =>
                    x.InvitationSentToParticipants = true);
            }
        }
    }

    /// <summary>
    /// Refreshes Polycom token and hybrid calendar bodies for participants whose incompatibility
    /// check is done and who either need no gateway or already have a GatewayId. The configured
    /// endpoint is found by matching its alias to the participant's email address, ignoring case,
    /// and each of its video systems is processed.
    /// </summary>
    private void SpecialHandlingForPolycomAndHybrid(UpdatedMeetingResponse responses)
    {
        foreach (ScheduledMeeting scheduledMeeting in responses.updatedMeetings)
        {
            foreach (ScheduledParticipant participant in scheduledMeeting.participants)
            {
                if (!participant.IncompatibilityChecked)
                {
                    continue;
                }

                if (!participant.NeedsGateway || !string.IsNullOrEmpty(participant.GatewayId))
                {
                    foreach (var endpoint in _appSettings.endpoints.Find(x => x.Alias.EqualsIgnoreCase(participant.EmailAddress)).VideoSystems)
                    {
                        CheckUpdatePolycomToken(scheduledMeeting, participant, endpoint);

                        if (CalendarAPI.SupportsHybridCalendar)
                        {
                            CheckUpdateHybridCalendarToken(scheduledMeeting, participant, endpoint);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Exits early on null inputs, non-Polycom endpoint types, InsertHybridCalendar off, a
    /// CloudOnly first preference, or an empty resolved URI. Otherwise it asks the calendar
    /// integration to check the endpoint's body for this participant's uniqueId against insertUri.
    /// </summary>
    private void CheckUpdateHybridCalendarToken(ScheduledMeeting scheduledMeeting, ScheduledParticipant participant, EndpointHardware endpoint)
    {
        if (endpoint is null || scheduledMeeting is null || participant is null || endpoint.EndpointType != EndpointType.Polycom || !endpoint.InsertHybridCalendar)
            return;

        var alias = endpoint.GetAlias(_appSettings.endpoints);

        var firstAvailablePreference = connectivityPreferenceChecker.GetFirstAvailablePreference(endpoint, scheduledMeeting);
        if (firstAvailablePreference == ConnectivityType.CloudOnly)
        {
            return;
        }
        string insertUri = _dialInUriResolver.Resolve(scheduledMeeting.URI, firstAvailablePreference, endpoint, participant, scheduledMeeting);
        if (string.IsNullOrEmpty(insertUri))
        {
            return;
        }

        _logger.JalviviaInformation($"Endpoint {alias} has Hybrid Calendar; verifying body.");
        CalendarAPI.checkAndUpdateHybridCalendarInsert(alias, participant.uniqueId, insertUri);
    }

    /// <summary>
    /// Exits early on null inputs, endpoints without the polycom flag or InsertPolycomTokens, or
    /// EnablePolyTokenInsert switched off, and when no URI resolves. Unlike the hybrid check, a
    /// CloudOnly preference does not stop it.
    /// </summary>
    private void CheckUpdatePolycomToken(ScheduledMeeting scheduledMeeting, ScheduledParticipant participant, EndpointHardware endpoint)
    {
        var alias = endpoint.GetAlias(_appSettings.endpoints);

        if (endpoint is null || scheduledMeeting is null || participant is null || !endpoint.polycom || !endpoint.InsertPolycomTokens || !_appSettings.AdvancedSettings.EnablePolyTokenInsert)
            return;

        var firstAvailablePreference = connectivityPreferenceChecker.GetFirstAvailablePreference(endpoint, scheduledMeeting);
        string insertUri = _dialInUriResolver.Resolve(scheduledMeeting.URI, firstAvailablePreference, endpoint, participant, scheduledMeeting);
        if (string.IsNullOrEmpty(insertUri))
        {
            return;
        }

        _logger.JalviviaInformation($"Endpoint {alias} is Polycom; verifying body for meeting '{scheduledMeeting.MeetingTitle}' with uri {insertUri}.");
        CalendarAPI.checkAndUpdateBodywithPolycomToken(alias, participant.uniqueId, insertUri);
    }

    /// <summary>
    /// Drains the Polycom token queue until Dequeue returns null, refreshing every video system of
    /// each queued participant's endpoint. Any exception is logged and stops draining; entries not
    /// yet dequeued wait for a later iteration.
    /// </summary>
    private void SpecialHandlingForPolycomTokenWithConnect()
    {
        try
        {
            MeetingParticipant meetingParticipant = polycomTokenUpdateQueue.Dequeue();
            while (meetingParticipant is not null)
            {
                var endpoint = _appSettings.endpoints.Find(x => x.Alias.EqualsIgnoreCase(meetingParticipant.EmailAddress));
                var scheduledMeeting = ScheduledMeetingRepository.Get(meetingParticipant.MeetingId);
                // The meeting may no longer be stored, which leaves both values null. The
                // CheckUpdate methods then return without acting.
                var participant = scheduledMeeting?.participants?.FirstOrDefault(x => x.EmailAddress.EqualsIgnoreCase(endpoint.Alias));
                foreach (var sys in endpoint.VideoSystems)
                {
                    CheckUpdatePolycomToken(scheduledMeeting, participant, sys);

                    if (CalendarAPI.SupportsHybridCalendar)
                    {
                        CheckUpdateHybridCalendarToken(scheduledMeeting, participant, sys);
                    }
                }

                meetingParticipant = polycomTokenUpdateQueue.Dequeue();
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, "Error when updating body with polycom token: " +
                                      ex.Message);
        }
    }
}
