/*
 * Runs a periodic OBTP pass over scheduled meetings in the next 24 hours, read for the last
 * completed calendar sync generation. Each pass first pushes OBTP to the endpoints of ready
 * participants who still have an unpushed dial info, plus any aliases taken from the force-OBTP
 * repository. When the verify interval has elapsed, it then walks each meeting to mail dial-in
 * info and, inside the start/end buffer window, verifies or rewrites OBTP on the matching video
 * systems. Once an hour a background task resends dial-in mails and, in co-exist mode, re-verifies
 * every OBTP-enabled endpoint. Work is spread over ObtpThreads workers draining concurrent queues,
 * and each worker stops taking items once the restart service reports a restart. Timestamps, the
 * hourly flag and per-video-system admin-notification flags carry state between passes.
 */
using System.Collections.Concurrent;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Models.Join;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.Wrappers;

namespace DorviLia.SMS.Service.Threads
{
    /// <summary>
    /// Registered with the restart service as a critical service, so its loop state is reported
    /// through IsRunning.
    /// </summary>
    internal class CiscoOBTPThread : RunAsThread, ICriticalService
    {
        /// <summary>
        /// Starts at MinValue so the hourly block runs on the first pass; it is set only when the
        /// background task finishes.
        /// </summary>
        private DateTime LastRunHourlySync = DateTime.MinValue;
        /// <summary>
        /// Starts at MinValue so the first pass always verifies; it is set after each verification
        /// run completes.
        /// </summary>
        private DateTime _lastObtpVerify = DateTime.MinValue;
        /// <summary>
        /// Set on the loop thread before the hourly task starts and cleared by that task, so later
        /// passes skip the hourly block while a run is still in progress.
        /// </summary>
        private bool HourlySyncInProgress;


        private readonly ILogger<CiscoOBTPThread> _logger;
        private readonly ApplicationSettings _appSettings;

        private readonly IOBTPManagerFactory OBTPManagerFactory;
        private readonly CiscoOBTPWrapper _ciscoObtpWrapper;
        private readonly ScheduledMeetingRepository scheduledMeetingRepository;
        private readonly Appliance.Core.Library.Database.CoreMeetingRepository _coreMeetingRepository;
        private readonly NotificationManager _notificationManager;
        private readonly RecurringMeetingRepository recurringMeetingRepository;
        private readonly CalendarSyncStatusRepository calendarSyncStatusRepository;
        private readonly RequestRestartService requestRestartService;
        private readonly VideoSystemStatusRepository videoSystemStatusRepository;
        private readonly EndpointRepository endpointRepository;
        private readonly ForceObtpRepository _forceObtpRepository;
        private readonly ObtpPolicy obtpPolicy;
        private readonly IEndpointStateHelper endpointStateHelper;
        private readonly ObtpFailureTracker _obtpFailureTracker;
        private readonly EmailWrapper Mailer;
        private readonly IMiniProfiler _joinMiniProfiler;

        public bool IsRunning => IsWorkerloopRunning;

        public CiscoOBTPThread(ILogger<CiscoOBTPThread> logger, ApplicationSettings appsettings, EmailWrapper msg, IOBTPManagerFactory OBTPManagerFactory, CiscoOBTPWrapper ciscoObtpWrapper, ScheduledMeetingRepository scheduledMeetingRepository, RecurringMeetingRepository recurringMeetingRepository, CalendarSyncStatusRepository calendarSyncStatusRepository, RequestRestartService requestRestartService, VideoSystemStatusRepository videoSystemStatusRepository, EndpointRepository endpointRepository, ObtpPolicy obtpPolicy, IEndpointStateHelper endpointStateHelper, ForceObtpRepository forceObtpRepository, IMiniProfiler joinMiniProfiler, Appliance.Core.Library.Database.CoreMeetingRepository coreMeetingRepository, NotificationManager notificationManager, ObtpFailureTracker obtpFailureTracker)
            : base(logger, nameof(CiscoOBTPThread), (int)appsettings.AdvancedSettings.ObtpThreadInterval.TotalSeconds)
        {
            _logger = logger;
            _appSettings = appsettings;
            Mailer = msg;
            this.OBTPManagerFactory = OBTPManagerFactory;
            _ciscoObtpWrapper = ciscoObtpWrapper;
            this.scheduledMeetingRepository = scheduledMeetingRepository;
            _coreMeetingRepository = coreMeetingRepository;
            _notificationManager = notificationManager;
            this.recurringMeetingRepository = recurringMeetingRepository;
            this.calendarSyncStatusRepository = calendarSyncStatusRepository;
            this.requestRestartService = requestRestartService;
            this.videoSystemStatusRepository = videoSystemStatusRepository;
            this.endpointRepository = endpointRepository;
            this.obtpPolicy = obtpPolicy;
            this.endpointStateHelper = endpointStateHelper;
            _forceObtpRepository = forceObtpRepository;
            _joinMiniProfiler = joinMiniProfiler;
            // Registers this instance with the restart service, which then exposes its
            // cancellation token and restart flag to every worker below.
            requestRestartService.RegisterCriticalService(this);
            _obtpFailureTracker = obtpFailureTracker;
        }

        /// <summary>
        /// Gets the list of participant email addresses that need OBTP push,
        /// ordered by meeting start time (meetings starting soonest first).
        /// </summary>
        internal List<string> GetParticipantsNeedingOBTP(
            List<ScheduledMeeting> meetings)
        {
            // Sorting meetings by start time before flattening puts the emails of the soonest
            // meetings first, so the push queue serves them first. A participant is kept only if
            // the wrapper reports it ready and at least one of its dial infos is not yet pushed; a
            // participant with no dial info is dropped. Example: a 09:00 meeting with b and a
            // 10:00 meeting with a and b gives [b, a]. This Distinct is case-sensitive; WorkerLoop
            // removes case variants afterwards.
            return meetings
                .OrderBy(m => m.meeting.starttime)
                .SelectMany(sm => sm.participants)
                .Where(sp => _ciscoObtpWrapper.IsParticipantReady(sp)
                          && sp.DialInfo.Any(di => !di.OBTPMessagePushed))
                .Select(sp => sp.EmailAddress)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// One pass runs three phases in order: pushing, verifying, then an optional hourly task.
        /// Each phase uses the meeting list loaded at the start of the pass.
        /// </summary>
        public override void WorkerLoop()
        {
            // Exit immediately if restart is in progress
            if (requestRestartService.IsRestartRequested)
            {
                // Returning before the profiler is started means the Stop call at the end is
                // skipped as well, so Start and Stop stay paired.
                return;
            }
            _joinMiniProfiler.Start(ThreadName);
            using (_joinMiniProfiler.Step("OBTP WorkerLoop"))
            {
                int GenerationToLookFor = calendarSyncStatusRepository.GetLastCompletedSyncGeneration();
                // With IgnoreSyncGen set, the query asks for the generation one above the last
                // completed one.
                if (_appSettings.AdvancedSettings.IgnoreSyncGen) { GenerationToLookFor++; }

                var MeetingsNext24Hrs = new List<ScheduledMeeting>();
                using (_joinMiniProfiler.Step("Find All Meetings In Next 24 Hours"))
                {
                    MeetingsNext24Hrs = scheduledMeetingRepository.FindMeetingsNext24Hrs(GenerationToLookFor, false);
                }

                // Get participants from scheduled meetings that need OBTP push
                var participantEmails = GetParticipantsNeedingOBTP(MeetingsNext24Hrs);
                var activeCallerAliases = new List<string>();
                using (_joinMiniProfiler.Step("forceObtpRepository.GetAndClearAliases"))
                {
                    // Each alias returned here is queued for a push in this pass alongside the
                    // participant emails, whether or not it belongs to a meeting.
                    activeCallerAliases = _forceObtpRepository.GetAndClearAliases();
                }
                participantEmails.AddRange(activeCallerAliases);
                // Removes duplicates ignoring case, so an alias that differs from a participant
                // email only in case is pushed once.
                participantEmails = participantEmails.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                // Queue of participants needing OBTP push
                var obtpQueue = new ConcurrentQueue<string>(participantEmails);
                // This count is the number of Parallel.For iterations, and each iteration is one
                // worker draining the shared queue. A value of zero or less runs no workers, so
                // nothing is pushed or verified.
                var obtpThreadCount = _appSettings.AdvancedSettings.ObtpThreads;

                // Run worker threads - they stop if RequestRestart is set
                using (_joinMiniProfiler.Step("Pushing OBTP"))
                {
                    // Parallel.For returns only after every worker has finished. The verification
                    // phase therefore never overlaps the pushes, and TryDequeue hands each alias
                    // to exactly one worker.
                    Parallel.For(0, obtpThreadCount, (i) =>
                    {
                        string alias;
                        while (obtpQueue.TryDequeue(out alias))
                        {
                            if (requestRestartService.IsRestartRequested)
                            {
                                // Only this worker stops; the others stop on their own next check.
                                // The alias already dequeued and any left in the queue are not
                                // pushed in this pass.
                                break;
                            }
                            using (_joinMiniProfiler.Step("OBTP " + alias))
                            {
                                PushOBTPToEndpoint(alias, requestRestartService.CancellationToken);
                            }
                        }
                    });
                }

                // Queue of meetings for verification/update
                var meetingsQueue = new ConcurrentQueue<ScheduledMeeting>(
                    MeetingsNext24Hrs.Where(m => m.participants.Any(p => _ciscoObtpWrapper.IsParticipantReady(p))));

                // Find meetings were at least one participant already got OBTP
                var sentMeetings = MeetingsNext24Hrs.Where(m => m.participants.Any(p => _ciscoObtpWrapper.IsParticipantReady(p) && p.DialInfo.Any(di => di.OBTPMessagePushed))).ToList();

                // Example: last verify at 10:00 with a 5-minute interval means the first pass
                // after 10:05 verifies.
                bool isTimeToVerify = IsTimeToVerify(_lastObtpVerify, _appSettings.AdvancedSettings.ObtpVerifyThreadInterval);
                if (isTimeToVerify)
                {
                    using (_joinMiniProfiler.Step("Send Dial Info and Verify OBTP"))
                    {
                        Parallel.For(0, obtpThreadCount, (i) =>
                        {
                            ScheduledMeeting meeting;
                            while (meetingsQueue.TryDequeue(out meeting))
                            {
                                if (requestRestartService.IsRestartRequested)
                                {
                                    break;
                                }
                                // Send dial info just before meeting starts
                                using (_joinMiniProfiler.Step("SendDialInInfoJustBeforeMeetingStart"))
                                {
                                    // Runs for every queued meeting before the buffer check; the
                                    // method applies its own time window.
                                    SendDialInInfoJustBeforeMeetingStart(meeting);
                                }

                                // Verify OBTP
                                if (meeting.meeting.starttime.AddMinutes(_appSettings.StartBuffer * -1) < DateTime.UtcNow)
                                {
                                    if (DateTime.UtcNow < meeting.meeting.endtime.AddMinutes(_appSettings.EndBuffer))
                                    {
                                        SendDialInInfoIfModifiedRecurringMeeting(meeting);
                                        // Device verification inside the window happens only if
                                        // IsObtpVerifyInBufferOn or co-exist mode is set;
                                        // otherwise only the dial-in mail check runs.
                                        if (_appSettings.AdvancedSettings.IsObtpVerifyInBufferOn || _appSettings.enableCoExistMode)
                                        {
                                            using (_joinMiniProfiler.Step("VerifyOBTPMessages"))
                                            {
                                                VerifyOBTPMessages(meeting, sentMeetings);
                                            }
                                        }
                                    }
                                }
                            }
                        });
                    }
                    // Stamped after all workers return, even if a restart cut them short, so the
                    // interval counts from the end of this run.
                    _lastObtpVerify = DateTime.UtcNow;
                }

                // All three conditions must hold: more than an hour since the last hourly run
                // finished, no run in progress, and no restart requested.
                if (LastRunHourlySync < DateTime.UtcNow.AddHours(-1) && !HourlySyncInProgress && !requestRestartService.IsRestartRequested)
                {
                    HourlySyncInProgress = true;

                    using (_joinMiniProfiler.Step("Once an hour"))
                    {
                        // The task is not awaited, so the pass ends and the profiler stops while
                        // the hourly work continues in the background.
                        Task.Run(() =>
                        {
                            using (_joinMiniProfiler.Step("SendMissingDialInInfo"))
                            {
                                SendMissingDialInInfo(sentMeetings);
                            }
                            if (_appSettings.enableCoExistMode)
                            {
                                using (_joinMiniProfiler.Step("VerifyOBTPMessagesForAllMeetingsNext24Hrs"))
                                {
                                    VerifyOBTPMessagesForAllMeetingsNext24Hrs(sentMeetings);
                                }
                            }
                            // Both methods above catch their own exceptions, so these assignments
                            // are reached after a failure too. The next hourly run is then
                            // measured from the end of this one.
                            LastRunHourlySync = DateTime.UtcNow;
                            HourlySyncInProgress = false;
                        });
                    }
                }
            }
            _joinMiniProfiler.Stop();
        }

        /// <summary>
        /// Strictly greater: a pass landing exactly on lastVerify plus interval waits for the next
        /// pass.
        /// </summary>
        internal bool IsTimeToVerify(DateTime lastVerify, TimeSpan interval)
        {
            DateTime nextCheck = lastVerify.Add(interval);
            return DateTime.UtcNow > nextCheck;
        }

        /// <summary>
        /// Iterates every configured endpoint rather than the meetings, so each endpoint gets a
        /// full OBTP set for its upcoming meetings. An exception stops the remaining endpoints for
        /// this hourly run.
        /// </summary>
        private void VerifyOBTPMessagesForAllMeetingsNext24Hrs(List<ScheduledMeeting> meetingsNext24Hrs)
        {
            _logger.JalviviaInformation("OBTPThread - Running Hourly verification of OBTP in co-exist mode on all endpoints.");
            try
            {
                foreach (Endpoint ep in _appSettings.endpoints)
                {
                    // Only video systems with OBTP enabled, no hybrid calendar insertion and a
                    // type other than TEAMS are processed.
                    foreach (EndpointHardware videoSystem in ep.VideoSystems.FindAll(x => x.obtp && !x.InsertHybridCalendar && x.EndpointType != EndpointType.TEAMS))
                    {
                        // Refreshes the stored IP address before any device call.
                        videoSystem.SystemIPAddress = endpointRepository.GetVideoSystemIpAddress(videoSystem);
                        // Unlike VerifyOBTPMessages, no EndBuffer is added: a meeting that ended
                        // even a minute ago is excluded.
                        var meetings = meetingsNext24Hrs.FindAll(x =>
                            x.participants.Any(y => y.EmailAddress.EqualsIgnoreCase(ep.Alias)) &&
                            x.meeting.endtime >= DateTime.UtcNow);
                        meetings = meetings.Where(e => obtpPolicy.ShouldSendOBTP(e, videoSystem)).ToList();
                        var connectivityState = endpointStateHelper.GetEndpointConnectivityState(videoSystem);
                        // Unknown counts as reachable, so only an endpoint reported in another
                        // state is skipped.
                        bool isEndpointReachable = connectivityState == EndpointConnectivityState.Reachable
                                                 || connectivityState == EndpointConnectivityState.Unknown;

                        bool setStatus = false;
                        string error = null;

                        if (!isEndpointReachable)
                        {
                            _logger.JalviviaWarning($"Endpoint {ep.Alias} is not reachable, will not update One-Button-To-Push information");
                            error = $"Device is not reachable, will not update One-Button-To-Push information.";
                        }
                        else
                        {
                            foreach (var m in meetings.Where(x => x.CoreMeeting == null))
                            {
                                // CoreMeeting is filled only where missing. The meeting objects
                                // are shared across endpoints, so each is loaded at most once per
                                // run.
                                m.CoreMeeting = _coreMeetingRepository.GetMeeting_byExternalIdentifier("JoinScheduledMeetingId", m.Id.ToString());
                            }
                            // Assumed successful unless both verify and update fail.
                            setStatus = true;
                            var worker = OBTPManagerFactory.GetObtpEndpointManager(videoSystem);
                            if (!worker.verifyOBTP(videoSystem, meetings, ep.Alias, ep.addOrganizerToSubject, ep.deleteSubject, requestRestartService.CancellationToken))
                            {
                                // A false result caused by cancellation becomes an exception here.
                                // The filtered catch below swallows it, so no status is written
                                // for this video system.
                                requestRestartService.CancellationToken.ThrowIfCancellationRequested();
                                if (!worker.updateOBTP(videoSystem, meetings, ep.Alias, ep.addOrganizerToSubject, ep.deleteSubject, requestRestartService.CancellationToken))
                                {
                                    requestRestartService.CancellationToken.ThrowIfCancellationRequested();
                                    _logger.JalviviaError($"Could not update endpoint {ep.Alias} with One-Button-To-Push information.");
                                    error = $"Could not update device with One-Button-To-Push information.";
                                    setStatus = false;
                                }
                            }
                        }

                        // Written for every processed video system, including unreachable ones,
                        // which get false plus an error text.
                        videoSystemStatusRepository.SetObtpStatus(videoSystem.VideoSystemId, ep.Alias, setStatus, error);
                    }
                }
            }
            catch (OperationCanceledException) when (requestRestartService.CancellationToken.IsCancellationRequested)
            {
                // restart requested
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "OBTPThread - Hourly update when enableCoExistMode");
            }
        }

        /// <summary>
        /// Does nothing unless UpdateSendersCalendar is set. CoreMeeting is always reloaded here,
        /// not only when missing, and the first exception stops mailing the remaining meetings.
        /// </summary>
        private void SendMissingDialInInfo(List<ScheduledMeeting> meetingsNext24Hrs)
        {
            try
            {
                if (_appSettings.UpdateSendersCalendar)
                {
                    foreach (var m in meetingsNext24Hrs)
                    {
                        m.CoreMeeting = _coreMeetingRepository.GetMeeting_byExternalIdentifier("JoinScheduledMeetingId", m.Id.ToString());
                        Mailer.SendDialinInfo(m, true);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "OBTPThread - Verify email bodies");
            }
        }

        /// <summary>
        /// Checks whether an OBTP call should even be attempted for the given video system.
        /// </summary>
        private bool ShouldTryObtp(EndpointHardware videoSystem)
        {
            // Does not check the obtp flag; PushOBTPToEndpoint checks it before calling.
            if (videoSystem.InsertHybridCalendar) { return false; }

            var connectivityState = endpointStateHelper.GetEndpointConnectivityState(videoSystem);
            // Only NotReachable blocks the call; Unknown and Reachable both allow it.
            if (connectivityState == EndpointConnectivityState.NotReachable) { return false; }

            return true;
        }

        /// <summary>
        /// Handles one meeting. For each participant dial info still unverified (or every dial info
        /// in co-exist mode), it verifies or rewrites the endpoint's whole upcoming OBTP set.
        /// Verified flags are then persisted in a single merge per meeting.
        /// </summary>
        private void VerifyOBTPMessages(ScheduledMeeting meeting, List<ScheduledMeeting> meetingsNext24Hrs)
        {
            try
            {
                // Collects one update per verified dial info into a multicast delegate, passed to
                // MergeUpsert once at the end.
                Action<ScheduledMeeting> callback = null;
                bool isMeetingDirty = false;
                foreach (ScheduledParticipant participant in meeting.participants.Where(
                             p => p.DialInfo.Any(d => !d.OBTPMessageVerified) || _appSettings.enableCoExistMode))
                {
                    foreach (var dialInfo in participant.DialInfo.Where(
                                 d => !d.OBTPMessageVerified || _appSettings.enableCoExistMode))
                    {
                        // Participants whose email matches no configured endpoint alias, compared
                        // ignoring case, are skipped.
                        var epSettings = _appSettings.endpoints.Find(x => x.Alias.EqualsIgnoreCase(participant.EmailAddress));
                        if (epSettings != null)
                        {
                            // The dial info names the video system, so an endpoint with several
                            // systems is checked only on the system the dial info refers to.
                            var videoSystem = epSettings.VideoSystems.Where(v => v.VideoSystemId == dialInfo.VideoSystemId).FirstOrDefault();
                            if (videoSystem != null && videoSystem.obtp && !videoSystem.InsertHybridCalendar && obtpPolicy.ShouldSendOBTP(meeting, videoSystem))
                            {
                                var connectivityState = endpointStateHelper.GetEndpointConnectivityState(videoSystem);
                                bool isEndpointReachable = connectivityState == EndpointConnectivityState.Reachable
                                                         || connectivityState == EndpointConnectivityState.Unknown;
                                bool sendOkToAdmin = false;
                                bool setStatus = false;
                                string error = null;

                                if (isEndpointReachable)
                                {
                                    videoSystem.SystemIPAddress = endpointRepository.GetVideoSystemIpAddress(videoSystem);
                                    DateTime beforeFind = DateTime.UtcNow;
                                    // Gathers every meeting of this endpoint that has not ended
                                    // more than EndBuffer minutes ago, so the device receives its
                                    // full set, not just the current meeting.
                                    var meetings = meetingsNext24Hrs.FindAll(x => x.participants.Any(y => y.EmailAddress.EqualsIgnoreCase(epSettings.Alias)) && x.meeting.endtime.AddMinutes(_appSettings.EndBuffer) >= DateTime.UtcNow);
                                    meetings = meetings.Where(e => obtpPolicy.ShouldSendOBTP(e, videoSystem)).ToList();
                                    foreach (var sm in meetings.Where(x => x.CoreMeeting == null))
                                    {
                                        sm.CoreMeeting = _coreMeetingRepository.GetMeeting_byExternalIdentifier("JoinScheduledMeetingId", sm.Id.ToString());
                                    }
                                    DateTime afterFind = DateTime.UtcNow;
                                    _logger.JalviviaDebug($"Search for endpoints in all next-24-hours-meetings took {(afterFind - beforeFind).TotalMilliseconds} milliseconds.");
                                    if (_appSettings.enableCoExistMode)
                                        _logger.JalviviaDebug($"Verifying One-Button-To-Push information continously for endpoint {epSettings.Alias} from {_appSettings.StartBuffer} minutes before meeting '{meeting.MeetingTitle}' starts till {_appSettings.EndBuffer} minutes after the meeting ends.");
                                    else
                                        _logger.JalviviaInformation($"Verifying One-Button-To-Push information for endpoint {epSettings.Alias} {_appSettings.StartBuffer} minutes before meeting '{meeting.MeetingTitle}' starts.");

                                    // Check if we can verify OBTP information ok for this endpoint
                                    var worker = OBTPManagerFactory.GetObtpEndpointManager(videoSystem);
                                    // On a false result, updateOBTP below rewrites the device; a
                                    // successful rewrite does not mark the dial info verified, so
                                    // it is checked again on a later pass.
                                    if (worker.verifyOBTP(videoSystem, meetings, epSettings.Alias, epSettings.addOrganizerToSubject, epSettings.deleteSubject, requestRestartService.CancellationToken))
                                    {
                                        setStatus = true;
                                        _logger.JalviviaInformation($"OBTP information OK.");
                                        // Make sure MeetingParticipantDI.OBTPMessageVerified is set to true in database
                                        // so DeleteMeetingsStartingUpTo will be able to detect that OBTP was sent OK
                                        // in case this verification is the first successful one for this endpoint.
                                        callback += (x) => x.participants.Find(p => p.EmailAddress.EqualsIgnoreCase(epSettings.Alias)).DialInfo.Find(d => d.VideoSystemId == dialInfo.VideoSystemId).OBTPMessageVerified = true;
                                        isMeetingDirty = true;
                                        // A success resets the failure count. If the admin was
                                        // told about a failure earlier, a recovery notice follows
                                        // below.
                                        _obtpFailureTracker.ClearFailures(videoSystem.VideoSystemId);
                                        if (videoSystem.ErrorMessageSentToAdmin)
                                        {
                                            sendOkToAdmin = true;
                                        }
                                    }
                                    else
                                    {
                                        // Turns a cancelled verify into
                                        // OperationCanceledException, which the filtered catch
                                        // swallows before any update is attempted.
                                        requestRestartService.CancellationToken.ThrowIfCancellationRequested();
                                        // Did not verify OBTP information OK for this endpoint, so try to update the OBTP information for this endpoint
                                        if (worker.updateOBTP(videoSystem, meetings, epSettings.Alias, epSettings.addOrganizerToSubject, epSettings.deleteSubject, requestRestartService.CancellationToken))
                                        {
                                            setStatus = true;
                                            _obtpFailureTracker.ClearFailures(videoSystem.VideoSystemId);
                                            if (videoSystem.ErrorMessageSentToAdmin)
                                            {
                                                sendOkToAdmin = true;
                                            }
                                        }
                                        else
                                        {
                                            requestRestartService.CancellationToken.ThrowIfCancellationRequested();
                                            setStatus = false;
                                            error = "Could not update device with One-Button-To-Push information.";
                                            _logger.JalviviaError($"Could not update endpoint {epSettings.Alias} with One-Button-To-Push information. Please check the log for details.");
                                            // The admin is notified once per failure episode, and
                                            // only when RecordFailure returns true. The flag then
                                            // blocks further notices until a success clears it.
                                            if (!videoSystem.ErrorMessageSentToAdmin)
                                            {
                                                if (_obtpFailureTracker.RecordFailure(videoSystem.VideoSystemId))
                                                {
                                                    _notificationManager.notifyAdmin(NotificationTypes.ObtpServiceFailure, $"Could not update endpoint {epSettings.Alias} with One-Button-To-Push information. Please check the log for details.");
                                                    videoSystem.ErrorMessageSentToAdmin = true;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // An unreachable device counts as a failure, feeding the same
                                    // tracker and one-time admin notice as a failed update.
                                    setStatus = false;
                                    error = "Device is not reachable, will not try to verify One-Button-To-Push information.";
                                    _logger.JalviviaDebug($"Endpoint {epSettings.Alias} is not reachable, will not try to verify One-Button-To-Push information.");
                                    if (!videoSystem.ErrorMessageSentToAdmin)
                                    {
                                        if (_obtpFailureTracker.RecordFailure(videoSystem.VideoSystemId))
                                        {
                                            _notificationManager.notifyAdmin(NotificationTypes.ObtpServiceFailure, $"Endpoint {epSettings.Alias} is not reachable, will not try to verify One-Button-To-Push information.");
                                            videoSystem.ErrorMessageSentToAdmin = true;
                                        }
                                    }
                                }

                                // Sent only when the system had a failure notice outstanding and
                                // this attempt succeeded. Clearing the flag re-arms the failure
                                // notice.
                                if (sendOkToAdmin)
                                {
                                    _logger.JalviviaDebug($"OBTP information for endpoint '{epSettings.Alias}' now verified OK after an unsuccessful attempt last time. Sending an OK message to the admin.");
                                    _notificationManager.notifyAdmin(NotificationTypes.ObtpServiceRecovered, $"OBTP information for endpoint {epSettings.Alias} verified OK after verification failed previous time.");
                                    videoSystem.ErrorMessageSentToAdmin = false;
                                    _obtpFailureTracker.ClearFailures(videoSystem.VideoSystemId);
                                }

                                // One status row per processed dial info, written whatever the
                                // outcome.
                                videoSystemStatusRepository.SetObtpStatus(videoSystem.VideoSystemId, epSettings.Alias, setStatus, error);
                            }
                        }
                    }
                }
                // Merged only when at least one verify succeeded. CoreMeeting is reloaded first
                // and all collected updates go in one MergeUpsert call.
                if (isMeetingDirty)
                {
                    meeting.CoreMeeting = _coreMeetingRepository.GetMeeting_byExternalIdentifier("JoinScheduledMeetingId", meeting.Id.ToString());
                    scheduledMeetingRepository.MergeUpsert(meeting, callback);
                }
            }
            catch (OperationCanceledException) when (requestRestartService.CancellationToken.IsCancellationRequested)
            {
                // restart requested
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex);
            }
        }

        /// <summary>
        /// Mails dial-in info inside the buffer window if it has not yet been sent at the start
        /// buffer, and either the setting requires it or a recurring meeting's URI changed.
        /// </summary>
        private void SendDialInInfoIfModifiedRecurringMeeting(ScheduledMeeting meeting)
        {
            try
            {
                bool maybeResend = false;
                if (meeting.meeting.IsRecurring)
                {
                    var databaseRecurringMeetingInfo = recurringMeetingRepository.GetRecurringMeetingByUniqueGlobalMeetingId(meeting.meeting.cleanGlobalObjectId);
                    if (databaseRecurringMeetingInfo != null)
                    {
                        // A stored URI counts only when non-blank. Example: stored FoundURI "a"
                        // with the meeting now at "b" marks a resend, while a blank stored value
                        // never does.
                        if ((!string.IsNullOrWhiteSpace(databaseRecurringMeetingInfo.FoundURI) && meeting.URI != databaseRecurringMeetingInfo.FoundURI) || (!string.IsNullOrWhiteSpace(databaseRecurringMeetingInfo.GlobalVMRURI) && meeting.URI != databaseRecurringMeetingInfo.GlobalVMRURI))
                        {
                            maybeResend = true;
                        }
                    }
                }
                // Both sides of the non-short-circuit | are plain booleans, so the result matches
                // ||.
                if (!meeting.InvitationSentToParticipantsAtStartupBuffer && (_appSettings.SendDialInInfoAtStartBuffer | maybeResend))
                {
                    // Virtual meetings are mailed only once their VMR is provisioned; every other
                    // meeting type is mailed directly.
                    if (meeting.BasicMeetingType != Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.VIRTUAL || (meeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.VIRTUAL && meeting.VMRProvisioned))
                    {
                        meeting.CoreMeeting = _coreMeetingRepository.GetMeeting_byExternalIdentifier("JoinScheduledMeetingId", meeting.Id.ToString());
                        Mailer.SendDialinInfo(meeting, true);
                        // Records the sent flag. Both this method and
                        // SendDialInInfoJustBeforeMeetingStart return without mailing for a
                        // meeting whose flag is set.
                        scheduledMeetingRepository.MergeUpsert(meeting, x => x.InvitationSentToParticipantsAtStartupBuffer = true);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "SendDialInInfoIfModifiedRecurringMeeting");
            }
        }

        private void SendDialInInfoJustBeforeMeetingStart(ScheduledMeeting meeting)
        {
            // Skips meetings already mailed at the start buffer before any other check.
            if (meeting.InvitationSentToParticipantsAtStartupBuffer) return;

            try
            {
                // Sends only when the mail window opens no later than the verify window. Example:
                // with X = 15 and StartBuffer = 10, mail goes out from 15 minutes before the
                // start. With X = 5 and StartBuffer = 10 this method never sends, leaving it to
                // SendDialInInfoIfModifiedRecurringMeeting inside the buffer window.
                if (_appSettings.StartBuffer <= _appSettings.SendDialInInfoXMinutesBeforeStart)
                {
                    // Meeting start + send invitation start buffer time has passed but meeting is not yet over
                    if (meeting.meeting.starttime.AddMinutes(_appSettings.SendDialInInfoXMinutesBeforeStart * -1) < DateTime.UtcNow)
                    {
                        // Check that we are not too long after meeting end
                        if (DateTime.UtcNow < meeting.meeting.endtime.AddMinutes(_appSettings.EndBuffer))
                        {
                            // Mailing also requires SendDialInInfoAtStartBuffer; without it this
                            // method never sends.
                            if (!meeting.InvitationSentToParticipantsAtStartupBuffer && _appSettings.SendDialInInfoAtStartBuffer)
                            {
                                meeting.CoreMeeting = _coreMeetingRepository.GetMeeting_byExternalIdentifier("JoinScheduledMeetingId", meeting.Id.ToString());
                                Mailer.SendDialinInfo(meeting, true);
                                // Sets the same flag checked at the top, so later passes skip this
                                // meeting.
                                scheduledMeetingRepository.MergeUpsert(meeting, x => x.InvitationSentToParticipantsAtStartupBuffer = true);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex);
            }
        }

        /// <summary>
        /// Pushes OBTP to each eligible video system of one endpoint. A cancelled push ends quietly
        /// when the token was cancelled; any other exception is logged and skips that endpoint's
        /// remaining video systems.
        /// </summary>
        private void PushOBTPToEndpoint(string alias, CancellationToken cancellationToken = default)
        {
            try
            {
                // Matched ignoring case, first match wins. An alias with no configured endpoint,
                // such as one from the force repository, is dropped silently.
                Endpoint ep = _appSettings.endpoints.Find(x => x.Alias.EqualsIgnoreCase(alias));
                if (ep == null)
                {
                    return;
                }

                foreach (var videoSystem in ep.VideoSystems)
                {
                    // Null entries, systems without OBTP and those rejected by ShouldTryObtp are
                    // skipped.
                    if (videoSystem != null && videoSystem.obtp && ShouldTryObtp(videoSystem))
                    {
                        _ciscoObtpWrapper.SendOBTPMessage(_appSettings, videoSystem, ep.Alias, ep.addOrganizerToSubject, ep.deleteSubject, cancellationToken);
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // restart requested
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex);
            }
        }
    }
}
