/*
 * Runs a background worker that drains a queue of meeting ids to email dial-in details and then
 * processes the scheduled meetings for the next 24 hours. For each meeting it dials out to
 * participants' video systems through an MCU manager, disconnects calls that outlive the end time
 * plus buffer, and sends timed end-of-conference messages. All three steps read the meeting's
 * participants and their per-video-system dial records. They write state back with MergeUpsert
 * lambdas that find the participant by email address (ignoring case) and the dial record by
 * VideoSystemId. Each dial-out runs on a thread-pool item with its own retry and polling loop, and
 * that item persists its final state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.Wrappers;

namespace DorviLia.SMS.Service.Threads
{
    /// <summary>
    /// Registers itself with the restart service as a critical service and reports whether its
    /// worker loop is running.
    /// </summary>
    internal class DialOutThread : RunAsThread, ICriticalService
    {
        private readonly ILogger<DialOutThread> _logger;
        private readonly ApplicationSettings _appSettings;
        private readonly CalendarSyncStatusRepository calendarSyncStatusRepository;
        private readonly RequestRestartService requestRestartService;
        private readonly IMCUIntegrationManager mcuIntegrationManager;
        private readonly ScheduledMeetingRepository scheduledMeetingRepository;
        private readonly IMiniProfiler _joinMiniProfiler;
        private readonly SendDialInInfoQueue _sendDialInInfoQueue;
        private readonly EmailWrapper _emailWrapper;

        /// <summary>
        /// Reports the base class's worker-loop flag through the ICriticalService interface that
        /// the restart service receives in the constructor.
        /// </summary>
        public bool IsRunning => IsWorkerloopRunning;


        public DialOutThread(
            ILogger<DialOutThread> logger,
            IMCUIntegrationManager mcuIntegrationManager,
            ApplicationSettings appsettings,
            ScheduledMeetingRepository scheduledMeetingRepository,
            CalendarSyncStatusRepository calendarSyncStatusRepository,
            RequestRestartService requestRestartService,
            IMiniProfiler joinMiniProfiler,
            SendDialInInfoQueue sendDialInInfoQueue,
            EmailWrapper emailWrapper
        ) : base(logger, "DialOutThread", 10)
        {
            _logger = logger;
            _appSettings = appsettings;
            this.scheduledMeetingRepository = scheduledMeetingRepository;
            this.calendarSyncStatusRepository = calendarSyncStatusRepository;
            this.requestRestartService = requestRestartService;
            this.mcuIntegrationManager = mcuIntegrationManager;
            _joinMiniProfiler = joinMiniProfiler;
            _sendDialInInfoQueue = sendDialInInfoQueue;
            _emailWrapper = emailWrapper;
            // Registration happens in the constructor, so every constructed instance is known to
            // the restart service before its loop starts.
            this.requestRestartService.RegisterCriticalService(this);
        }

        public override void WorkerLoop()
        {
            // Once a restart is requested, a pass does nothing at all, so no new emails,
            // dial-outs, disconnects or warnings start.
            if (requestRestartService.IsRestartRequested) return;

            _joinMiniProfiler.Start(ThreadName);
            using (_joinMiniProfiler.Step("DialOutThread WorkerLoop"))
            {
                // The dial-in queue is drained before the MCU check, so queued emails are still
                // sent when no MCU is configured.
                SendDialInInfoFromQueue();
                var mcuConfigs = _appSettings.GetAllMCUs();
                if (!mcuConfigs.Any()) return;

                // The retry spacing is never below 60 seconds; DialoutRetrySeconds replaces it
                // only when larger, e.g. 30 gives 60 and 120 gives 120.
                var _rate = 60;

                if (_appSettings.DialoutRetrySeconds > 60) _rate = _appSettings.DialoutRetrySeconds;

                int lastCompletedMeetingGeneration;
                using (_joinMiniProfiler.Step("DialOutThread WorkerLoop"))
                {
                    // The meeting query below is keyed on this generation number, so it is read
                    // first on every pass.
                    lastCompletedMeetingGeneration = calendarSyncStatusRepository.GetLastCompletedSyncGeneration();
                }
                List<ScheduledMeeting> meetings;
                using (_joinMiniProfiler.Step("DialOutThread WorkerLoop"))
                {
                    // Meetings are re-read from the repository on each pass, so states written by
                    // MergeUpsert in earlier passes and by dial-out threads are what the filters
                    // below see.
                    meetings = scheduledMeetingRepository.FindMeetingsNext24HrsForDialOutThread(lastCompletedMeetingGeneration);
                }
                // Each method checks its own time window, so calling all three on every meeting
                // lets each one act only when the clock falls inside its window.
                foreach (var schedMeeting in meetings)
                {
                    using (_joinMiniProfiler.Step("DialOutParticipants"))
                    {
                        DialOutParticipants(schedMeeting, _rate);
                    }
                    using (_joinMiniProfiler.Step("DisconnectParticipantsInEndingMeetings"))
                    {
                        DisconnectParticipantsInEndingMeetings(schedMeeting);
                    }
                    using (_joinMiniProfiler.Step("SendConferenceEndWarnings"))
                    {
                        SendConferenceEndWarnings(schedMeeting);
                    }
                }
            }

            _joinMiniProfiler.Stop();
        }

        /// <summary>
        /// Dequeues meeting ids until the queue returns null or empty. A failure for one meeting is
        /// logged and the loop moves on, so one bad id does not block the rest.
        /// </summary>
        private void SendDialInInfoFromQueue()
        {
            var meetingId = _sendDialInInfoQueue.Dequeue();
            while (!string.IsNullOrEmpty(meetingId))
            {
                try
                {
                    var scheduledMeeting = scheduledMeetingRepository.Get(meetingId);
                    _emailWrapper.SendDialinInfo(scheduledMeeting, true);
                }
                catch (Exception e)
                {
                    _logger.JalviviaError(e, "Failed to send dial in info. " + e.Message);
                }

                meetingId = _sendDialInInfoQueue.Dequeue();
            }
        }

        /// <summary>
        /// Acts only while the meeting has started and the end time plus EndBuffer minutes is still
        /// ahead, and only for non-deprovisioned meetings of the scheduled-meeting type. Each
        /// message goes out at most once per clock minute, because the stored notification
        /// timestamp is compared by its minute component.
        /// </summary>
        private void SendConferenceEndWarnings(ScheduledMeeting scheduledMeeting)
        {
            if (_appSettings.ConferenceEndWarningEnabled)
            {
                if (scheduledMeeting.meeting.starttime < DateTime.UtcNow)
                {
                    if (scheduledMeeting.meeting.endtime.AddMinutes(_appSettings.EndBuffer) > DateTime.UtcNow)
                    {
                        if (!scheduledMeeting.VMRDeProvisioned && scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Scheduledmeeting)
                        {
                            DateTime timeToUseForRemainingTimeCalculations;
                            // Example: end 10:00, EndBuffer 5, now 9:52:30. Counting to the end
                            // time gives 7.5, truncated to 7. Counting to the buffered end gives
                            // 12.5, truncated to 12.
                            if (_appSettings.ConferenceEndWarningRelativeToEndBufferTime)
                            {
                                timeToUseForRemainingTimeCalculations = scheduledMeeting.meeting.endtime.AddMinutes(_appSettings.EndBuffer);
                            }
                            else
                            {
                                timeToUseForRemainingTimeCalculations = scheduledMeeting.meeting.endtime;
                            }
                            // The cast truncates toward zero, so anything from -0.99 to 0.99
                            // minutes becomes 0, and the value turns negative once the end time
                            // used has passed.
                            var remainingMinutes = (int)(timeToUseForRemainingTimeCalculations - DateTime.UtcNow).TotalMinutes;
                            _logger.JalviviaDebug($"Remaining time of conference \"{scheduledMeeting.MeetingTitle}\" is: {remainingMinutes} minutes");
                            // The MCU manager is chosen from the meeting's VMR pool and is
                            // captured by the message threads started below.
                            var mcuManager = mcuIntegrationManager.GetMCUManager(_appSettings.GetMCUForVmrPool(scheduledMeeting.VMRPoolId));
                            // A warning fires only when the truncated minute count exactly matches
                            // one of the configured intervals; "{0}" in the message text is
                            // replaced by that count.
                            if (_appSettings.ConferenceEndWarningTimeIntervals.Contains(remainingMinutes))
                            {
                                // Only the Minute component is compared, so a message already sent
                                // in the current clock minute suppresses another one. The
                                // timestamp is upserted before the message thread starts.
                                if (scheduledMeeting.LastConferenEndNotificationSent.Minute != DateTime.UtcNow.Minute)
                                {
                                    var message = _appSettings.ConferenceEndWarningMessage.Replace("{0}", remainingMinutes.ToString());
                                    scheduledMeetingRepository.MergeUpsert(scheduledMeeting, (x) => x.LastConferenEndNotificationSent = DateTime.UtcNow);
                                    _logger.JalviviaInformation($"Sending end of conference warning to meeting: {scheduledMeeting.MeetingTitle}");
                                    // Sending runs on a new dedicated thread, so the worker loop
                                    // does not wait on the MCU call.
                                    var t1 = new Thread(() => mcuManager.sendMessage(scheduledMeeting, message));
                                    t1.Start();
                                }
                            }

                            // The end message goes out in the minute when the truncated remaining
                            // time reaches 0, after the same once-per-minute check.
                            if (remainingMinutes == 0)
                            {
                                if (scheduledMeeting.LastConferenEndNotificationSent.Minute != DateTime.UtcNow.Minute)
                                {
                                    scheduledMeetingRepository.MergeUpsert(scheduledMeeting, (x) => x.LastConferenEndNotificationSent = DateTime.UtcNow);
                                    _logger.JalviviaInformation($"Sending end of conference message to meeting: {scheduledMeeting.MeetingTitle}");
                                    var t1 = new Thread(() => mcuManager.sendMessage(scheduledMeeting, _appSettings.ConferenceEndMessage));
                                    t1.Start();
                                }
                            }

                            // Example with counting to the end time, EndBuffer 5, end 10:00, now
                            // 10:04:30: remaining is -4.5, truncated to -4, and 5 + -4 = 1, so
                            // this fires in the last minute of the buffer. The cancelled message
                            // is sent only if the VMR is provisioned.
                            if (_appSettings.EndBuffer + remainingMinutes == 1)
                            {
                                if (scheduledMeeting.LastConferenEndNotificationSent.Minute != DateTime.UtcNow.Minute)
                                {
                                    if (scheduledMeeting.VMRProvisioned)
                                    {
                                        scheduledMeetingRepository.MergeUpsert(scheduledMeeting, (x) => x.LastConferenEndNotificationSent = DateTime.UtcNow);
                                        _logger.JalviviaInformation($"Sending conference cancelled message to meeting: {scheduledMeeting.MeetingTitle}");
                                        var t1 = new Thread(() => mcuManager.sendMessage(scheduledMeeting, _appSettings.ConferenceCancelledMessage));
                                        t1.Start();
                                    }

                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// After the end time plus EndBuffer, every dial record that is dialing out or connected is
        /// disconnected through the MCU and reset to NOT_STARTED in memory. A matching delegate is
        /// chained per record, so one MergeUpsert applies all the resets to the stored meeting.
        /// DialOutParticipants requires the end time to be ahead, so these reset records are not
        /// dialed again.
        /// </summary>
        private void DisconnectParticipantsInEndingMeetings(ScheduledMeeting scheduledMeeting)
        {
            if (scheduledMeeting.meeting.endtime.AddMinutes(_appSettings.EndBuffer) < DateTime.UtcNow)
            {
                if (scheduledMeeting.participants.Any(x => x.DialInfo.Any(d => d.state == ScheduledParticipantStateEnum.DIALOUT_IN_PROGRESS || d.state == ScheduledParticipantStateEnum.DIALIN_CONNECTED)))
                {
                    var isMeetingDisconnected = false;
                    // The multicast delegate starts as null and grows with +=; the
                    // isMeetingDisconnected flag below ensures it is passed only after at least
                    // one record was added.
                    Action<ScheduledMeeting> setDisconnectRequestedOnScheduledParticipantAndDialInfo = null;
                    foreach (var scheduledParticipant in scheduledMeeting.participants)
                    {
                        foreach (var dialInfo in scheduledParticipant.DialInfo.Where(d => d.state == ScheduledParticipantStateEnum.DIALOUT_IN_PROGRESS || d.state == ScheduledParticipantStateEnum.DIALIN_CONNECTED))
                        {
                            var mcuManager = mcuIntegrationManager.GetMCUManager(_appSettings.GetMCUForVmrPool(scheduledMeeting.VMRPoolId));
                            _logger.JalviviaInformation("Disconnecting Participant: " + scheduledParticipant.EmailAddress + " VideoSystemId: " + dialInfo.VideoSystemId);
                            mcuManager.disconnectCall(scheduledMeeting, scheduledParticipant, dialInfo);
                            dialInfo.state = ScheduledParticipantStateEnum.NOT_STARTED;
                            isMeetingDisconnected = true;
                            // The lambda captures this iteration's scheduledParticipant and
                            // dialInfo, which are fresh variables per foreach iteration, so each
                            // chained delegate resets its own stored record by email and
                            // VideoSystemId.
                            setDisconnectRequestedOnScheduledParticipantAndDialInfo += (x) => x.participants.Find(y => y.EmailAddress.EqualsIgnoreCase(scheduledParticipant.EmailAddress)).DialInfo.Find(y => y.VideoSystemId == dialInfo.VideoSystemId).state = ScheduledParticipantStateEnum.NOT_STARTED;

                        }
                    }
                    if (isMeetingDisconnected)
                    {
                        scheduledMeetingRepository.MergeUpsert(scheduledMeeting, setDisconnectRequestedOnScheduledParticipantAndDialInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Dials out only between the start minus StartBuffer minutes and the end time, and only
        /// for meetings with a URI. Scheduled meetings also need a VMR provisioned more than 60
        /// seconds ago; other meeting types skip that check. Eligible dial records are NOT_STARTED
        /// and last attempted more than howlongtowait seconds ago.
        /// </summary>
        private void DialOutParticipants(ScheduledMeeting scheduledMeeting, int howlongtowait)
        {
            // Example: start 10:00 with StartBuffer 10 opens the window at 9:50.
            if (scheduledMeeting.meeting.starttime.AddMinutes(_appSettings.StartBuffer * -1) < DateTime.UtcNow)
            {
                if (scheduledMeeting.meeting.endtime > DateTime.UtcNow)
                {
                    if (!String.IsNullOrWhiteSpace(scheduledMeeting.URI))
                    {
                        if ((scheduledMeeting.BasicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.Scheduledmeeting && scheduledMeeting.VMRProvisioned &&
                        (DateTime.UtcNow - scheduledMeeting.VMRProvisionedTimestamp).TotalSeconds > 60) || scheduledMeeting.BasicMeetingType != Basicmeetingtype.BasicmeetingtypeEnum.Scheduledmeeting)
                        {
                            // The outer filter picks participants with at least one eligible
                            // record, and the inner loop applies the same test per record.
                            // Example: rate 60 and last attempt 9:58:30 means the record is
                            // eligible only after 9:59:30.
                            foreach (var participant in scheduledMeeting.participants.FindAll(x => x.DialInfo.Any(d => d.state == ScheduledParticipantStateEnum.NOT_STARTED && d.lastDialAttempt < DateTime.UtcNow.AddSeconds(howlongtowait * -1))))
                            {
                                foreach (var dialInfo in participant.DialInfo.Where(d => d.state == ScheduledParticipantStateEnum.NOT_STARTED && d.lastDialAttempt < DateTime.UtcNow.AddSeconds(howlongtowait * -1)))
                                {
                                    // The endpoint is matched by comparing its alias with the
                                    // participant's email address, ignoring case; without a match,
                                    // or without a video system whose id equals the record's, the
                                    // record is skipped.
                                    var ep = _appSettings.endpoints.Find(x => x.Alias.EqualsIgnoreCase(participant.EmailAddress));
                                    EndpointHardware videoSystem;
                                    if (ep != null && ep.VideoSystems.Any(v => v.VideoSystemId == dialInfo.VideoSystemId))
                                    {
                                        videoSystem = ep.VideoSystems.FirstOrDefault(v => v.VideoSystemId == dialInfo.VideoSystemId);
                                        // Video systems that support macros and have AutoDial set
                                        // are not dialed from here.
                                        var usesMacro = videoSystem.SupportsMacros() && videoSystem.VideosystemMacros.AutoDial;
                                        if (!usesMacro)
                                        {
                                            if (ep != null && !String.IsNullOrEmpty(videoSystem.DialOutURI) && !videoSystem.obtp)
                                            {
                                                // The endpoint's DialoutBeforeMeetingMinutes adds a
                                                // second gate. With StartBuffer 10 and a lead of 2,
                                                // dialing for a 10:00 start begins at 9:58, because
                                                // the later of the two gates applies.
                                                if (DateTime.UtcNow >= scheduledMeeting.meeting.starttime.AddMinutes(ep.DialoutBeforeMeetingMinutes * -1))
                                                {
                                                    // Caps the thread pool at 500 worker and 500
                                                    // completion-port threads before queuing dial-out
                                                    // work; it is called again for every queued dial.
                                                    ThreadPool.SetMaxThreads(500, 500);

                                                    // A record that already has a dial-out id is checked
                                                    // with the MCU first. If it is connected, the
                                                    // connected state is stored, and continue moves to
                                                    // the next record without dialing.
                                                    if (!string.IsNullOrWhiteSpace(dialInfo.DialOutUniqueId))
                                                    {
                                                        var mcuManager = mcuIntegrationManager.GetMCUManager(_appSettings.GetMCUForVmrPool(scheduledMeeting.VMRPoolId));
                                                        var status = mcuManager.GetParticipantStatus(scheduledMeeting, participant, dialInfo);
                                                        if (status == ScheduledParticipantStateEnum.DIALIN_CONNECTED)
                                                        {
                                                            _logger.JalviviaInformation(string.Format("Participant {0} was already connected, ignoring dial-out", dialInfo.DialOutUniqueId));
                                                            scheduledMeetingRepository.MergeUpsert(scheduledMeeting, m => m.participants.Find(x => x.EmailAddress.EqualsIgnoreCase(ep.Alias)).DialInfo.Find(y => y.VideoSystemId == dialInfo.VideoSystemId).state = ScheduledParticipantStateEnum.DIALIN_CONNECTED);
                                                            continue;
                                                        }
                                                    }

                                                    // Storing DIALOUT_IN_PROGRESS before queuing means
                                                    // the next pass, which re-reads meetings, no longer
                                                    // sees this record as NOT_STARTED while the dial-out
                                                    // thread runs.
                                                    scheduledMeetingRepository.MergeUpsert(scheduledMeeting, x => x.participants.Find(y => y.EmailAddress.EqualsIgnoreCase(ep.Alias)).DialInfo.Find(y => y.VideoSystemId == dialInfo.VideoSystemId).state = ScheduledParticipantStateEnum.DIALOUT_IN_PROGRESS);

                                                    _logger.JalviviaInformation(string.Format("New DialOutToParticipant thread for meeting: {0} participant: {1} status: {2}", scheduledMeeting.meeting.subject, dialInfo.DialOutUniqueId, dialInfo.state));
                                                    // The pool item receives the video system rather
                                                    // than the record; DialOutToParticipant finds the
                                                    // record again by VideoSystemId.
                                                    ThreadPool.QueueUserWorkItem((state) => DialOutToParticipant(scheduledMeeting, videoSystem, participant, ep.Alias, ep.Name));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A previous dial-out id is checked first, and an already connected participant is stored
        /// and returns. Otherwise it dials up to DialoutRetryAttempts times: each dial waits 10
        /// seconds, then polls every 5 seconds while the call is in progress, then waits
        /// DialoutRetrySeconds before retrying. The final state is upserted: DIALIN_CONNECTED, or
        /// UNKNOWN for any other outcome.
        /// </summary>
        private void DialOutToParticipant(ScheduledMeeting meeting, EndpointHardware ep, ScheduledParticipant participant, string alias, string name)
        {
            try
            {
                var meetingTitle = meeting.MeetingTitle;
                // Starts as DIALOUT_FAILED so the retry loop dials when there is no earlier
                // dial-out id to check.
                var status = ScheduledParticipantStateEnum.DIALOUT_FAILED;
                // First throws when no record matches the video system; the outer catch logs it.
                var dialInfo = participant.DialInfo.First(d => d.VideoSystemId == ep.VideoSystemId);
                var mcuManager = mcuIntegrationManager.GetMCUManager(_appSettings.GetMCUForVmrPool(meeting.VMRPoolId));

                if (!string.IsNullOrWhiteSpace(dialInfo.DialOutUniqueId))
                {
                    status = mcuManager.GetParticipantStatus(meeting, participant, dialInfo);
                    if (status != ScheduledParticipantStateEnum.UNKNOWN)
                    {
                        dialInfo.state = status;
                    }
                    else
                    {
                        _logger.JalviviaInformation($"GetParticipantStatus of participant {ep.DialOutURI} in meeting '{meetingTitle}' returned {status.ToString()}.");
                        // An UNKNOWN reply keeps the record's current state instead, so one
                        // unanswered query does not overwrite it.
                        status = participant.DialInfo.First(d => d.VideoSystemId == ep.VideoSystemId).state;
                    }

                    _logger.JalviviaInformation($"Connection status of participant {ep.DialOutURI} in meeting '{meetingTitle}' is {dialInfo.state.ToString()}.");
                    if (status == ScheduledParticipantStateEnum.DIALIN_CONNECTED)
                    {
                        scheduledMeetingRepository.MergeUpsert(meeting, (x) =>
                        x.participants.Find(y => y.EmailAddress.EqualsIgnoreCase(alias)).DialInfo.Find(z => z.VideoSystemId == ep.VideoSystemId).state = ScheduledParticipantStateEnum.DIALIN_CONNECTED);
                        return;
                    }
                }

                // Stays empty until a dial returns a usable id, and is what the later upserts
                // store as DialOutUniqueId.
                var participantId = "";
                int tryCount = 1;

                // tryCount rises only when Dialout is called. With DialoutRetryAttempts 3, at most
                // three dials happen; with 0, the loop is skipped and UNKNOWN is stored.
                while (status != ScheduledParticipantStateEnum.DIALIN_CONNECTED && tryCount <= _appSettings.DialoutRetryAttempts)
                {
                    // Stopping the service returns at once, skipping the final upsert.
                    if (IsTerminated) return;

                    // A record already in progress from an earlier dial is polled below rather
                    // than dialed again.
                    if (status != ScheduledParticipantStateEnum.DIALOUT_IN_PROGRESS)
                    {
                        _logger.JalviviaInformation($"Dialing out to participant {ep.DialOutURI} in meeting '{meetingTitle}'. Attempt {tryCount}.");
                        participantId = mcuManager.Dialout(meeting, ep, name);
                        tryCount++;
                        dialInfo.lastDialAttempt = DateTime.UtcNow;

                        //Sleep for 10 seconds to give time for MCU to establish
                        Thread.Sleep(10000);

                        // An empty id or the "somethingwentwrong" reply counts as a failed dial.
                        // Status is left as it was, so polling is skipped and the retry wait
                        // follows.
                        if (!String.IsNullOrWhiteSpace(participantId) && participantId != "somethingwentwrong")
                        {
                            status = ScheduledParticipantStateEnum.DIALOUT_IN_PROGRESS;
                            dialInfo.DialOutUniqueId = participantId;
                            dialInfo.state = status;
                            _logger.JalviviaInformation("Call initiated with Id: " + participantId);
                            scheduledMeetingRepository.MergeUpsert(meeting, x => { var storedDialInfo = x.participants.Find(y => y.EmailAddress.EqualsIgnoreCase(alias)).DialInfo.Find(d => d.VideoSystemId == dialInfo.VideoSystemId); storedDialInfo.state = status; storedDialInfo.DialOutUniqueId = participantId; storedDialInfo.lastDialAttempt = dialInfo.lastDialAttempt; });
                        }
                    }

                    //Check the status of the call
                    int count = 0;
                    // Polls until the state leaves DIALOUT_IN_PROGRESS. With count starting at 0,
                    // four UNKNOWN replies in a row keep the previous state, and the fifth is
                    // accepted as UNKNOWN, which ends the polling.
                    while (status == ScheduledParticipantStateEnum.DIALOUT_IN_PROGRESS)
                    {
                        status = mcuManager.GetParticipantStatus(meeting, participant, dialInfo);
                        if (status != ScheduledParticipantStateEnum.UNKNOWN || count > 3)
                        {
                            dialInfo.state = status;
                        }
                        else
                        {
                            _logger.JalviviaInformation($"GetParticipantStatus of participant {ep.DialOutURI} in meeting '{meetingTitle}' returned {status.ToString()}.");
                            status = dialInfo.state;
                            count++;
                        }

                        dialInfo.lastDialAttempt = DateTime.UtcNow;
                        _logger.JalviviaInformation($"Connection status of participant {ep.DialOutURI} in meeting '{meetingTitle}' is {status.ToString()}.");
                        if (status != ScheduledParticipantStateEnum.DIALIN_CONNECTED)
                        {
                            Thread.Sleep(5000);
                        }
                    }

                    // A connected call stores its state, id and last attempt time, then leaves the
                    // retry loop.
                    if (status == ScheduledParticipantStateEnum.DIALIN_CONNECTED)
                    {
                        scheduledMeetingRepository.MergeUpsert(meeting, sm => { var storedDialInfo = sm.participants.Find(x => x.EmailAddress.EqualsIgnoreCase(alias)).DialInfo.Find(y => y.VideoSystemId == dialInfo.VideoSystemId); storedDialInfo.state = status; storedDialInfo.DialOutUniqueId = participantId; storedDialInfo.lastDialAttempt = dialInfo.lastDialAttempt; });
                        break;
                    }
                    else
                    {
                        //Sleep for a little while b4 trying again
                        for (int sliCounter = 0; sliCounter < _appSettings.DialoutRetrySeconds; sliCounter++)
                        {
                            Thread.Sleep(1000);
                            //If the service was stopped then break out
                            if (IsTerminated)
                            {
                                _logger.JalviviaWarning("The service has stopped. Cancelling wait.");
                                return;
                            }
                        }
                    }
                }

                // Any final state other than connected is stored as UNKNOWN, which the NOT_STARTED
                // filter in DialOutParticipants does not select again.
                if (status != ScheduledParticipantStateEnum.DIALIN_CONNECTED)
                {
                    status = ScheduledParticipantStateEnum.UNKNOWN;
                }

                scheduledMeetingRepository.MergeUpsert(meeting, x => { var storedDialInfo = x.participants.Find(y => y.EmailAddress.EqualsIgnoreCase(alias)).DialInfo.Find(z => z.VideoSystemId == dialInfo.VideoSystemId); storedDialInfo.state = status; storedDialInfo.DialOutUniqueId = participantId; storedDialInfo.lastDialAttempt = dialInfo.lastDialAttempt; });

                _logger.JalviviaInformation(string.Format("DialOutToParticipant thread exit for meeting: {0} status: {1}", meeting.meeting.subject, dialInfo.state));
            }
            catch (Exception e)
            {
                // An exception ends the dial-out after logging, without the final upsert, so the
                // stored state stays at whatever was last upserted.
                _logger.JalviviaError(e);
            }
        }
    }
}
