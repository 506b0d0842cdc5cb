/*
 * Looks at scheduled meetings whose room participants have not yet been checked for
 * incompatibility, decides for each room whether it needs a connect gateway, and marks it as
 * checked. When a room cannot join and no gateway can be used, it may instead email the organizer
 * a suggested room. Each WorkerLoop pass reads the last completed sync generation, fetches the
 * unchecked meetings up to it and hands them to CheckForGatewayRequirement. Once the next-check
 * time has passed, a pass also starts a background rescan of meetings in the next 24 hours, which
 * flags rooms whose preferences now ask for a connect gateway. Every change is written through
 * MergeUpsert callbacks that change the stored meeting and recompute UsesGateway from the
 * participants' NeedsGateway flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorviLia.DalroTra.Models;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Appliance.Core.Library.UsageReport;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Library;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.Profiling;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.Wrappers;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;

namespace DorviLia.SMS.Service.Threads
{
    /// <summary>
    /// Runs WorkerLoop repeatedly on the base thread, and reports IsRunning to the critical-service
    /// check from the base class's worker-loop state.
    /// </summary>
    class GatewayThread : RunAsThread, ICriticalService
    {
        private readonly ILogger<GatewayThread> _logger;
        readonly EmailWrapper mailer;

        private readonly ApplicationSettings _appSettings;
        private readonly RequestRestartService requestRestartService;
        private readonly ScheduledMeetingRepository scheduledMeetingRepository;
        private readonly CalendarSyncStatusRepository calendarSyncStatusRepository;
        private readonly IConnectivityPreferenceChecker connectivityPreferenceChecker;
        private readonly IVideoSystemCompatibilityChecker videoSystemCompatibilityChecker;
        private readonly ILicenseReader licenseReader;
        private readonly ICalendarIntegrationAPI calendarAPI;
        private readonly ObtpPolicy obtpPolicy;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first pass always starts the config-change rescan.
        /// It moves 23 hours ahead only when that rescan finishes without throwing, so a failed
        /// rescan is tried again on the next pass.
        /// </summary>
        private DateTime nextCheckedNewConfig;
        /// <summary>
        /// Set when the background rescan starts and cleared in its finally block. A later pass
        /// checks it so that it does not start a second rescan while one is still going.
        /// </summary>
        private bool _configChangeCheckIsRunning;
        private readonly IMiniProfiler _joinMiniProfiler;
        private readonly IMeetingProfilers _meetingProfilers;
        private readonly UsageTracker _usageTracker;

        public bool IsRunning => IsWorkerloopRunning;

        /// <summary>
        /// The base class gets the provisioning interval as whole seconds, because the int cast
        /// drops the fraction: 90.7 seconds becomes 90.
        /// </summary>
        public GatewayThread(
            ILogger<GatewayThread> logger, ApplicationSettings appSettings, RequestRestartService requestRestartService,
            ScheduledMeetingRepository scheduledMeetingRepository, CalendarSyncStatusRepository calendarSyncStatusRepository,
            IConnectivityPreferenceChecker connectivityPreferenceChecker, IVideoSystemCompatibilityChecker videoSystemCompatibilityChecker,
            ILicenseReader licenseReader, EmailWrapper msg, ICalendarIntegrationAPI calendarAPI,
            ObtpPolicy obtpPolicy, IMiniProfiler joinMiniProfiler, IMeetingProfilers meetingProfilers, UsageTracker usageTracker
        ) : base(
            logger,
            "GatewayThread",
            (int)appSettings.AdvancedSettings.GatewayProvisioningThreadInterval.TotalSeconds
        )
        {
            _logger = logger;
            _appSettings = appSettings;
            this.requestRestartService = requestRestartService;
            this.scheduledMeetingRepository = scheduledMeetingRepository;
            this.calendarSyncStatusRepository = calendarSyncStatusRepository;
            this.connectivityPreferenceChecker = connectivityPreferenceChecker;
            this.videoSystemCompatibilityChecker = videoSystemCompatibilityChecker;
            this.licenseReader = licenseReader;
            this.mailer = msg;
            this.calendarAPI = calendarAPI;
            this.obtpPolicy = obtpPolicy;
            nextCheckedNewConfig = DateTime.MinValue;
            _joinMiniProfiler = joinMiniProfiler;
            _meetingProfilers = meetingProfilers;
            _usageTracker = usageTracker;
        }

        public override void WorkerLoop()
        {
            // While a restart is pending, the whole pass is skipped, profiler included, so no
            // meetings are read or written.
            if (requestRestartService.IsRestartRequested)
            {
                return;
            }

            // The profiler is started here and stopped at the end of the pass. The steps below are
            // nested inside the WorkerLoop step.
            _joinMiniProfiler.Start(ThreadName);
            using (_joinMiniProfiler.Step(nameof(WorkerLoop)))
            {
                // Get the number of the latest sync event
                int workingSyncEventNum;
                using (_joinMiniProfiler.Step(nameof(calendarSyncStatusRepository.GetLastCompletedSyncGeneration)))
                {
                    workingSyncEventNum = this.calendarSyncStatusRepository.GetLastCompletedSyncGeneration();
                }

                // Raises the query bound by one generation past the last completed sync. For
                // example, a last completed generation of 41 makes the query use 42.
                if (this._appSettings.AdvancedSettings.IgnoreSyncGen)
                {
                    workingSyncEventNum += 1;
                }

                // Get all the non-checked meetings until and including the most recent sync event that was successful
                List<ScheduledMeeting> meetings = new List<ScheduledMeeting>();
                // The empty list created above is replaced by the repository's result, so an empty
                // result goes on to the early return in CheckForGatewayRequirement.
                using (_joinMiniProfiler.Step(nameof(scheduledMeetingRepository.FindMeetingsIncompatibleNotChecked)))
                {
                    meetings = this.scheduledMeetingRepository.FindMeetingsIncompatibleNotChecked(
                        workingSyncEventNum
                    );
                }

                using (_joinMiniProfiler.Step(nameof(CheckForGatewayRequirement)))
                {
                    this.CheckForGatewayRequirement(meetings);
                }

                // The rescan only starts once the next-check time has passed. Until then a pass
                // does only the incompatibility work above.
                if (nextCheckedNewConfig < DateTime.UtcNow)
                {
                    if (!_configChangeCheckIsRunning)
                    {
                        using (_joinMiniProfiler.Step(nameof(RequestGatewaysIfConfigChangeRequires)))
                        {
                            // fire and forget task to check for config changes that require a connect gateway
                            _ = Task.Run(() =>
                            {
                                // Exceptions are caught and logged inside the task, because the
                                // task itself is discarded and nobody awaits it. The finally block
                                // clears the flag whether the rescan works or fails.
                                try
                                {
                                    _configChangeCheckIsRunning = true;
                                    RequestGatewaysIfConfigChangeRequires();
                                }
                                catch (Exception e)
                                {
                                    _logger.JalviviaError(e, $"Error in {nameof(RequestGatewaysIfConfigChangeRequires)}: {e.Message}");
                                }
                                finally
                                {
                                    _configChangeCheckIsRunning = false;
                                }
                            });
                        }
                    }
                }
            }

            _joinMiniProfiler.Stop();
        }

        /// <summary>
        /// Checks for incompatible participants in the meetings where the sync process has already checked for compatibiity and flagged those participants as incompatible.
        /// Any incompatible participants that meet the requirements will have notifications sent and their video systems will be replace with viable alternates, if any exist.
        /// When the replacement process is finished, the participants are flagged as "checked" and set as [IncompatibilityChecked]."
        /// </summary>
        /// <param name="meetings">A list of scheduled meetings that have been checked for incompatible participants by and already flagged as incompatible</param>
        private void CheckForGatewayRequirement(List<ScheduledMeeting> meetings)
        {
            // An empty list returns at once, before any policy check or write.
            if (meetings.Count == 0)
            {
                return;
            }
            foreach (var meeting in meetings)
            {
                // When the meeting-level OBTP policy says no, nothing is written for the meeting
                // and its participants stay unchecked.
                if (obtpPolicy.ShouldSendOBTP(meeting))
                {
                    // Becomes true once any participant has been written back. If it stays false,
                    // the empty MergeUpsert below still saves the meeting.
                    bool replacedParticpants = false;
                    // iterate the incompatible but not checked participants in the meeting and check if organizer should be notified
                    foreach (var participant in meeting.participants.Where((x) => !x.IncompatibilityChecked))
                    {
                        // Join-by-ID calendars always need a gateway
                        var endpoint = _appSettings.endpoints.Find(x => x.Alias.EqualsIgnoreCase(participant.EmailAddress));
                        bool needsGateway = false;
                        // A join-by-ID calendar on a meeting type that connect supports needs a
                        // gateway. The video-system loop below still runs for it, and can only
                        // keep needsGateway true. If the meeting type is not supported, the
                        // endpoint falls to the next test instead.
                        if (endpoint != null && endpoint.isJoinByIdCalendar && this.CanHaveConnectGateway(meeting.BasicMeetingType))
                        {
                            needsGateway = true;
                            replacedParticpants = true;
                        }
                        // no endpoint, no video systems or not sending OBTP
                        else if (endpoint == null || !endpoint.VideoSystems.Any() || !this.obtpPolicy.SendingOBTP(meeting, endpoint.VideoSystems))
                        {
                            SetParticipantAsChecked(meeting, participant.EmailAddress);
                            replacedParticpants = true;
                            continue;
                        }

                        // needsGateway is only ever set to true, never back to false. So one video
                        // system asking for a gateway is enough for the whole room.
                        foreach (var videoSystem in endpoint.VideoSystems)
                        {
                            if (obtpPolicy.ShouldSendOBTP(meeting, videoSystem))
                            {
                                ConnectivityType connection = connectivityPreferenceChecker.GetFirstAvailablePreference(videoSystem, meeting);
                                // A connect-type first preference means the room joins through a
                                // gateway, and no compatibility check is made.
                                if (VideoSystemViewModel.IsConnectType(connection))
                                {
                                    _logger.JalviviaInformation($"Using gateway preference for room '{participant.EmailAddress}' in meeting '{meeting.MeetingTitle}'");
                                    needsGateway = true;
                                }
                                else if (connection == ConnectivityType.BYODialOut)
                                {
                                    // Only BYODialOut preferences are tested for compatibility.
                                    // Any other preference type leaves needsGateway as it is.
                                    if (!videoSystemCompatibilityChecker.IsCompatible(
                                        meeting.URI, meeting.URL, meeting.BasicMeetingType, videoSystem.VideoSystemId, connection))
                                    {
                                        _logger.JalviviaInformation($"Found incompatible room '{participant.EmailAddress}' in meeting '{meeting.MeetingTitle}'");
                                        _usageTracker.UpdateCounterAndTimestamp("join.meeting.incompatible");
                                        // If connect is setup, and is licensed with FC, meeting can be replaced with connect system
                                        if (_appSettings.ConnectIsEnabled && HasLicenseWithFcOption())
                                        {
                                            needsGateway = true;
                                        }
                                        // Else if the room owner wants incompatible notifications, notify them
                                        else if (_appSettings.IncompatibleMeetingRoomNotificationsEnabled)
                                        {
                                            // The suggestion may be null when no room qualifies.
                                            // This runs once for each incompatible video system,
                                            // so a room with two such systems sends two emails.
                                            string suggestedReplacement = FindSuggestedRoom(endpoint, meeting);
                                            mailer.SendMessageToOrganizerAboutIncompatibleRoom(meeting, participant.EmailAddress, suggestedReplacement);
                                        }
                                    }
                                }
                            }
                            // Else SendOBTP = false, continue
                        }
                        // The callback finds the participant in the stored record by
                        // case-insensitive email and writes both flags. It then recomputes
                        // UsesGateway over all participants, so a meeting stays marked as using a
                        // gateway while any participant still needs one.
                        this.scheduledMeetingRepository.MergeUpsert(meeting, (x) =>
                        {
                            var currentParticipant = x.participants.FirstOrDefault(y => y.EmailAddress.EqualsIgnoreCase(participant.EmailAddress));
                            if (currentParticipant != null)
                            {
                                currentParticipant.IncompatibilityChecked = true;
                                currentParticipant.NeedsGateway = needsGateway;
                            }
                            x.UsesGateway = x.participants.Any(e => e.NeedsGateway);
                        });
                        replacedParticpants = true;
                    }

                    // Clears the "IncompatibilityChecked" profiling step for this meeting's native
                    // ID once all its participants have been handled.
                    _meetingProfilers.EmptyStepIfExists(meeting.meeting.NativeID, "IncompatibilityChecked");

                    if (!replacedParticpants)
                    {
                        // A callback that changes nothing still saves the meeting when no
                        // participant was written in this pass.
                        this.scheduledMeetingRepository.MergeUpsert(meeting, (x) => { });
                    }
                }
            }
        }

        /// <summary>
        /// Delegates to ConnectMeetingTypeIdentifier. The background rescan applies the same test
        /// directly to its meeting list.
        /// </summary>
        internal bool CanHaveConnectGateway(BasicmeetingtypeEnum meetingType)
        {
            return ConnectMeetingTypeIdentifier.IsSupportedByConnect(meetingType);
        }

        /// <summary>
        /// Reads the current license on each call. A license with the FC option still counts as
        /// false when it is not valid.
        /// </summary>
        private bool HasLicenseWithFcOption()
        {
            DorviLiaLicense lic = this.licenseReader.GetCurrentLicense();
            return licenseReader.IsValid(lic) && licenseReader.HasFCOption(lic);
        }

        /// <summary>
        /// Searches for another room with the same location tag that is available and compatible for the specified meeting
        /// </summary>
        /// <param name="endpoint">The room whose location tag is used for the search</param>
        /// <param name="meeting">The meeting to find a replacement room for</param>
        /// <returns>The alias of the suggested room, or null if none was found</returns>
        private string FindSuggestedRoom(Endpoint endpoint, ScheduledMeeting meeting)
        {
            // With no location tag there is no group of rooms to search, so no suggestion is made.
            if (string.IsNullOrEmpty(endpoint.LocationTagId))
            {
                return null;
            }
            // Filter all endpoints to those that have the same location tag and have video systems
            foreach (var candidate in _appSettings.endpoints.Where((x) => x.LocationTagId == endpoint.LocationTagId && x.VideoSystems.Count > 0))
            {
                // If the participant is already in the meeting, skip.
                if (meeting.participants.Any((x) => x.EmailAddress.EqualsIgnoreCase(candidate.Alias)))
                {
                    continue;
                }

                // loop through video systems to see if candidate is compatible
                // if candidate is compatible, check for conflicts. If there's a conflict, discard candidate, if not done, return candidate
                foreach (var videoSystem in candidate.VideoSystems)
                {
                    // The compatibility test uses the candidate's own first available preference,
                    // not the incompatible room's.
                    var connectionPreference = connectivityPreferenceChecker.GetFirstAvailablePreference(videoSystem, meeting);

                    // Candidates are tried in the order of the endpoints in settings. The first
                    // compatible video system decides whether the candidate is checked for
                    // conflicts.
                    if (videoSystemCompatibilityChecker.IsCompatible(meeting.URI, meeting.URL, meeting.BasicMeetingType, videoSystem.VideoSystemId, connectionPreference))
                    {
                        // check for non-obtp conflicts
                        var conflicts = scheduledMeetingRepository.GetScheduledMeetingsWithParticipantInTimeWindow(
                            candidate.Alias,
                            meeting.meeting.starttime,
                            meeting.meeting.endtime,
                            false
                        );

                        // if a conflict was found, bust the loop and go to the next candidate
                        if (conflicts.Any())
                        {
                            break;
                        }

                        _logger.JalviviaDebug($"Found replacement candidate '{candidate.Alias}' for '{endpoint.Alias}' in meeting '{meeting.MeetingTitle}'");
                        // The first candidate that is compatible and has no conflicting meeting in
                        // the meeting's start-to-end window is returned. Later candidates are not
                        // looked at.
                        return candidate.Alias;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the latest completed sync generation without the IgnoreSyncGen adjustment and
        /// keeps only meetings in the next 24 hours whose type connect supports. For each
        /// participant that does not yet need a gateway and matches an endpoint, any video system
        /// with a connect-type preference sets NeedsGateway through SetParticipantGatewayRequired.
        /// Flags are only ever set here, never cleared. A room with several such systems is
        /// upserted once for each system, and each write sets the same values.
        /// </summary>
        private void RequestGatewaysIfConfigChangeRequires()
        {
            int currentSyncEventNum = calendarSyncStatusRepository.GetLastCompletedSyncGeneration();
            var meetings = scheduledMeetingRepository.FindMeetingsNext24Hrs(currentSyncEventNum, true)
                .Where((m) => ConnectMeetingTypeIdentifier.IsSupportedByConnect(m.BasicMeetingType));

            foreach (var meeting in meetings)
            {
                foreach (var participant in meeting.participants.Where((p) => !p.NeedsGateway))
                {
                    var endpoint = _appSettings.endpoints.Find(x => x.Alias.EqualsIgnoreCase(participant.EmailAddress));
                    if (endpoint == null)
                    {
                        continue;
                    }
                    foreach (var videoSystem in endpoint.VideoSystems)
                    {
                        var connection = connectivityPreferenceChecker.GetFirstAvailablePreference(videoSystem, meeting);
                        if (VideoSystemViewModel.IsConnectType(connection))
                        {
                            this.SetParticipantGatewayRequired(meeting, participant);
                        }
                    }
                }
            }
            // Only check every 23 hrs
            nextCheckedNewConfig = DateTime.UtcNow.AddHours(23);
        }

        /// <summary>
        /// Sets only IncompatibilityChecked. NeedsGateway and UsesGateway are left as stored. If
        /// the email is not found, the callback changes nothing but the meeting is still upserted.
        /// </summary>
        private void SetParticipantAsChecked(ScheduledMeeting meeting, string participantEmail)
        {
            this.scheduledMeetingRepository.MergeUpsert(meeting, (x) =>
            {
                var participant = x.participants.FirstOrDefault(participant => participant.EmailAddress.EqualsIgnoreCase(participantEmail));
                if (participant != null)
                {
                    participant.IncompatibilityChecked = true;
                }
            });
        }

        /// <summary>
        /// Sets NeedsGateway for the participant with a matching email and recomputes UsesGateway
        /// from every participant. That keeps the meeting flag in step with the participant flags.
        /// </summary>
        private void SetParticipantGatewayRequired(ScheduledMeeting meeting, ScheduledParticipant participant)
        {
            this.scheduledMeetingRepository.MergeUpsert(meeting, (x) =>
            {
                var currentParticipant = x.participants.FirstOrDefault((y) => y.EmailAddress.EqualsIgnoreCase(participant.EmailAddress));
                if (currentParticipant != null)
                {
                    currentParticipant.NeedsGateway = true;
                }
                x.UsesGateway = x.participants.Any(e => e.NeedsGateway);
            });
        }
    }
}
