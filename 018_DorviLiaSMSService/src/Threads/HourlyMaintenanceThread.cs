/*
 * Runs hourly housekeeping as a background worker that registers itself as a critical service with
 * the restart service. Each pass, unless a restart was requested, runs four tasks in order, each
 * inside its own profiler step: it prunes meeting participants that no longer match a configured
 * endpoint, clears sync cookies of calendars that match no endpoint, tests each configured MCU
 * connection with retries and admin notification, and deletes old URI reservations. The endpoint
 * list in the application settings is the reference that both pruning tasks compare against. The
 * base class is given the thread name and an interval of 3600 (60 * 60).
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Kiota.Abstractions;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.Models.Join;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Config.Library;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Library.Models;
using DorviLia.FC.Library;
using DorviLia.FC.Library.Models;
using DorviLia.SMS.Library;
using RunAsThread = DorviLia.SMS.Library.RunAsThread;
using DorviLia.SMS.Library.Database;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Service;
using System;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace DorviLia.SMS.Service.Threads
{
    class HourlyMaintenanceThread : RunAsThread, ICriticalService
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Its date is compared with today's UTC date before an admin notification goes out; it
        /// starts at DateTime.MinValue, so that first comparison never matches.
        /// </summary>
        private DateTime LastNotificationSent;
        private ApplicationSettings _appSettings;
        private IUriReservationsRepository uriReservationsRepository;
        private IMCUIntegrationManager mcuIntegrationManager;
        /// <summary>
        /// Exposes the base class's worker-loop flag as the running state required by
        /// ICriticalService.
        /// </summary>
        public bool IsRunning => IsWorkerloopRunning;

        private RequestRestartService requestRestartService;
        private ScheduledMeetingRepository scheduledMeetingRepository;
        private CalendarSyncStatusRepository calendarSyncStatusRepository;

        private JoinMatchingHelper joinMatchingHelper;
        private CoreMeetingRepository coreMeetingRepository;
        private IConnectivityPreferenceChecker connectivityPreferenceChecker;
        private readonly IMiniProfiler _joinMiniProfiler;
        private NotificationManager _notificationManager;
        private EndpointRepository _endpointRepository;

        public bool ShouldServerShutDown;

        public HourlyMaintenanceThread(
            ILogger<HourlyMaintenanceThread> logger,
            ApplicationSettings appsettings,
            IUriReservationsRepository uriReservationsRepository,
            IMCUIntegrationManager mcuIntegrationManager,
            RequestRestartService requestRestartService,
            ScheduledMeetingRepository scheduledMeetingRepository,
            CalendarSyncStatusRepository calendarSyncStatusRepository,
            JoinMatchingHelper joinMatchingHelper,
            CoreMeetingRepository coreMeetingRepository,
            IConnectivityPreferenceChecker connectivityPreferenceChecker,
            IMiniProfiler joinMiniProfiler,
            NotificationManager notificationManager,
            EndpointRepository endpointRepository) : base((ILogger)logger, "HourlyMaintenanceThread", 60 * 60)
        {
            _logger = logger;
            this.mcuIntegrationManager = mcuIntegrationManager;
            this.requestRestartService = requestRestartService;
            this.scheduledMeetingRepository = scheduledMeetingRepository;
            this.calendarSyncStatusRepository = calendarSyncStatusRepository;
            this.joinMatchingHelper = joinMatchingHelper;
            this.coreMeetingRepository = coreMeetingRepository;
            this._appSettings = appsettings;
            this.uriReservationsRepository = uriReservationsRepository;
            this.LastNotificationSent = DateTime.MinValue;
            this.connectivityPreferenceChecker = connectivityPreferenceChecker;
            _joinMiniProfiler = joinMiniProfiler;
            // Registers this worker with the same restart service whose IsRestartRequested flag
            // WorkerLoop checks at the start of each pass.
            requestRestartService.RegisterCriticalService(this);
            _notificationManager = notificationManager;
            _endpointRepository = endpointRepository;
        }


        public override void WorkerLoop()
        {
            // Returning here skips all four tasks and never starts the profiler, so no profiling
            // session is left open.
            if (requestRestartService.IsRestartRequested)
                return; // Enter wind down state & skip the normal work loop.

            _logger.JalviviaInformation($"Running hourly maintenance. Universal Time Offset: {TimeZoneInfo.Utc.GetUtcOffset(DateTime.Now).ToString()}");

            // start profiler
            _joinMiniProfiler.Start(ThreadName);
            using (_joinMiniProfiler.Step("RemoveOldParticipants"))
            {

                // RemoveOldParticipants has no catch of its own, so if it throws, the later tasks
                // and the profiler Stop are skipped for this pass.
                RemoveOldParticipants();
            }

            using (_joinMiniProfiler.Step("RemoveOldCalendarSyncCookies"))
            {

                RemoveOldCalendarSyncCookies();
            }

            using (_joinMiniProfiler.Step("TestMcuConnections"))
            {
                TestMcuConnections();
            }

            using (_joinMiniProfiler.Step("RemoveExpiredTimeslots"))
            {
                RemoveExpiredTimeslots();
            }

            // end profiler
            _joinMiniProfiler.Stop();
        }

        private void TestMcuConnections()
        {
            // Each MCU is tested on its own, with a fresh attempt counter.
            foreach (MCUConfig mcu in _appSettings.GetAllMCUs())
            {
                bool success = false;
                int trycount = 0;
                int tryMax = 5;

                string version = "";
                string error = "";

                // The counter is incremented after it is compared, so attempt n sees trycount == n
                // in the catch. On the fifth failure trycount equals tryMax, which triggers the
                // break below, so there are at most five attempts with four 5-second waits between
                // them.
                while (!success && trycount++ <= tryMax)
                {
                    try
                    {
                        // Success means only that no exception was thrown; the returned error text
                        // is not checked.
                        mcuIntegrationManager.GetMCUManager(mcu).TestConnection(mcu, out version, out error);
                        _logger.JalviviaInformation($"Connection to MCU with version {version} verified OK.");
                        success = true;
                    }
                    catch (Exception e)
                    {
                        _logger.JalviviaError(e, $"Failed in verifying connection to MCU.");
                        // A 401 Unauthorized response stops retrying after the first failure,
                        // because repeating the same credentials would fail again.
                        if (e is WebException && ((WebException)e).Response != null &&
                            ((HttpWebResponse)((WebException)e).Response).StatusCode == HttpStatusCode.Unauthorized)
                        {
                            // An admin notification is sent only if LastNotificationSent falls on
                            // a different UTC date than today. Both branches break, so the retry
                            // loop ends for this MCU either way.
                            if (LastNotificationSent.Date != DateTime.UtcNow.Date)
                            {
                                _notificationManager.notifyAdmin(NotificationTypes.MCUNOTIFICATIONS, $"There was an error connecting to the MCU. Error message: {e.Message}");
                                break;
                            }
                            else
                                break;
                        }
                        else if (trycount == tryMax)
                        {
                            if (LastNotificationSent.Date != DateTime.UtcNow.Date)
                            {
                                _notificationManager.notifyAdmin(NotificationTypes.MCUNOTIFICATIONS, $"There was an error connecting to the MCU. Error message: {e.Message}");
                                break;
                            }
                            else
                                break;
                        }
                        // Waits 5000 ms before the next attempt; this is skipped when the branches
                        // above break.
                        Thread.Sleep(5000);
                    }
                }
            }
            return;
        }

        private void RemoveExpiredTimeslots()
        {
            try
            {
                // Failures are logged and swallowed, so this last task cannot stop the worker
                // loop.
                uriReservationsRepository.DeleteOldReservations();
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e, $"Error removing existing time uris and timeslots");
            }
        }

        private void RemoveOldParticipants()
        {
            // Find all meetings there already have time slots with a participant that is no longer in this profile
            // Update the meeting and remove the no longer used resource, if no Resource is left in the meeting, delete meeting and timeservice timeslot
            var syncGeneration = calendarSyncStatusRepository.GetLastCompletedSyncGeneration();
            // Only meetings within the next 24 hours that belong to the last completed sync
            // generation are checked.
            foreach (ScheduledMeeting meeting in scheduledMeetingRepository.FindMeetingsNext24Hrs(syncGeneration, true))
            {
                // Iterates over a copy because removeParticipant changes the participants
                // collection during the loop.
                foreach (ScheduledParticipant participant in meeting.participants.ToList())
                {
                    // A participant stays only if its email address matches some endpoint alias,
                    // compared without regard to case.
                    if (!_appSettings.endpoints.Any(x => x.Alias.EqualsIgnoreCase(participant.EmailAddress)))
                    {
                        _logger.JalviviaDebug($"Removing {participant.EmailAddress} from the meeting '{meeting.MeetingTitle}' as it is no longer a configured room or resource");

                        // Removes the participant from the in-memory meeting first, so the count
                        // below reflects the removal.
                        meeting.removeParticipant(participant.EmailAddress);

                        // If no participants remain, the URI reservation, the scheduled meeting
                        // and the core database record are all deleted. Otherwise the removal is
                        // merged into the stored meeting.
                        if (meeting.participants.Count == 0)
                        {
                            uriReservationsRepository.RemoveReservation(meeting.Id.ToString(), meeting.VMRURI);
                            _logger.JalviviaInformation($"The '{meeting.MeetingTitle}' meeting was removed from database.");

                            // The meeting counts as past when its start time is earlier than now
                            // in UTC, for example 09:00 when it is 10:00 UTC.
                            var pastMeeting = (meeting.meeting.starttime < DateTime.UtcNow) ? true : false;
                            scheduledMeetingRepository.Delete(meeting.Id.ToString(), pastMeeting);

                            joinMatchingHelper.DeletemetingFromCoredatabase(meeting.Id);
                        }
                        else
                            scheduledMeetingRepository.MergeUpsert(meeting, (x) => { x.removeParticipant(participant.EmailAddress); });
                    }
                }
            }
        }

        private void RemoveOldCalendarSyncCookies()
        {
            try
            {
                // Picks calendars that have a non-empty sync cookie but whose calendar id matches
                // no endpoint alias. The Where is lazy, so Any, Count and Select each run the
                // filter again over the fetched state.
                var disabledCalendars = _endpointRepository.GetAllCalendarSyncState()
                    .Where(x => !string.IsNullOrEmpty(x.SyncCookie) && !_appSettings.endpoints.Any(y => y.Alias.EqualsIgnoreCase(x.CalendarId)));
                if (disabledCalendars.Any())
                {
                    _logger.JalviviaInformation($"Clearing sync cookies for {disabledCalendars.Count()} disabled or removed devices");
                    // Only the calendar ids are passed on, so the cookies are cleared in one call.
                    _endpointRepository.ClearSyncCookies(disabledCalendars.Select(x => x.CalendarId).ToList());
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so the MCU test and the reservation
                // cleanup still run.
                _logger.JalviviaError(ex, "Error removing old calendar sync state");
            }
        }
    }
}
