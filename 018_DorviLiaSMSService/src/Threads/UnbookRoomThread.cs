/*
 * Watches room sensor data, decides when a booked room in an ongoing meeting appears unused, warns
 * the organizer and then declines the room's invite. Each WorkerLoop pass opens one database
 * connection. At most once a minute it turns recent sensor readings into analyzed results per
 * calendar, and then turns those results into unbook candidates. Every pass then moves due
 * candidates through organizer notification and finally through unbooking. The stages share state
 * only through rows written and read by the repositories, so each later stage acts on what earlier
 * stages stored.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Appliance.Core.Library.UsageReport;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.Database;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.Wrappers;
using System.Data;

using Utility = DorviLia.SMS.Library.Utility;

namespace DorviLia.SMS.Service.Threads;


/// <summary>
/// Background worker that is also registered as a critical service, so the restart service can
/// query whether its loop is running.
/// </summary>
public class UnbookRoomThread : RunAsThread, ICriticalService
{
    private readonly ILogger<UnbookRoomThread> _logger;
    private readonly RequestRestartService requestRestartService;
    private readonly IMiniProfiler _joinMiniProfiler;
    private readonly UsageTracker _usageTracker;

    private readonly DorviLia.SMS.Library.ApplicationSettings _appSettings;

    #region dependency injections

    private DorviLia.SMS.Library.Database.Repositories.UnbookRoomRepository UnbookRoomRepository { get; }
    private DorviLia.SMS.Library.Database.Repositories.ScheduledMeetingRepository ScheduledMeetingRepository { get; }
    private DorviLia.SMS.Library.Database.Repositories.SensorDataRepository SensorDataRepository { get; }
    private DorviLia.SMS.Library.Database.Repositories.AnalyzedSensorDataRepository AnalyzedSensorDataRepository { get; }
    private EmailWrapper EmailWrapper { get; }
    private IDbConnectionFactory DbConnectionFactory { get; }
    private DorviLia.SMS.Library.UnbookRoomAnalyzer UnbookRoomAnalyzer { get; }
    private ICalendarIntegrationAPI CalendarAPI { get; }

    #endregion dependency injections

    /// <summary>
    /// Holds the UTC time of the last sensor analysis. It starts at DateTime.MinValue, so the first
    /// pass always analyzes.
    /// </summary>
    private DateTime LastSensorDataCheck { get; set; }

    /// <summary>
    /// Reports the base class loop state to ICriticalService callers such as the restart service.
    /// </summary>
    public bool IsRunning => IsWorkerloopRunning;

    public UnbookRoomThread(
        ILogger<UnbookRoomThread> logger,
        ApplicationSettings appSettings,
        ICalendarIntegrationAPI calendarapi,
        EmailWrapper emailWrapper,
        IDbConnectionFactory dbConnectionFactory,
        DorviLia.SMS.Library.Database.Repositories.UnbookRoomRepository unbookRoomRepository,
        DorviLia.SMS.Library.Database.Repositories.SensorDataRepository sensorDataRepository,
        UnbookRoomAnalyzer unbookRoomAnalyzer,
        DorviLia.SMS.Library.Database.Repositories.AnalyzedSensorDataRepository analyzedSensorDataRepository,
        DorviLia.SMS.Library.Database.Repositories.ScheduledMeetingRepository scheduledMeetingRepository,
        RequestRestartService requestRestartService,
        IMiniProfiler joinMiniProfiler,
        UsageTracker usageTracker) :
        base(logger, "UnbookRoomThread", 10)
    {
        _logger = logger;
        _appSettings = appSettings;

        CalendarAPI = calendarapi;
        UnbookRoomRepository = unbookRoomRepository;
        SensorDataRepository = sensorDataRepository;
        AnalyzedSensorDataRepository = analyzedSensorDataRepository;
        ScheduledMeetingRepository = scheduledMeetingRepository;

        this.requestRestartService = requestRestartService;
        this.UnbookRoomAnalyzer = unbookRoomAnalyzer;
        this.EmailWrapper = emailWrapper;
        this.DbConnectionFactory = dbConnectionFactory;
        _joinMiniProfiler = joinMiniProfiler;
        _usageTracker = usageTracker;

        // Registers during construction, so the restart service holds this instance from the
        // moment it is built.
        this.requestRestartService.RegisterCriticalService(this);
    }

    public override void WorkerLoop()
    {
        // Returns before the profiler starts, which keeps the Start and Stop calls paired on every
        // pass that does work.
        if (this.requestRestartService.IsRestartRequested)
        {
            return;
        }

        _joinMiniProfiler.Start(ThreadName);

        // All four stages share this one connection, which is disposed at the end of the pass.
        // Each stage catches its own exceptions, so a failing stage does not skip the ones after
        // it or the profiler Stop.
        using (var db = DbConnectionFactory.GetDbConnection())
        {
            // Throttles the analysis and candidate stages to one run per minute. For example, if
            // the last check was 10:00:00, a pass at 10:00:30 skips them and a pass at 10:01:05
            // runs them.
            if (LastSensorDataCheck.Add(TimeSpan.FromMinutes(1)) < DateTime.UtcNow)
            {
                using (_joinMiniProfiler.Step(nameof(AnalyzeSensorDataForAllRooms)))
                {
                    AnalyzeSensorDataForAllRooms(db);
                }

                // Runs after the analysis because candidates are built from the analyzed rows just
                // written.
                using (_joinMiniProfiler.Step(nameof(CreateUnbookRoomCandidates)))
                {
                    CreateUnbookRoomCandidates(db);
                }
                
                // Set even when either stage logged an error, so a failed analysis is not retried
                // until a minute has passed.
                LastSensorDataCheck = DateTime.UtcNow;
            }

            // Notification runs before unbooking, so a candidate can get its reject deadline and
            // be checked for unbooking in the same pass.
            using (_joinMiniProfiler.Step(nameof(NotifyOrganizerForRoomsWithNoActivity)))
            {
                NotifyOrganizerForRoomsWithNoActivity(db);
            }

            using (_joinMiniProfiler.Step(nameof(UnbookRoomsIfWaitTimeExpired)))
            {
                UnbookRoomsIfWaitTimeExpired(db);
            }
        }

        _joinMiniProfiler.Stop();
    }

    /// <summary>
    /// analyzes sensor data for all calendars that have any new, and create an analyzed data out of it
    /// </summary>
    /// <param name="db"></param>
    private void AnalyzeSensorDataForAllRooms(IDbConnection db)
    {
        try
        {
            // Groups the latest readings by calendar, so each room's readings are analyzed
            // together as one set.
            var calendarSensordatas = this.SensorDataRepository.GetMostRecentSensorData(db)
                .GroupBy(x => x.CalendarId)
                .ToList();

            foreach (var calendarsens in calendarSensordatas)
            {
                var sensorDataForCalendar = calendarsens.ToList();
                // Takes the meeting id from the first reading in the group. If readings in a group
                // carry different ids, the first one wins.
                var scheduledMeetingId = sensorDataForCalendar.First().ScheduledMeetingId;

                var lastAnalyzedSensorData = AnalyzedSensorDataRepository.GetNewestAnalyzedSensorDataForCalendar(db, calendarsens.Key);
                var analyzeResult = UnbookRoomAnalyzer.AnalyzeSensorValues(sensorDataForCalendar);

                //if result is same as last time and meeting id is the same, just touch the last entry for same status
                if (lastAnalyzedSensorData != null &&
                    analyzeResult == DorviLia.SMS.Library.AnalyzeResults.ToEnum(lastAnalyzedSensorData.AnalyzeResult) &&
                    scheduledMeetingId == lastAnalyzedSensorData.ScheduledMeetingId)
                {
                    // Keeps a single row for an unbroken run of the same result in the same
                    // meeting. For example, the sequence empty, empty, presence gives one touched
                    // row and then one new row.
                    this.AnalyzedSensorDataRepository.TouchAnalyzedSensorData(db, lastAnalyzedSensorData.Id);
                }
                else
                {
                    //no previous analyzed data or result is new, create new analyzed data
                    var analyzedSensorData = new AnalyzedSensorData
                    {
                        CalendarId = calendarsens.Key,
                        ScheduledMeetingId = scheduledMeetingId,
                        AnalyzeResult = DorviLia.SMS.Library.AnalyzeResults.FromEnum(analyzeResult),
                    };

                    this.AnalyzedSensorDataRepository.AddAnalyzedSensorData(db, analyzedSensorData);
                }
            }
        }
        catch (Exception ex)
        {
            // An exception here stops the remaining calendars for this pass. They are analyzed on
            // a later pass.
            _logger.JalviviaError(ex);
        }
    }







    /// <summary>
    /// go through all meetings that are ongoing and check if any participants are candidates for unbooking
    /// </summary>
    private void CreateUnbookRoomCandidates(IDbConnection db)
    {
        try
        {
            // Returns the meetings the repository considers ongoing. The checks below narrow these
            // to rooms that can be unbooked.
            var ongoingMeetings = this.ScheduledMeetingRepository.FindOngoingMeetings(db);

            foreach (var meeting in ongoingMeetings)
            {
                if (!UnbookRoomAnalyzer.MeetingIsCurrentAndOverMinimumDuration(meeting))
                {
                    continue;
                }

                // All-day meetings never produce candidates.
                if (meeting.IsAllDay)
                {
                    continue;
                }

                foreach (var participant in meeting.participants)
                {
                    // Only participants whose email matches a configured endpoint alias, ignoring
                    // case, are treated as rooms. People and unknown addresses are skipped.
                    var participantEndpoint = _appSettings.endpoints.FirstOrDefault(x => x.Alias.EqualsIgnoreCase(participant.EmailAddress));
                    if( participantEndpoint == null)
                    {
                        continue;
                    }

                    // A room qualifies only when at least one of its video systems is set to act
                    // as a sensor.
                    var roomUsesUpaliIntegration = participantEndpoint.VideoSystems.Any(v => v.UseRoomSeriesAsSensor);
                    if (!roomUsesUpaliIntegration)
                    {
                        continue;
                    }

                    // Skips rooms that already have a candidate row for this meeting, so repeated
                    // passes do not add duplicates.
                    if (UnbookRoomRepository.HasUnbookCandidate(db, participant.EmailAddress, meeting.Id.ToString()))
                    {
                        continue;
                    }

                    var data = AnalyzedSensorDataRepository.GetNewestAnalyzedSensorData(db, meeting.Id.ToString(), participant.EmailAddress);
                    if (data == null)
                    {
                        continue;
                    }

                    // Ignores analysis last updated before the meeting started, because that
                    // reflects the room before this meeting. The start time is converted to UTC
                    // for the comparison.
                    if (data.Updated < meeting.meeting.starttime.ToUniversalTime())
                    {
                        continue;
                    }

                    // Any result other than the two handled here, such as an inconclusive one,
                    // creates no row, so the room is evaluated again on the next analysis run.
                    if (data.AnalyzeResult == "emptyroomdetected")
                    {
                        _logger.JalviviaInformation($"Looks like we should unbook {participant.EmailAddress} from {meeting.MeetingTitle} soon");

                        //create unbookroom candidate
                        UnbookRoomRepository.CreateUnbookRoomCandidate(db, participant.EmailAddress, meeting.Id.ToString());
                        // Increments the usage counter for created candidates. Aborted candidates
                        // are not counted.
                        _usageTracker.UpdateCounterAndTimestamp("join.unbookroom.candidate");
                    }
                    else if (data.AnalyzeResult == "presencedetected")
                    {
                        _logger.JalviviaInformation($"Presence detected in {participant.EmailAddress}, will not unbook from {meeting.MeetingTitle}");
                        // create a unbookroom candidate that will be ignored because of presence detected
                        UnbookRoomRepository.CreateUnbookRoomCandidateAbortedByPresence(db, participant.EmailAddress, meeting.Id.ToString());
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex);
        }
    }


    private void NotifyOrganizerForRoomsWithNoActivity(IDbConnection db)
    {
        try
        {
            // Works only on candidates the repository reports as due for notification. Each one is
            // given a RejectDeadline below.
            var candidatesDueForNotification = UnbookRoomRepository.GetCandidatesDueForNotification(db);
            if (!candidatesDueForNotification.Any())
            {
                return;
            }

            foreach (var candidate in candidatesDueForNotification)
            {
                var meeting = ScheduledMeetingRepository.Get(db, candidate.ScheduledMeetingId);
                var endpoint = _appSettings.endpoints.FirstOrDefault(x => x.Alias.EqualsIgnoreCase(candidate.CalendarId));
                // A candidate whose meeting, endpoint or unbooking policy cannot be found is left
                // unchanged.
                if (meeting == null || endpoint == null || endpoint.UnbookingPolicy == null)
                {
                    continue;
                }

                // Without an organizer address there is nobody to warn or check against the domain
                // list, so the candidate stays unchanged.
                if (String.IsNullOrEmpty(meeting.meeting.organizer_email))
                {
                    continue;
                }

                // Defaults to 5 minutes. A configured value above zero replaces it, so 15 gives a
                // 15-minute window, while 0 or a negative value keeps 5.
                TimeSpan waitForRejectTime = TimeSpan.FromMinutes(5);
                if (endpoint.UnbookingPolicy.UnbookConditionWaitForRejectMinutes > 0)
                {
                    waitForRejectTime = TimeSpan.FromMinutes(endpoint.UnbookingPolicy.UnbookConditionWaitForRejectMinutes);
                }

                // With warnings off, only the deadline is set and IsOrganizerNotified stays as it
                // was. Unbooking can then proceed once the wait passes.
                if (!endpoint.UnbookingPolicy.SendUnbookWarningToOrganizer)
                {
                    candidate.RejectDeadline = DateTime.UtcNow + waitForRejectTime;

                    UnbookRoomRepository.UpdateRoomCandidate(db, candidate);
                    continue;
                }

                //check if the organizer is from our domain, and not someone external
                if (!_appSettings.EmailDomains.Contains(Utility.GetDomainFromEmailAddress(meeting.meeting.organizer_email)))
                {
                    _logger.JalviviaInformation($"Not sending unbook room warning to external organizer '{meeting.meeting.organizer_email}' for meeting '{meeting.MeetingTitle}'");

                    candidate.RejectDeadline = DateTime.UtcNow + waitForRejectTime;

                    UnbookRoomRepository.UpdateRoomCandidate(db, candidate);
                    continue;
                }

                // Sends the warning with the meeting, the endpoint's display name and the
                // candidate's RejectToken.
                EmailWrapper.SendMessageToOrganizerAboutNoShow(meeting, endpoint.Name, candidate.RejectToken);
                _usageTracker.UpdateCounterAndTimestamp("join.unbookroom.warningsent");

                candidate.IsOrganizerNotified = true;
                candidate.OrganizerNotifiedTime = DateTime.UtcNow;
                // The deadline counts from after the mail is sent. The notified flags and the
                // deadline are saved together in a single update.
                candidate.RejectDeadline = DateTime.UtcNow.Add(waitForRejectTime);

                UnbookRoomRepository.UpdateRoomCandidate(db, candidate);
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex);
        }
    }

    private void UnbookRoomsIfWaitTimeExpired(IDbConnection db)
    {
        try
        {
            // An outer catch covers loading the due list. The inner catch per candidate lets the
            // remaining candidates proceed when one of them throws.
            var unbookCandidates = UnbookRoomRepository.GetCandidatesDueForUnbooking(db);

            foreach (var candidate in unbookCandidates)
            {
                try
                {
                    var meeting = ScheduledMeetingRepository.Get(db, candidate.ScheduledMeetingId);
                    if (meeting == null)
                    {
                        continue;
                    }

                    if (!UnbookRoomAnalyzer.MeetingIsCurrentAndOverMinimumDuration(meeting))
                    {
                        //if meeting has been moved and is now either not ongoing or does not meet minimum duration, abort unbooking
                        _logger.JalviviaInformation($"Meeting '{meeting.MeetingTitle}' was moved, will not consider unbooking '{candidate.CalendarId}' anymore for now");
                        // Deleting the candidate lets CreateUnbookRoomCandidates create a fresh
                        // one later if the meeting qualifies again.
                        UnbookRoomRepository.DeleteUnbookRoomCandidate(db, candidate);
                        continue;
                    }

                    // Uses the newest analysis for this meeting and room to decide between
                    // aborting, waiting and unbooking.
                    var analyzedSensorData = AnalyzedSensorDataRepository.GetNewestAnalyzedSensorData(db, meeting.Id.ToString(), candidate.CalendarId);

                    // Leaves the candidate untouched, so it is checked again on the next pass.
                    if (analyzedSensorData.AnalyzeResult == "inconclusive")
                    {
                        continue;
                    }

                    if (analyzedSensorData.AnalyzeResult == "presencedetected")
                    {
                        // Records the abort with a timestamp. The room stays booked.
                        _logger.JalviviaInformation(("Presence detected in room " + candidate.CalendarId + ", aborting unbooking from " + meeting.MeetingTitle));

                        //mark candidate as unbooking aborted
                        candidate.IsAbortedByPresence = true;
                        candidate.IsAbortedByPresenceTime = DateTime.UtcNow;
                        UnbookRoomRepository.UpdateRoomCandidate(db, candidate);
                    }
                    else if (analyzedSensorData.AnalyzeResult == "emptyroomdetected")
                    {
                        // The no-show is saved before the policy check, so rooms without an
                        // unbooking policy still get a no-show record.
                        _logger.JalviviaInformation(("NoShow detected for room " + candidate.CalendarId + " from " + meeting.MeetingTitle));

                        //mark candidate as no show
                        candidate.IsNoShow = true;
                        candidate.NoShowTime = DateTime.UtcNow;
                        UnbookRoomRepository.UpdateRoomCandidate(db, candidate);

                        //check policy for endpoint and if we should unbook the room
                        var endpoint = _appSettings.endpoints.FirstOrDefault(x => x.Alias.EqualsIgnoreCase(candidate.CalendarId));
                        // A missing endpoint, a missing policy or a false setting all leave the
                        // candidate recorded as a no-show only.
                        if (endpoint?.UnbookingPolicy?.UnbookInactiveRooms == true)
                        {
                            _logger.JalviviaInformation(("Unbooking room " + candidate.CalendarId + " from " + meeting.MeetingTitle));

                            //mark candidate as unbooked
                            candidate.IsUnbooked = true;
                            candidate.UnbookedTime = DateTime.UtcNow;
                            // The unbooked flag is saved before the invite lookup and the decline
                            // call, so it stays saved even when no matching invite is found or the
                            // decline throws.
                            UnbookRoomRepository.UpdateRoomCandidate(db, candidate);

                            //find the unique id for invite in meeting for room participant
                            var roomMeetingInvite = meeting.participants.FirstOrDefault(x => x.EmailAddress.EqualsIgnoreCase(candidate.CalendarId));
                            if (roomMeetingInvite == null)
                            {
                                continue;
                            }

                            //unbook room
                            CalendarAPI.DeclineMeetingInviteForCalendar(candidate.CalendarId, roomMeetingInvite.uniqueId);

                            //update usage report
                            _usageTracker.UpdateCounterAndTimestamp("join.unbookroom.unbooked");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs the failure of a single candidate and moves on to the next one.
                    _logger.JalviviaError(ex);
                }
            }
        }
        catch (Exception ex)
        {
            // Reached only when loading the due candidates fails, because per-candidate errors are
            // caught inside the loop.
            _logger.JalviviaError(ex);
        }
    }
}
