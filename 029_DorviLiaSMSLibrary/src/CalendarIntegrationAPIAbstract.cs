/*
 * Reconciles meetings read from room calendars with the stored scheduled meetings, and is meant to
 * be subclassed by calendar-specific integrations that supply fetching, body updates and
 * occurrence matching. HandleMeeting is the per-meeting entry point. It marks non-accepted
 * meetings as deleted and passes each meeting to addOrUpdateMeeting. That method either removes
 * the room through deleteMeeting, possibly cancelling the meeting or its whole series, or merges
 * changes that CompareMeetings detects into the stored record. HandleMeeting then allocates or
 * re-reserves VMR pool URIs and persists the result through MergeUpsert and the matching helper.
 * Instance state shared across calls includes the delayed not-accepted meetings, recently removed
 * rooms, blocked organizers and Polly retry policies.
 */
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using DorviLia.SMS.Library.Database;
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.Profiling;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Helpers.Collections;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Derived classes implement the abstract calendar operations, while this base owns the shared
    /// meeting reconciliation. The constructor must receive every repository, because the methods
    /// here dereference them without null checks.
    /// </summary>
    public abstract class CalendarIntegrationAPIAbstract : ICalendarIntegrationAPI
    {
        /// <summary>
        /// Records a room removed from a meeting that was kept alive. deleteMeeting adds entries,
        /// and CleanRecentlyRemovedEndpoints drops them five minutes after RemovedAt.
        /// </summary>
        protected class RemovedEndpoint
        {
            public string EndpointAlias { get; set; }
            public string MeetingId { get; set; }
            public DateTime RemovedAt { get; set; }
        }

        /// <summary>
        /// Holds the settings passed to the constructor. GetCurrentConfiguration returns this same
        /// object, so CurrentConfig and GetCurrentConfiguration() are interchangeable throughout
        /// the class.
        /// </summary>
        private ApplicationSettings CurrentConfig = null;
        /// <summary>
        /// Used only in deleteMeeting, to obtain the MCU manager that disconnects a room's
        /// connected calls before the room is removed.
        /// </summary>
        private IMCUIntegrationManager MCUIntegrationManager = null;
        /// <summary>
        /// Used in CompareMeetings to pick a video system's first available connectivity, which
        /// decides whether a gateway URI replaces the meeting URI for token insertion.
        /// </summary>
        private readonly IConnectivityPreferenceChecker connectivityPreferenceChecker;
        private readonly Appliance.Core.Library.Database.IProvisionedGatewayRepository provisionedGatewayRepository;
        /// <summary>
        /// Receives profiling steps keyed by the calendar meeting's NativeID from HandleMeeting.
        /// </summary>
        private readonly IMeetingProfilers _meetingProfilers;
        /// <summary>
        /// When addOrUpdateMeeting removes a room from a meeting, that room's participant entry
        /// point is deleted here by the core meeting id and room alias.
        /// </summary>
        private readonly Appliance.Core.Library.Database.MeetingParticipantEntrypointRepository _meetingParticipantEntrypointRepository;
        /// <summary>
        /// Defaults to 90 days. The constructor replaces it only when CalendarSyncWindowSizeDays is
        /// positive. It is protected so derived classes can read it.
        /// </summary>
        protected TimeSpan FullSyncWindow = TimeSpan.FromDays(90);
        /// <summary>
        /// Defaults to 30 days. The constructor replaces it only when
        /// CalendarSyncWindowRefreshIntervalDays is positive.
        /// </summary>
        protected TimeSpan WindowRefreshInterval = TimeSpan.FromDays(30);
        /// <summary>
        /// A plain List mutated by deleteMeeting and CleanRecentlyRemovedEndpoints. Entries live
        /// about five minutes, because HandleMeeting prunes the list on each non-cancelled call.
        /// </summary>
        protected List<RemovedEndpoint> RecentlyRemovedEndpoints = new List<RemovedEndpoint>();

        /// <summary>
        /// Maps the key "calendarId_NativeID" to a not-accepted meeting and the time its processing
        /// is held until. Only HandleNotAcceptedMeetings reads or changes it.
        /// </summary>
        internal readonly Dictionary<string, DelayedMeeting> _delayedNotAcceptedMeetingUpdates = new Dictionary<string, DelayedMeeting>();

        protected Random Random { get; } = new Random();
        /// <summary>
        /// Static, so it is shared by every integration instance. The retry count is read once when
        /// InitRetryPolicies builds the policies.
        /// </summary>
        protected static int numRetries = 3;
        /// <summary>
        /// Also static. The policies read it through a lambda on every retry, so a change made
        /// later still affects policies that already exist.
        /// </summary>
        protected static TimeSpan retryDelay = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Built in InitRetryPolicies for derived classes to wrap asynchronous calendar calls in.
        /// </summary>
        protected AsyncRetryPolicy AsyncRetryPolicy;
        protected RetryPolicy RetryPolicy;
        /// <summary>
        /// Used as a set of organizer addresses whose calendars cannot be accessed, with every
        /// value true. The field is private and this class never removes entries, so a block lasts
        /// as long as the instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _blockedOrganizers = new ConcurrentDictionary<string, bool>();
        private readonly ILogger _logger;

        /// <summary>
        /// The sync window values in settings override the defaults only when they are greater than
        /// zero. For example, CalendarSyncWindowSizeDays = 14 gives a 14-day window, while 0 or a
        /// negative value keeps 90 days.
        /// </summary>
        public CalendarIntegrationAPIAbstract(
            ILogger logger,
            ApplicationSettings settings,
            IMCUIntegrationManager mcuIntegrationManager,
            ScheduledMeetingRepository scheduledMeetingRepository,
            RecurringMeetingRepository recurringMeetingRepository,
            IUriReservationsRepository uriReservationsRepository,
            VMRPoolManager vmrPoolManager,
            EndpointRepository endpointRepository,
            UnbookRoomRepository unbookRoomRepository,
            IDbConnectionFactory dbConnectionFactory,
            Appliance.Core.Library.Database.CoreMeetingRepository coremeetingrepository,
            Appliance.Core.Library.Models.Core.Matching.Engine engine,
            JoinMatchingHelper matchinghelper,
            Appliance.Core.Library.StatusUpdating.StatusDataManager statusDataManager,
            Appliance.Core.Library.Database.IProvisionedGatewayRepository provisionedGatewayRepository,
            IConnectivityPreferenceChecker connectivityPreferenceChecker,
            IMeetingProfilers meetingProfilers,
            Appliance.Core.Library.Database.MeetingParticipantEntrypointRepository meetingParticipantEntrypointRepository)
        {
            _logger = logger;
            // Builds both Polly policies before the dependencies are assigned. The policies only
            // touch _logger when a retry actually happens.
            this.InitRetryPolicies();
            this.MCUIntegrationManager = mcuIntegrationManager;
            ScheduledMeetingRepository = scheduledMeetingRepository;
            RecurringMeetingRepository = recurringMeetingRepository;
            UriReservationsRepository = uriReservationsRepository;
            VmrPoolManager = vmrPoolManager;
            EndpointRepository = endpointRepository;
            UnbookRoomRepository = unbookRoomRepository;
            CurrentConfig = settings;
            DbConnectionFactory = dbConnectionFactory;
            Coremeetingrepository = coremeetingrepository;
            Engine = engine;
            Joinmatchinghelper = matchinghelper;
            _statusDataManager = statusDataManager;
            this.provisionedGatewayRepository = provisionedGatewayRepository;
            this.connectivityPreferenceChecker = connectivityPreferenceChecker;
            _meetingProfilers = meetingProfilers;

            // A value of zero means the setting is unset, so the default window stays in effect.
            if (settings.CalendarSyncWindowSizeDays > 0)
            {
                FullSyncWindow = TimeSpan.FromDays(settings.CalendarSyncWindowSizeDays);
            }
            if (settings.CalendarSyncWindowRefreshIntervalDays > 0)
            {
                WindowRefreshInterval = TimeSpan.FromDays(settings.CalendarSyncWindowRefreshIntervalDays);
            }

            _meetingParticipantEntrypointRepository = meetingParticipantEntrypointRepository;
        }
        /// <summary>
        /// Derived classes state whether they handle hybrid calendars.
        /// </summary>
        public abstract bool SupportsHybridCalendar { get; }

        /// <summary>
        /// Both policies wait a fixed retryDelay between attempts. With numRetries = 3 and 2
        /// seconds, an operation runs up to four times and waits about 6 seconds in total before
        /// the last exception propagates.
        /// </summary>
        private void InitRetryPolicies()
        {
            // Exceptions whose message contains "ErrorItemNotFound" are not handled by this
            // policy, so they propagate on the first attempt instead of being retried.
            AsyncRetryPolicy = Policy
                .Handle<Exception>(x => !x.Message.Contains("ErrorItemNotFound"))
                .WaitAndRetryAsync(numRetries, _ => retryDelay, OnRetry);
            // The synchronous policy retries every exception type, with no message filter.
            RetryPolicy = Policy
                .Handle<Exception>()
                .WaitAndRetry(numRetries, _ => retryDelay, OnRetry);
        }

        /// <summary>
        /// Has the onRetry signature Polly expects, with a context. It only logs the planned delay,
        /// the attempt number and the exception message, and does not change the retry.
        /// </summary>
        protected void OnRetry(Exception ex, TimeSpan delay, int attempt, Context context)
        {
            _logger.JalviviaWarning($"Will retry in {delay}. Retry attempt {attempt}. Exception: {ex.Message}");
        }

        public ApplicationSettings GetCurrentConfiguration()
        {
            return this.CurrentConfig;
        }

        /// <summary>
        /// Removes entries whose RemovedAt is more than five minutes in the past. For example, an
        /// entry removed at 10:00 UTC is dropped on the first call after 10:05. The matches are
        /// copied with ToList first, so the list is not changed while it is being enumerated.
        /// </summary>
        private void CleanRecentlyRemovedEndpoints()
        {
            foreach (var endpoint in RecentlyRemovedEndpoints.Where(x => x.RemovedAt.AddMinutes(5) < DateTime.UtcNow).ToList())
            {
                RecentlyRemovedEndpoints.Remove(endpoint);
            }
        }

        /// <summary>
        /// The base ignores maxFallbackSyncCalendars and returns every configured endpoint.
        /// Overrides can narrow the list.
        /// </summary>
        public virtual List<Endpoint> GetEndpointsPendingSync(int maxFallbackSyncCalendars)
        {
            return GetCurrentConfiguration().endpoints;
        }

        public abstract void DeleteMeetingFromCalendar(string calendarId, string uniqueId);
        public abstract void DeclineMeetingInviteForCalendar(string calendarId, string uniqueId);

        /// <summary>
        /// Derived classes decide when two meetings are the same occurrence of a series; orphan
        /// occurrences get their own rule.
        /// </summary>
        protected abstract bool IsSameOccurrence(Meeting x, Meeting y);
        protected abstract bool IsSameOrphanOccurrence(Meeting x, Meeting y);

        /// <summary>
        /// Returns true when the stored meeting must be updated. It also sets resendDialIninfo when
        /// the meeting URI changed, and recheckMeetingCompatibility when a Connect-supported
        /// meeting type appeared. Subject, time, URI, URL and type are checked without an early
        /// return, so every change is logged. When nothing changed, it may also ask the derived
        /// class to verify the calendar body.
        /// </summary>
        public bool CompareMeetings(Meeting updatedMeeting, ScheduledMeeting originalScheduledMeeting, string ExchangeAlias, ref bool resendDialIninfo, ref bool recheckMeetingCompatibility)
        {
            Meeting originalMeeting = originalScheduledMeeting.meeting;
            bool meetingChanged = false;
            // A stored record without a meeting cannot be compared, so it counts as changed.
            if (originalMeeting == null)
            {
                return true;
            }

            try
            {
                // Applies only when sender calendars are updated and the meeting is a VMR pool
                // meeting with both URIs set. The lowercased body must contain the VMR URI or the
                // numeric URI; if it contains neither, the invite is treated as changed so it can
                // be rewritten.
                if (CurrentConfig.UpdateSendersCalendar)
                {
                    try
                    {
                        if (updatedMeeting.invitebody != null && originalScheduledMeeting.IsVmrPoolMeeting && !string.IsNullOrEmpty(originalScheduledMeeting.VMRURI) && !string.IsNullOrEmpty(originalScheduledMeeting.NumericVMRURI) && !updatedMeeting.invitebody.ToLower().Contains(originalScheduledMeeting.VMRURI) && !updatedMeeting.invitebody.ToLower().Contains(originalScheduledMeeting.NumericVMRURI))
                        {
                            _logger.JalviviaDebug("Body is missing uri and numeric uri");
                            return true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // If the body check itself throws, the meeting is treated as changed
                        // rather than left as it is.
                        _logger.JalviviaError(ex, "CompareMeetings - compare bodies");
                        return true;
                    }
                }

                // Times are compared as stored DateTime values, so any difference, including a
                // different Kind, counts as a change.
                if (updatedMeeting.subject != originalMeeting.subject)
                {
                    _logger.JalviviaDebug("Subject has changed");
                    meetingChanged = true;
                }
                if (updatedMeeting.starttime != originalMeeting.starttime)
                {
                    _logger.JalviviaDebug("Start time has changed");
                    meetingChanged = true;
                }
                if (updatedMeeting.endtime != originalMeeting.endtime)
                {
                    _logger.JalviviaDebug("End time has changed");
                    meetingChanged = true;
                }

                var mcu = this.GetCurrentConfiguration().GetMCUForVmrPool(originalScheduledMeeting.VMRPoolId);
                // VMR pool meetings skip this check because their URI comes from the pool, not
                // from the calendar matching. For other meetings, a missing matching result yields
                // null, which differs from any stored URI and therefore triggers a resend of
                // dial-in info.
                if (!originalScheduledMeeting.IsVmrPoolMeeting)
                {
                    var newMeetingUri = updatedMeeting.Matchingresult?.MatchingResults_primary?.VideoconferenceUri;
                    if (newMeetingUri != originalScheduledMeeting.URI)
                    {
                        _logger.JalviviaDebug("URI has changed");
                        resendDialIninfo = true;
                        meetingChanged = true;
                    }
                }

                // Null on either side is normalised to an empty string, so null against "" is no
                // change. The comparison is ordinal and case-sensitive.
                var newMeetingUrl = updatedMeeting.Matchingresult?.MatchingResults_primary?.MeetingUrl ?? string.Empty;
                if (!string.Equals(newMeetingUrl, originalScheduledMeeting.URL ?? string.Empty, StringComparison.Ordinal))
                {
                    _logger.JalviviaDebug("Meeting URL has changed");
                    meetingChanged = true;
                }

            // The two VMR meeting types count as equivalent. For example, stored
            // SpecificVMRURIMeeting against a new VMRMeeting sets newType to the stored type, so
            // no type change is reported.
            var oldType = originalScheduledMeeting.BasicMeetingType;
            var newType = updatedMeeting.Matchingresult?.SelectedBasicMeetingType;

            if ((oldType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.SpecificVMRURIMeeting
                    || oldType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.VMRMeeting)
                && (newType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.SpecificVMRURIMeeting
                    || newType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.VMRMeeting))
            {
                newType = oldType;
            }

            // A real type change always marks the meeting changed. Compatibility is rechecked only
            // when the new type is one Connect supports.
            if (!newType.IsEquivalentTo(oldType))
            {
                _logger.JalviviaDebug($"MeetingType changed from {oldType} to {newType}");
                if (ConnectMeetingTypeIdentifier.IsSupportedByConnect(newType))
                {
                    recheckMeetingCompatibility = true;
                }
                meetingChanged = true;
            }

            // The room is looked up by alias, ignoring case. Token insertion runs only when
            // nothing else changed and the token-insert setting is on, because a changed meeting
            // is rewritten through the update path instead.
            var endpoint = GetCurrentConfiguration().endpoints.Find(x => x.Alias.EqualsIgnoreCase(ExchangeAlias));
            var meetingUri = originalScheduledMeeting.URI;
            if (!meetingChanged && CurrentConfig.AdvancedSettings.EnablePolyTokenInsert)
            {
                // Only video systems flagged for token insertion, in a meeting that has a URI, are
                // processed. The URI starts as the stored meeting URI for each system.
                foreach (var videoSystem in endpoint.VideoSystems)
                {
                    if (endpoint != null && videoSystem.polycom && videoSystem.InsertPolycomTokens && !string.IsNullOrWhiteSpace(meetingUri))
                    {
                        var uri = meetingUri;
                        var scheduledParticipant2 = originalScheduledMeeting.participants.FirstOrDefault(p => p.EmailAddress.EqualsIgnoreCase(endpoint.Alias));

                        var videosystemConnectivity = connectivityPreferenceChecker.GetFirstAvailablePreference(videoSystem, originalScheduledMeeting);

                        // A Connect-type system whose participant has not passed the
                        // incompatibility check stops the whole loop, so this and any later video
                        // systems get no body check in this call.
                        if (VideoSystemViewModel.IsConnectType(videosystemConnectivity) && scheduledParticipant2?.IncompatibilityChecked != true)
                        {
                            break;
                        }
                        // For Connect-type systems routed through a provisioned gateway, the
                        // gateway URI is used instead. Dual-screen options are added when enabled,
                        // and the domain is swapped when a SIP B2B user agent is enabled for the
                        // room.
                        if (VideoSystemViewModel.IsConnectType(videosystemConnectivity)
                            && !string.IsNullOrEmpty(scheduledParticipant2?.GatewayId))
                        {
                            var gateway = provisionedGatewayRepository.Get(scheduledParticipant2.GatewayId);
                            uri = UriHelper.AddDualScreenToUriIfEnabled(gateway.Uri, videoSystem.VideosystemMacros.ConnectDualScreenFeature, videoSystem.VideosystemMacros.ConnectAlwaysDualScreenFeature);
                            uri = UriHelper.ReplaceDomainInUriIfSipB2BUAEnabled(uri,
                                CurrentConfig.AdvancedSettings.SipB2BUserAgentDomain,
                                CurrentConfig.AdvancedSettings.IsSipB2BUserAgentEnabled(videoSystem.RoomAddress, videoSystem.VideosystemMacros.SipB2BUserAgent));
                        }

                        // If no URI exists yet and the system connects peer to peer, a
                        // cross-tenant URI is generated from the meeting, but only when a
                        // cross-tenant domain is configured.
                        if (string.IsNullOrEmpty(uri) && videosystemConnectivity == ConnectivityType.Peer2PeerSkypeForBusiness && !string.IsNullOrEmpty(CurrentConfig.AdvancedSettings.CVICrossTenantDomain))
                        {
                            uri = CVICrossTenantUriHelper.GenerateUri(updatedMeeting, CurrentConfig.AdvancedSettings.CVICrossTenantDomain);
                        }

                        _logger.JalviviaInformation($"Endpoint {endpoint.Alias} is Polycom; verifying body for meeting '{updatedMeeting.subject}' with uri {uri}.");
                        // The derived class verifies the body of the calendar item with this
                        // NativeID. A room with two qualifying video systems triggers two calls.
                        checkAndUpdateBodywithPolycomToken(endpoint.Alias, updatedMeeting.NativeID, uri);

                    }

                }
            }
                // The token step never changes the result; only the field comparisons do.
                return meetingChanged;
            }
            catch (Exception ex)
            {
                // Any unexpected error makes the caller treat the meeting as changed and re-save
                // it.
                _logger.JalviviaError(ex, null);
                return true;
            }
        }

        /// <summary>
        /// A meeting whose VMR is provisioned or being provisioned never changes pool. Inside the
        /// start buffer, or after the start, it may change only while invitations are unsent. For
        /// example, with StartBuffer 10 and start 12:00 UTC, at 11:55 the buffered start 11:50 has
        /// passed, so an already sent invitation blocks the change.
        /// </summary>
        protected bool CanChangeVmrPool(ScheduledMeeting meeting)
        {
            if (meeting.VMRProvisioned || meeting.VMRProvisioningInProgress)
            {
                return false;
            }
            if (meeting.meeting.starttime.ToUniversalTime().AddMinutes(-1 * CurrentConfig.StartBuffer) < DateTime.UtcNow)
            {
                return !(meeting.InvitationSentToParticipants);
            }
            return true;
        }

        /// <summary>
        /// Used for a series: one blocking occurrence blocks the whole series. Unlike the
        /// single-meeting overload, an occurrence blocks only while now lies between its start
        /// minus StartBuffer and its end plus EndBuffer and invitations were sent, so finished
        /// occurrences do not block.
        /// </summary>
        protected bool CanChangeVmrPool(List<ScheduledMeeting> meetingOccurrences)
        {
            foreach (var meeting in meetingOccurrences)
            {
                if (meeting.VMRProvisioned || meeting.VMRProvisioningInProgress)
                {
                    return false;
                }
                if (meeting.meeting.starttime.ToUniversalTime().AddMinutes(-1 * CurrentConfig.StartBuffer) < DateTime.UtcNow && meeting.meeting.endtime.AddMinutes(CurrentConfig.EndBuffer) > DateTime.UtcNow && meeting.InvitationSentToParticipants)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The base returns false, so HandleMeeting treats every non-accepted meeting as deleted.
        /// Derived classes can allow tentative meetings per endpoint.
        /// </summary>
        protected virtual bool AllowTentativeMeeting(Endpoint endpoint)
        {
            return false;
        }

        /// <summary>
        /// True only for a stored meeting whose new start is more than 24 hours after now, and
        /// where some participant's dial info already had its OBTP message pushed. For example, a
        /// meeting pushed and then moved three days ahead returns true, and HandleMeeting reports
        /// the room for a forced update.
        /// </summary>
        internal bool NeedToResetObtp(ScheduledMeeting existingMeeting, Meeting meeting)
        {
            if (existingMeeting == null || meeting.starttime <= DateTime.UtcNow.AddHours(24) || !existingMeeting.participants.Any(p => p.DialInfo.Any(d => d.OBTPMessagePushed)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the URI changed. If the current URI is free for the meeting's
        /// current times, its reservation is just updated and false is returned.
        /// </summary>
        private bool UpdateUriReservation(IDbConnection db, ScheduledMeeting meeting)
        {
            if (VmrPoolManager.IsUriAvailable(db, meeting.Id.ToString(), meeting.URI, meeting.meeting.starttime, meeting.meeting.endtime))
            {
                UriReservationsRepository.UpdateReservation(db, meeting.Id.ToString(), meeting.URI, meeting.meeting.starttime, meeting.meeting.endtime);
                return false;
            }

            // A new URI is allocated while the old reservation is still held. The removal that
            // follows uses meeting.URI before assignVmr replaces the VMR, so the old URI's
            // reservation is the one released.
            var uriInfo = VmrPoolManager.GetAndAllocateUri(db, meeting);

            UriReservationsRepository.RemoveReservation(db, meeting.Id.ToString(), meeting.URI);

            meeting.assignVmr(uriInfo);

            return true;
        }

        /// <summary>
        /// Edits updatedMeetingsFromCalendar in place. Non-accepted one-off meetings are held back
        /// for the configured number of seconds, so a meeting that is accepted soon after is not
        /// processed as deleted. Recurring meetings are never delayed.
        /// </summary>
        internal void HandleNotAcceptedMeetings(string calendarId, List<Meeting> updatedMeetingsFromCalendar)
        {
            string GetKey(string meetingNativeId) => $"{calendarId}_{meetingNativeId}";

            List<Meeting> updatedMeetingsMinusRecurring = updatedMeetingsFromCalendar
                .Where(x => !x.IsRecurring)
                .ToList();

            // With a delay of 0 the feature is off and the list is returned untouched. Entries
            // already in the dictionary are neither released nor cleared.
            if (CurrentConfig.AdvancedSettings.DelayNotAcceptedMeetingsProcessingSeconds == 0)
                return;

            // Delay processing of meetings that are not accepted
            foreach (var notAcceptedMeeting in updatedMeetingsMinusRecurring.Where(x => !x.IsMeetingValid()).ToList())
            {
                // First sighting: the meeting is held until now plus the delay. For example, a
                // delay of 60 seconds keeps it out of the list for about a minute.
                if (!this._delayedNotAcceptedMeetingUpdates.TryGetValue(GetKey(notAcceptedMeeting.NativeID), out var delayedMeeting))
                {
                    _logger.JalviviaDebug($"Found not accepted meeting '{notAcceptedMeeting.subject}', will delay processing it");
                    this._delayedNotAcceptedMeetingUpdates.Add(GetKey(notAcceptedMeeting.NativeID),
                        new DelayedMeeting
                        {
                            Meeting = notAcceptedMeeting,
                            DelayedUntil = DateTime.UtcNow.AddSeconds(CurrentConfig.AdvancedSettings.DelayNotAcceptedMeetingsProcessingSeconds)
                        });

                    // Remove the not accepted meeting from the updated meetings list
                    updatedMeetingsFromCalendar.Remove(notAcceptedMeeting);
                }
                else if (delayedMeeting.DelayedUntil < DateTime.UtcNow)
                {
                    // The hold has expired and the meeting is still not accepted. The hold state
                    // is dropped and the meeting stays in the list, so it is processed as not
                    // accepted.
                    _logger.JalviviaDebug($"Delayed not accepted meeting '{notAcceptedMeeting.subject}' is still not accepted, will not delay it anymore");
                    _delayedNotAcceptedMeetingUpdates.Remove(GetKey(notAcceptedMeeting.NativeID));
                }
                else
                {
                    // Still delayed, keep the latest version of the meeting
                    updatedMeetingsFromCalendar.Remove(notAcceptedMeeting);
                    // Keeps the newest copy from the calendar, so that the copy released later
                    // reflects the latest data.
                    delayedMeeting.Meeting = notAcceptedMeeting;
                }
            }

            // Check if any delayed meetings have expired, if so process them
            foreach (var delayedMeeting in _delayedNotAcceptedMeetingUpdates.Values.Where(x => x.DelayedUntil < DateTime.UtcNow).ToList())
            {
                _logger.JalviviaDebug($"Delayed not accepted meeting '{delayedMeeting.Meeting.subject}' has expired, will process it now");
                updatedMeetingsFromCalendar.Add(delayedMeeting.Meeting);
                _delayedNotAcceptedMeetingUpdates.Remove(GetKey(delayedMeeting.Meeting.NativeID));
            }

            // Check if any of the updated meetings are currently delayed, and if so, remove delay state if it is now accepted
            foreach (var validMeeting in updatedMeetingsMinusRecurring.Where(x => x.IsMeetingValid()))
            {
                if (_delayedNotAcceptedMeetingUpdates.ContainsKey(GetKey(validMeeting.NativeID)))
                {
                    _logger.JalviviaDebug($"Processing previously not accepted meeting '{validMeeting.subject}', is now {validMeeting.MeetingStatus}");
                    _delayedNotAcceptedMeetingUpdates.Remove(GetKey(validMeeting.NativeID));
                }
            }
        }

        /// <summary>
        /// Processes one calendar meeting for one room and returns cancelled, updated and
        /// force-update collections. The optional uri, vmrPoolId, pins and secrets let the caller
        /// preset VMR values; empty strings and zeros leave the stored values or pool allocation in
        /// charge.
        /// </summary>
        public UpdatedMeetingResponse HandleMeeting(IDbConnection db, int syncGeneration, Meeting meeting,
            Endpoint endpoint, string participantsUniqueId = "", string uri = "", string vmrPoolId = "",
            int hostPin = 0, int guestPin = 0, string hostSecret = "", string guestSecret = "")
        {
            var result = new UpdatedMeetingResponse();
            bool participantRemoved = false;
            bool meetingCancelled = false;
            bool updatedMeeting = false;
            bool forceUpdateEndpoint = false;
            // Marking the meeting Deleted, with its own NativeID as the id to delete, sends it
            // down the deletion path of addOrUpdateMeeting. A meeting that was never stored finds
            // nothing and is simply ignored.
            if (!meeting.IsMeetingValid() && !AllowTentativeMeeting(endpoint))
            {
                _logger.JalviviaInformation(
                    $"The meeting is not accepted ({meeting.MeetingStatus}), and therefore ignored by JOIN, or treated as deleted if the meeting was seen before");
                meeting.Deleted = true;
                meeting.UniqueIdToDelete = meeting.NativeID;
                _meetingProfilers.EmptyStepIfExists(meeting.NativeID, "Meeting not accepted");
            }
            // The result is a List<ScheduledMeeting> on the deletion path and a ScheduledMeeting
            // otherwise, so the code below tests the type before using it.
            var res = addOrUpdateMeeting(db, syncGeneration, meeting, endpoint,
                out participantRemoved, out meetingCancelled, out updatedMeeting, out forceUpdateEndpoint,
                participantsUniqueId);
            _meetingProfilers.EmptyStepIfExists(meeting.NativeID, "HandleMeeting");
            // Only the deletion path sets meetingCancelled. Every meeting it processed is reported
            // as cancelled, and the method returns before the pruning of recently removed rooms.
            if (meetingCancelled)
            {
                result.cancelledMeetings.AddRange(res as List<ScheduledMeeting>);
                return result;
            }
            // On the deletion path this cast gives null, which skips all the VMR handling below.
            var scheduledMeeting = res as ScheduledMeeting;
            if (forceUpdateEndpoint)
            {
                result.forceUpdateEndpoints.AddOrReplace(endpoint, Endpoint.AliasComparer);
            }
            if (scheduledMeeting != null)
            {
                // A meeting that is no longer a pool meeting but still holds a VMR URI releases
                // the reservation, clears the VMR fields and drops its special join entry point.
                if (!scheduledMeeting.IsVmrPoolMeeting && !string.IsNullOrEmpty(scheduledMeeting.VMRURI))
                {
                    UriReservationsRepository.RemoveReservation(db, scheduledMeeting.Id.ToString(), scheduledMeeting.VMRURI);
                    scheduledMeeting.VMRURI = string.Empty;
                    scheduledMeeting.VMRPoolId = null;
                    scheduledMeeting.CoreMeeting?.RemoveSpecialJoinEntryPoint();
                }
                if (!participantRemoved)
                {
                    // Caller pins override stored pins only when positive. On a CMS-type MCU,
                    // secrets that are still empty get the caller's value, or a random 8-character
                    // string if the caller gave none, so existing secrets are never replaced.
                    if (scheduledMeeting.IsVmrPoolMeeting)
                    {
                        if (hostPin > 0) scheduledMeeting.HostPin = hostPin.ToString();
                        if (guestPin > 0) scheduledMeeting.GuestPin = guestPin.ToString();
                        if (this.GetCurrentConfiguration().GetMCUForVmrPool(scheduledMeeting.VMRPoolId).MCUType == MCUType.CMS)
                        {
                            if (string.IsNullOrWhiteSpace(scheduledMeeting.HostSecret))
                                scheduledMeeting.HostSecret = string.IsNullOrWhiteSpace(hostSecret) ? Utility.Get8CharacterRandomString() : hostSecret;
                            if (string.IsNullOrWhiteSpace(scheduledMeeting.GuestSecret))
                                scheduledMeeting.GuestSecret = string.IsNullOrWhiteSpace(guestSecret) ? Utility.Get8CharacterRandomString() : guestSecret;
                        }
                    }
                    else
                    {
                        scheduledMeeting.HostPin = null;
                        scheduledMeeting.GuestPin = null;
                    }

                    if (scheduledMeeting.IsVmrPoolMeeting)
                    {
                        // First case: a pool meeting that should get a VMR but has no URI yet. A
                        // caller URI is used only if it is non-empty and still available;
                        // otherwise the pool allocates one.
                        if (!scheduledMeeting.meeting.HasNonVmrPoolUri 
                            && CurrentConfig.createVMRMeetingsConditional(scheduledMeeting.GetMeetingRoomParticipantEmails(), scheduledMeeting.MeetingTitle)
                            && string.IsNullOrWhiteSpace(scheduledMeeting.URI))
                        {
                            if (string.IsNullOrEmpty(uri) || !VmrPoolManager.IsUriAvailable(db, uri, scheduledMeeting))
                            {
                                var newVmr = VmrPoolManager.GetAndAllocateUri(db, scheduledMeeting);
                                scheduledMeeting.assignVmr(newVmr);
                            }
                            else
                            {
                                scheduledMeeting.VMRURI = uri;
                                // Takes the digits just before the '@'. For example,
                                // "meet12345@host" matches "12345@" and yields "12345"; a URI
                                // without that pattern gives an empty string.
                                scheduledMeeting.NumericVMRURI = Regex.Match(scheduledMeeting.VMRURI, @"\d+@").Value.TrimEnd('@');
                                scheduledMeeting.VMRPoolId = vmrPoolId;
                                UriReservationsRepository.AddReservation(db, scheduledMeeting.Id.ToString(), uri, scheduledMeeting.meeting.starttime, scheduledMeeting.meeting.endtime);
                                // A one-time VMR pool gets a specific-URI join entry point; any
                                // other pool gets a VMR entry point.
                                if (CurrentConfig.VMRPools.FirstOrDefault(x => x.Id == vmrPoolId) is OneTimeVMRPool)
                                {
                                    scheduledMeeting.CoreMeeting.AddOrUpdateSpecialJoinEntryPoint(Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.SpecificVMRURIMeeting, scheduledMeeting.VMRURI);
                                }
                                else
                                {
                                    scheduledMeeting.CoreMeeting.AddOrUpdateSpecialJoinEntryPoint(Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.VMRMeeting, scheduledMeeting.VMRURI);
                                }
                            }
                            updatedMeeting = true;
                        }
                        else if (!scheduledMeeting.meeting.HasNonVmrPoolUri 
                            && CurrentConfig.createVMRMeetingsConditional(scheduledMeeting.GetMeetingRoomParticipantEmails(), scheduledMeeting.MeetingTitle) 
                            && !string.IsNullOrWhiteSpace(scheduledMeeting.URI))
                        {
                            var changedUri = false;
                            if (string.IsNullOrEmpty(uri))
                            {
                                // The first candidate is the preferred pool. The pool is switched
                                // only when it differs from the current one and CanChangeVmrPool
                                // allows it.
                                var vmrPool = VmrPoolManager.GetVMRPoolCandidates(scheduledMeeting).FirstOrDefault();
                                if (vmrPool != null && scheduledMeeting.VMRPoolId != vmrPool.Id && CanChangeVmrPool(scheduledMeeting))
                                {
                                    var newUri = VmrPoolManager.GetUriSuggestion(db, scheduledMeeting);
                                    if (newUri.VMRPoolId != scheduledMeeting.VMRPoolId)
                                    {
                                        // The meeting keeps its URI, but its recorded pool is
                                        // invalid and the URI fits the suggested pool. Only the
                                        // pool id and the entry point change, and changedUri stays
                                        // false, so invitations are not resent.
                                        if (VmrPoolManager.MeetingHasInvalidVMRPoolButMatchesOtherPool(newUri.VMRPoolId, scheduledMeeting))
                                        {
                                            scheduledMeeting.VMRPoolId = newUri.VMRPoolId;
                                            if (newUri.IsPreProvisioned)
                                            {
                                                scheduledMeeting.CoreMeeting.AddOrUpdateSpecialJoinEntryPoint(Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.VMRMeeting, scheduledMeeting.VMRURI);
                                            }
                                            else
                                            {
                                                scheduledMeeting.CoreMeeting.AddOrUpdateSpecialJoinEntryPoint(Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.SpecificVMRURIMeeting, scheduledMeeting.VMRURI);
                                            }
                                        }
                                        else
                                        {
                                            // The preferred pool moved: the old reservation is
                                            // released, the new URI is reserved for the meeting's
                                            // times and assigned.
                                            _logger.JalviviaInformation($"Meeting has changed and vmrpool {vmrPool.Name} is now the preferred vmrpool. Changing the vmr for the meeting.");
                                            UriReservationsRepository.RemoveReservation(db, scheduledMeeting.Id.ToString(), scheduledMeeting.VMRURI);
                                            UriReservationsRepository.AddReservation(db, scheduledMeeting.Id.ToString(), newUri.Uri, scheduledMeeting.meeting.starttime, scheduledMeeting.meeting.endtime);
                                            scheduledMeeting.assignVmr(newUri);
                                            updatedMeeting = true;
                                            changedUri = true;
                                        }
                                    }
                                    else if (UpdateUriReservation(db, scheduledMeeting))
                                    {
                                        updatedMeeting = true;
                                        changedUri = true;
                                    }
                                }
                                else if (UpdateUriReservation(db, scheduledMeeting))
                                {
                                    updatedMeeting = true;
                                    changedUri = true;
                                }
                            }
                            else
                            {
                                // A caller URI that differs is taken only if it is free for the
                                // meeting's times. Otherwise, or when it equals the current URI,
                                // the existing reservation is refreshed.
                                if (scheduledMeeting.VMRURI != uri)
                                {
                                    if (VmrPoolManager.IsUriAvailable(db, scheduledMeeting.Id.ToString(), uri, scheduledMeeting.meeting.starttime, scheduledMeeting.meeting.endtime))
                                    {
                                        UriReservationsRepository.RemoveReservation(db, scheduledMeeting.Id.ToString(), scheduledMeeting.VMRURI);
                                        scheduledMeeting.VMRURI = uri;
                                        scheduledMeeting.NumericVMRURI = Regex.Match(scheduledMeeting.VMRURI, @"\d+@").Value.TrimEnd('@');
                                        scheduledMeeting.VMRPoolId = vmrPoolId;
                                        if (CurrentConfig.VMRPools.FirstOrDefault(x => x.Id == vmrPoolId) is OneTimeVMRPool)
                                        {
                                            scheduledMeeting.CoreMeeting.AddOrUpdateSpecialJoinEntryPoint(Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.SpecificVMRURIMeeting, scheduledMeeting.VMRURI);
                                        }
                                        else
                                        {
                                            scheduledMeeting.CoreMeeting.AddOrUpdateSpecialJoinEntryPoint(Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.VMRMeeting, scheduledMeeting.VMRURI);
                                        }
                                        UriReservationsRepository.AddReservation(db, scheduledMeeting.Id.ToString(), uri,
                                            scheduledMeeting.meeting.starttime, scheduledMeeting.meeting.endtime);
                                        updatedMeeting = true;
                                        changedUri = true;
                                    }
                                    else if (UpdateUriReservation(db, scheduledMeeting))
                                    {
                                        updatedMeeting = true;
                                        changedUri = true;
                                    }
                                }
                                else if (UpdateUriReservation(db, scheduledMeeting))
                                {
                                    updatedMeeting = true;
                                    changedUri = true;
                                }
                            }
                            // A new URI makes the sent invitations stale, so both invitation flags
                            // are cleared and dial-in info goes out again.
                            if (changedUri)
                            {
                                scheduledMeeting.InvitationSentToParticipants = false;
                                scheduledMeeting.InvitationSentToParticipantsAtStartupBuffer = false;
                            }
                        }
                    }

                    // Only meetings with a URI are logged. The type is shown as "None" for pool
                    // meetings while VMR creation is disabled globally. The format arguments are
                    // subject, URI, start and type.
                    if (scheduledMeeting.BasicMeetingType != Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.NoURIMeeting)
                    {
                        var type = scheduledMeeting.BasicMeetingType.ToString();
                        if (!CurrentConfig.CreateVMRmeetings && scheduledMeeting.IsVmrPoolMeeting)
                        {
                            type = "None";
                        }
                        _logger.JalviviaInformation(String.Format("URI of meeting '{0}' with start {2} set to '{1}'. Meeting type: {3}", scheduledMeeting.meeting.subject != null ? scheduledMeeting.meeting.subject : scheduledMeeting.meeting.organizer_firstname + " " + scheduledMeeting.meeting.organizer_lastname, scheduledMeeting.URI, scheduledMeeting.meeting.starttime.ToString("yyyy-MM-dd HH:mm"), type));
                    }

                    // upsert here to assure that the URI is added to the meeting
                    scheduledMeeting.LastSyncGen = syncGeneration;
                    ScheduledMeetingRepository.MergeUpsert(scheduledMeeting, x =>
                    {
                        x.VMRURI = scheduledMeeting.VMRURI;
                        x.HostPin = scheduledMeeting.HostPin;
                        x.GuestPin = scheduledMeeting.GuestPin;
                        x.HostSecret = scheduledMeeting.HostSecret;
                        x.GuestSecret = scheduledMeeting.GuestSecret;
                        x.VMRPoolId = scheduledMeeting.VMRPoolId;
                        x.NumericVMRURI = scheduledMeeting.NumericVMRURI;
                        x.InvitationSentToParticipants = scheduledMeeting.InvitationSentToParticipants;
                        x.InvitationSentToParticipantsAtStartupBuffer = scheduledMeeting.InvitationSentToParticipantsAtStartupBuffer;

                        //Hybrid recording URI
                        x.RecordingPath = scheduledMeeting.RecordingPath;
                        x.StreamingPath = scheduledMeeting.StreamingPath;
                        x.RecordingID = scheduledMeeting.RecordingID;
                        x.QuickChannelFilmID = scheduledMeeting.QuickChannelFilmID;

                        x.LastSyncGen = scheduledMeeting.LastSyncGen;
                    });

                    // Merge and save meting to syncronize entrypoints and meetinguri
                    Joinmatchinghelper.FullMergeAndSaveThatHandlePotentialVmrOverrides(scheduledMeeting, scheduledMeeting.meeting).GetAwaiter().GetResult();

                    if (updatedMeeting)
                    {
                        // IdComparer replaces any entry with the same id, so a meeting appears
                        // once in the result.
                        result.updatedMeetings.AddOrReplace(
                            scheduledMeeting,
                            ScheduledMeeting.IdComparer);
                    }
                }
            }

            // On the deletion path, updatedMeeting is set only when a room removal moved a
            // surviving meeting to another pool. Every occurrence in the list is then reported,
            // not only the one that moved.
            if (res is List<ScheduledMeeting> && updatedMeeting)
            {
                foreach (var meetingOccurrence in (res as List<ScheduledMeeting>))
                {
                    result.updatedMeetings.AddOrReplace(
                        meetingOccurrence, 
                        ScheduledMeeting.IdComparer);
                }
            }

            // Runs on each call that did not cancel a meeting.
            CleanRecentlyRemovedEndpoints();

            return result;
        }

        /// <summary>
        /// Chooses the lookup from the recurrence shape. A recurring meeting with a variant is
        /// matched as an occurrence, a recurring meeting without a variant as an orphan occurrence,
        /// and anything else as a single meeting.
        /// </summary>
        internal ScheduledMeeting GetExistingMeeting(IDbConnection db, Meeting meeting)
        {
            if (meeting.IsRecurring && meeting.MeetingVariant != MeetingVariantType.NoVariant)
            {
                return ScheduledMeetingRepository.GetMatchingOccurrenceScheduledMeeting(db, meeting);
            }
            else if (meeting.IsRecurring && meeting.MeetingVariant == MeetingVariantType.NoVariant)
            {
                return ScheduledMeetingRepository.GetMatchingOrphanOccurrenceScheduledMeeting(db, meeting);
            }
            else
            {
                return ScheduledMeetingRepository.GetMatchingSingleScheduledMeeting(db, meeting);
            }
        }

        /// <summary>
        /// Returns a List&lt;ScheduledMeeting&gt; when meeting.Deleted is set and a
        /// ScheduledMeeting otherwise. The out flags tell HandleMeeting what happened: only the
        /// deletion path sets participantRemoved or meetingCancelled, and forceUpdateEndpoint comes
        /// from NeedToResetObtp.
        /// </summary>
        public object addOrUpdateMeeting(IDbConnection db, int syncGeneration, Meeting meeting, Endpoint endpoint, out bool participantRemoved, out bool meetingCancelled, out bool updatedMeeting, out bool forceUpdateEndpoint, string participantsUniqueId = "")
        {
            updatedMeeting = false;
            meetingCancelled = false;
            participantRemoved = false;
            forceUpdateEndpoint = false;
            bool recheckMeetingCompatibility = false;

            if (meeting.Deleted)
            {
                List<ScheduledMeeting> meetingsToDelete = new List<ScheduledMeeting>();
                // The id to delete is matched against participant unique ids, so the room's own
                // calendar item finds the scheduled meeting it belongs to.
                ScheduledMeeting scheduledMeetingToDelete = ScheduledMeetingRepository.GetByParticipantUniqueId(db, meeting.UniqueIdToDelete);

                if (scheduledMeetingToDelete == null)
                {
                    _logger.JalviviaDebug("Could not find scheduled meeting with UniqueIdToDelete = " + meeting.UniqueIdToDelete);
                }

                RecurringMeeting seriesMaster = null;

                // File input and Google calendars delete only the matched meeting, with no series
                // handling. Calendar types not listed here delete nothing and return an empty
                // list.
                if (CurrentConfig.CalendarType == (int)ApplicationSettings.PossibleCalendarTypes.FILE_INPUT
                    || CurrentConfig.CalendarType == (int)ApplicationSettings.PossibleCalendarTypes.GoogleCalendar)
                {
                    if (scheduledMeetingToDelete != null)  //If there is an existing meeting, delete it.
                        meetingsToDelete.Add(scheduledMeetingToDelete);
                }
                else if (CurrentConfig.CalendarType == (int)ApplicationSettings.PossibleCalendarTypes.MicrosoftExchange
                    || CurrentConfig.CalendarType == (int)ApplicationSettings.PossibleCalendarTypes.ExchangeOnline
                    || CurrentConfig.CalendarType == (int)ApplicationSettings.PossibleCalendarTypes.MicrosoftGraph
                    || CurrentConfig.CalendarType == (int)ApplicationSettings.PossibleCalendarTypes.MicrosoftGraphHybrid)
                {
                    // For Exchange and Graph types, a matched one-off meeting is deleted directly.
                    // Otherwise the id is tried as a series master id, and all occurrences sharing
                    // its clean global id are deleted. If no master matches, only the matched
                    // occurrence is deleted.
                    if (scheduledMeetingToDelete != null && !scheduledMeetingToDelete.meeting.IsRecurring)  //Since this is a Non recurring, delete the scheduled meeting directly
                    {
                        meetingsToDelete.Add(scheduledMeetingToDelete);
                    }
                    else
                    {
                        seriesMaster = RecurringMeetingRepository.GetRecurringMeetingByRecurringMasterId(db, meeting.UniqueIdToDelete);
                        if (seriesMaster != null)
                        {
                            meetingsToDelete = ScheduledMeetingRepository.FindByCleanGlobalObjectId(db, seriesMaster.UniqueGlobalMeetingId.ToString());
                        }
                        else if (scheduledMeetingToDelete != null)
                        {
                            meetingsToDelete.Add(scheduledMeetingToDelete);
                        }
                    }
                }

                // Stays true only if every occurrence lost its last room. For example, if one of
                // three occurrences still has another room, the master is kept. A found master
                // with no occurrences leaves it true, and the master is deleted.
                var removeSeriesMaster = true;                  //Indicate whether we should delete the series master at the end
                foreach (var delMeeting in meetingsToDelete)	//For a recurring meeting, this will delete one or more occurrence documents
                {
                    // The out flags are overwritten on each pass, so after the loop they describe
                    // the last occurrence processed.
                    deleteMeeting(db, syncGeneration, delMeeting, endpoint.Alias, out participantRemoved, out meetingCancelled);

                    if (participantRemoved)
                    {
                        var meetingTitle = delMeeting.MeetingTitle;
                        _logger.JalviviaInformation($"A participant was removed from meeting '{meetingTitle}'{(meetingCancelled ? " and the meeting was deleted" : "")}.");

                        // Removes this room's participant entry point using the core meeting's id.
                        var id = (Guid)delMeeting.CoreMeeting.AutoId;
                        _meetingParticipantEntrypointRepository.DeleteParticipantEntrypoint(id, endpoint.Alias);

                        // A meeting that survives with fewer rooms may now prefer another VMR
                        // pool. This is checked only for pool meetings with a pool id that
                        // CanChangeVmrPool allows to move.
                        if (!meetingCancelled && !string.IsNullOrEmpty(delMeeting.VMRPoolId) && delMeeting.IsVmrPoolMeeting && CanChangeVmrPool(delMeeting))
                        {
                            var vmrPoolAfterRemoveParticipant = VmrPoolManager.GetVMRPoolCandidates(delMeeting).FirstOrDefault();

                            if (vmrPoolAfterRemoveParticipant != null && delMeeting.VMRPoolId != null && vmrPoolAfterRemoveParticipant.Id != delMeeting.VMRPoolId)
                            {
                                var vmrInfoAfterRemoveParticipant = VmrPoolManager.GetUriSuggestion(db, delMeeting);
                                if (vmrInfoAfterRemoveParticipant.VMRPoolId != delMeeting.VMRPoolId)
                                {
                                    // The URI fits the suggested pool, so only the recorded pool
                                    // id is corrected and invitations stay valid.
                                    if (VmrPoolManager.MeetingHasInvalidVMRPoolButMatchesOtherPool(vmrInfoAfterRemoveParticipant.VMRPoolId, delMeeting))
                                    {
                                        delMeeting.VMRPoolId = vmrInfoAfterRemoveParticipant.VMRPoolId;
                                    }
                                    else
                                    {
                                        UriReservationsRepository.RemoveReservation(db, delMeeting.Id.ToString(), delMeeting.URI);
                                        UriReservationsRepository.AddReservation(db, delMeeting.Id.ToString(), vmrInfoAfterRemoveParticipant.Uri,
                                            delMeeting.meeting.starttime, delMeeting.meeting.endtime);
                                        delMeeting.assignVmr(vmrInfoAfterRemoveParticipant);
                                        if (vmrInfoAfterRemoveParticipant.IsPreProvisioned)
                                        {
                                            delMeeting.CoreMeeting.AddOrUpdateSpecialJoinEntryPoint(Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.VMRMeeting,
                                            vmrInfoAfterRemoveParticipant.Uri);
                                        }
                                        else
                                        {
                                            delMeeting.CoreMeeting.AddOrUpdateSpecialJoinEntryPoint(Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.SpecificVMRURIMeeting,
                                                vmrInfoAfterRemoveParticipant.Uri);
                                        }
                                        // The URI changed, so invitations are marked unsent.
                                        delMeeting.InvitationSentToParticipants = false;
                                        delMeeting.InvitationSentToParticipantsAtStartupBuffer = false;
                                        updatedMeeting = true;
                                        _logger.JalviviaInformation($"Changing vmr pool triggered by removed participant, URI of meeting '{(delMeeting.meeting.subject != null ? delMeeting.meeting.subject : delMeeting.meeting.organizer_firstname + " " + delMeeting.meeting.organizer_lastname)}' with start {delMeeting.meeting.starttime.ToString("yyyy-MM-dd HH:mm")} set to '{delMeeting.URI}'");
                                    }

                                    // remember to update vmr pool
                                    delMeeting.LastSyncGen = syncGeneration;
                                    ScheduledMeetingRepository.MergeUpsert(delMeeting, x =>
                                    {
                                        x.InvitationSentToParticipants = delMeeting.InvitationSentToParticipants;
                                        x.InvitationSentToParticipantsAtStartupBuffer = delMeeting.InvitationSentToParticipantsAtStartupBuffer;
                                        x.LastSyncGen = delMeeting.LastSyncGen;
                                        x.VMRPoolId = delMeeting.VMRPoolId;
                                        x.VMRURI = delMeeting.VMRURI;
                                        x.NumericVMRURI = delMeeting.NumericVMRURI;
                                        x.GuestPin = delMeeting.GuestPin;
                                        x.HostPin = delMeeting.HostPin;
                                    });

                                    // Merge and save meting to syncronize entrypoints and meetinguri
                                    Joinmatchinghelper.FullMergeAndSaveThatHandlePotentialVmrOverrides(delMeeting, meeting).GetAwaiter().GetResult();
                                }
                            }
                        }
                    }
                    else
                    {
                        _logger.JalviviaInformation($"The '{delMeeting.MeetingTitle}' meeting was deleted.");
                    }
                    if (!meetingCancelled)
                    {	//Since the meeting is not cancelled, do not delete the series master
                        removeSeriesMaster = false;
                    }
                }
                if (seriesMaster != null && removeSeriesMaster)	//By now all meetings of this series is deleted - delete series master too
                {
                    RecurringMeetingRepository.Delete(db, seriesMaster.UniqueGlobalMeetingId.ToString());
                }
                return meetingsToDelete;
            }
            else
            {
                // Update path: the meeting is compared with any stored record, and the changes are
                // collected into upsertAction for a single MergeUpsert.
                bool resendDialIninfo = false;
                var existingScheduledMeeting = GetExistingMeeting(db, meeting);
                if (existingScheduledMeeting != null)
                {
                    if (NeedToResetObtp(existingScheduledMeeting, meeting))
                    {
                        forceUpdateEndpoint = true;
                    }
                    // A multicast delegate. Each += appends a step, and MergeUpsert runs the steps
                    // in the order added on the stored record.
                    Action<ScheduledMeeting> upsertAction = null;
                    // Invitees are compared as sorted, comma-joined strings, so order does not
                    // matter. For example, "b,a" and "a,b" are equal, while a duplicate entry
                    // still counts as a difference.
                    var orderOldInvitees = string.Join(",", existingScheduledMeeting.meeting.Invitees.OrderBy(x => x));
                    var orderNewInvitees = string.Join(",", meeting.Invitees.OrderBy(y => y));
                    if (orderOldInvitees != orderNewInvitees)
                    {
                        _logger.JalviviaInformation($"Invitees list for meeting '{(meeting.subject != null ? meeting.subject : meeting.organizer_firstname + " " + meeting.organizer_lastname)}' changed. Updating the invitees list.");
                        // Newly inviting the one-time VMR account re-enables VMR provisioning and
                        // resets invitations, so the new VMR is sent.
                        if (!existingScheduledMeeting.meeting.Invitees.Contains(CurrentConfig.oneTimeVMRresourcesAccount) && meeting.Invitees.Contains(CurrentConfig.oneTimeVMRresourcesAccount))
                        {
                            // When we add the onetimevmr-account we need to provision a VMR
                            upsertAction += x =>
                            {
                                x.DoNotProvisionVMR = false;
                                x.InvitationSentToParticipants = false;
                            };
                        }

                        upsertAction += x =>
                        {
                            x.meeting.Invitees = meeting.Invitees;
                        };
                    }

                    // Besides reporting changes, CompareMeetings may ask the derived class to
                    // check the body when nothing changed.
                    if (CompareMeetings(meeting, existingScheduledMeeting, endpoint.Alias, ref resendDialIninfo, ref recheckMeetingCompatibility))
                    {
                        _logger.JalviviaInformation($"Meeting '{(meeting.subject != null ? meeting.subject : meeting.organizer_firstname + " " + meeting.organizer_lastname)}' has changed. Resend dial-in info: {resendDialIninfo}. RecheckMeetingIncompatibility: {recheckMeetingCompatibility}");
                        updatedMeeting = true;

                        if (resendDialIninfo)
                        {
                            upsertAction += x =>
                            {
                                x.InvitationSentToParticipants = false;
                                x.InvitationSentToParticipantsAtStartupBuffer = false;
                            };
                        }

                        // Any change clears the OBTP pushed and verified flags on every dial info,
                        // so rooms get fresh data. Incompatibility flags are cleared only when
                        // CompareMeetings asked for a recheck.
                        upsertAction += x =>
                        {
                            foreach (var participant in x.participants)
                            {
                                foreach (var dialInfo in participant.DialInfo)
                                {
                                    dialInfo.OBTPMessagePushed = false;
                                    dialInfo.OBTPMessageVerified = false;
                                }

                                if (recheckMeetingCompatibility)
                                {
                                    participant.IncompatibilityChecked = false;
                                }
                            }

                            x.DoNotProvisionVMR = false;
                        };

                    }

                    _logger.JalviviaInformation($"Updating existing meeting with title '{meeting.subject}' for room {endpoint.Alias} in database.");

                    // Keep track of participants removed, then update
                    var removedParticipants = new List<string>();
                    var oldStartTime = existingScheduledMeeting.meeting.starttime;
                    var oldEndTime = existingScheduledMeeting.meeting.endtime;
                    // Iterates over a copy because removeParticipant changes the participant list.
                    // Any participant that is no longer a configured room or resource is dropped.
                    foreach (var participant in existingScheduledMeeting.participants.ToList())
                    {
                        if (!CurrentConfig.endpoints.Any(x => x.Alias.EqualsIgnoreCase(participant.EmailAddress)))
                        {
                            _logger.JalviviaDebug($"Removing {participant.EmailAddress} from the meeting '{meeting.subject}' as it is no longer a configured room or resource");
                            existingScheduledMeeting.removeParticipant(participant.EmailAddress);
                            removedParticipants.Add(participant.EmailAddress);
                        }
                    }

                    // The old times were captured before this call, because updateMeeting
                    // overwrites the stored meeting data.
                    existingScheduledMeeting.updateMeeting(meeting, endpoint, participantsUniqueId);

                    // Participants are merged by email, ignoring case. Existing entries get their
                    // id, name, times, title and room size refreshed, new ones are appended, and
                    // removed ones are dropped from the stored copy.
                    upsertAction += (x) =>
                    {
                        x.meeting = existingScheduledMeeting.meeting;

                        foreach (var participant in existingScheduledMeeting.participants)
                        {
                            var add = x.participants.FirstOrDefault(y => y.EmailAddress.EqualsIgnoreCase(participant.EmailAddress));
                            if (add != null)
                            {
                                add.uniqueId = participant.uniqueId;
                                add.DisplayName = participant.DisplayName;
                                add.StartTime = participant.StartTime;
                                add.EndTime = participant.EndTime;
                                add.MeetingTitle = participant.MeetingTitle;
                                add.RoomSize = participant.RoomSize;
                            }
                            else
                            {
                                x.participants.Add(participant);
                            }
                        }
                        x.participants.RemoveAll(c => removedParticipants.Contains(c.EmailAddress, StringComparer.OrdinalIgnoreCase));
                    };

                    // A changed start or end invalidates any extension of the old end time.
                    if (oldStartTime != existingScheduledMeeting.meeting.starttime || oldEndTime != existingScheduledMeeting.meeting.endtime)
                    {
                        upsertAction += (x) =>
                        {
                            x.ExtendedEndTime = null;
                        };
                    }

                    upsertAction += (x) =>
                    {
                        x.LastSyncGen = syncGeneration;
                    };


                    // The matching helper merges before the repository upsert runs the collected
                    // steps.
                    Joinmatchinghelper.MergeAndSave(existingScheduledMeeting, meeting);

                    ScheduledMeetingRepository.MergeUpsert(existingScheduledMeeting, upsertAction);
                }
                else
                {
                    // A new record records this generation as both its first and its last sync. It
                    // uses a plain Upsert because there is no stored record to merge into.
                    _logger.JalviviaInformation("Adding new meeting to database.");
                    updatedMeeting = true;
                    var newScheduledMeeting = new ScheduledMeeting(meeting, endpoint, participantsUniqueId);
                    newScheduledMeeting.FirstSyncGen = syncGeneration;
                    newScheduledMeeting.IsOrganizerExternal = meeting.IsOrganizerExternal;

                    Joinmatchinghelper.MergeAndSave(newScheduledMeeting, meeting);

                    newScheduledMeeting.LastSyncGen = syncGeneration;
                    ScheduledMeetingRepository.Upsert(db, newScheduledMeeting);
                    existingScheduledMeeting = newScheduledMeeting;
                }

                return existingScheduledMeeting;
            }
        }

        /// <summary>
        /// Removes one room from a stored meeting. With a null meeting, both flags stay false.
        /// Otherwise participantRemoved is always set to true, even if the room was not a
        /// participant. The meeting is cancelled only when no rooms remain and the room was not
        /// unbooked.
        /// </summary>
        public void deleteMeeting(IDbConnection db, int syncGeneration, ScheduledMeeting scheduledMeeting, string exchangeAlias, out bool participantRemoved, out bool meetingCancelled)
        {
            meetingCancelled = false;
            participantRemoved = false;
            if (scheduledMeeting == null)
            {
                return;
            }

            var participant = scheduledMeeting.participants.Find(x => x.EmailAddress.EqualsIgnoreCase(exchangeAlias));

            // disconnect from MCU
            if (participant != null)
            {
                //Disconnecting the dialin info finally
                if (participant.DialInfo.Any(p => p.state == ScheduledParticipantStateEnum.Connected))
                {
                    // Each connected dial-in for this room is hung up through the MCU of the
                    // meeting's pool, and then marked Disconnected on the in-memory record.
                    var participantDialInfo = participant.DialInfo.Where(p => p.state == ScheduledParticipantStateEnum.Connected);
                    foreach (var p in participantDialInfo)
                    {
                        var mcueUnderTest = MCUIntegrationManager.GetMCUManager(CurrentConfig.GetMCUForVmrPool(scheduledMeeting.VMRPoolId));
                        _logger.JalviviaInformation($"Disconnecting participant: {participant.EmailAddress}");
                        mcueUnderTest.disconnectCall(scheduledMeeting, participant, p);
                        p.state = ScheduledParticipantStateEnum.Disconnected;
                    }
                }
            }

            scheduledMeeting.removeParticipant(exchangeAlias);

            // Only a meeting that has already started, and would be left empty, is checked for an
            // unbooked room. An unbooked room keeps the meeting stored instead of cancelling it.
            var hasMeetingStarted = scheduledMeeting.meeting.starttime < DateTime.UtcNow;
            // If room is unbooked, update meeting with new emptyroom-logic
            bool shouldruleningForOutsideMeeting_cancel = (scheduledMeeting.participants.Count == 0);
            bool isRoomUnbooked = false;
            if (shouldruleningForOutsideMeeting_cancel && hasMeetingStarted)
            {
                var candidate = UnbookRoomRepository.GetUnbookRoomCandidate(db, exchangeAlias, scheduledMeeting.Id.ToString());
                if (candidate != null && candidate.IsUnbooked)
                {
                    isRoomUnbooked = true;
                }
            }

            if (scheduledMeeting.participants.Count == 0 && !isRoomUnbooked)
            {
                meetingCancelled = true;
                participantRemoved = true;
                // Cancellation releases the URI reservation, then deletes the meeting from the
                // repository and from the core database. Whether the meeting has started is passed
                // to the repository delete.
                UriReservationsRepository.RemoveReservation(db, scheduledMeeting.Id.ToString(), scheduledMeeting.VMRURI);
                _logger.JalviviaInformation($"The '{scheduledMeeting.MeetingTitle}' meeting was removed from database.");
                var MarkMeetingAsDeletedQuery = scheduledMeeting.meeting.starttime < DateTime.UtcNow;
                ScheduledMeetingRepository.Delete(db, scheduledMeeting.Id.ToString(), MarkMeetingAsDeletedQuery);
                Joinmatchinghelper.DeletemetingFromCoredatabase(scheduledMeeting.Id);
            }
            else
            {
                participantRemoved = true;
                scheduledMeeting.LastSyncGen = syncGeneration;
                // The stored copy drops the room as well, and the removal is remembered in
                // RecentlyRemovedEndpoints for five minutes.
                ScheduledMeetingRepository.MergeUpsert(scheduledMeeting, x =>
                {
                    x.LastSyncGen = syncGeneration;
                    x.removeParticipant(exchangeAlias);
                });
                _logger.JalviviaInformation($"Participant '{exchangeAlias}' was removed from meeting '{scheduledMeeting.MeetingTitle}'");
                RecentlyRemovedEndpoints.Add(new RemovedEndpoint
                {
                    EndpointAlias = exchangeAlias,
                    MeetingId = scheduledMeeting.Id.ToString(),
                    RemovedAt = DateTime.UtcNow,
                });
            }
        }

        public void UpdateCalendarStatus(string endpointAlias, bool successful)
        {
            UpdateCalendarStatus(endpointAlias, successful, string.Empty);
        }

        /// <summary>
        /// Reports a calendar-connection health event keyed by the room alias, with the value
        /// "true" or "false" in lowercase.
        /// </summary>
        public void UpdateCalendarStatus(string endpointAlias, bool successful, string message)
        {
            Appliance.Core.Library.StatusUpdating.StatusData statusdata = new Appliance.Core.Library.StatusUpdating.StatusData
            {
                EventKey = endpointAlias,
                EventType = EndpointHealthCheckKeys.CalendarConnectionSuccess,
                EventValue = successful.ToString().ToLower(),
                EventMessage = message
            };
            _statusDataManager.UpdateStatus(statusdata);
        }

        /// <summary>
        /// When the block list is disabled this returns false, whatever entries exist. Lookups use
        /// the dictionary's default string comparer, so addresses that differ only in case are
        /// separate keys.
        /// </summary>
        public bool IsOrganizerCalendarBlocked(string organizer_email)
        {
            if (this.GetCurrentConfiguration().AdvancedSettings.DisableOrganizerCalendarBlockList)
            {
                return false;
            }
            if (this._blockedOrganizers.ContainsKey(organizer_email))
            {
                _logger.JalviviaInformation("We don't have access to the calendar of organizer '" + organizer_email + "', skipping calendar update");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing while the block list is disabled. TryAdd ignores an organizer already
        /// present, though the message is logged on each call.
        /// </summary>
        public void BlockOrganizerCalendar(string organizer_email)
        {
            if (!this.GetCurrentConfiguration().AdvancedSettings.DisableOrganizerCalendarBlockList)
            {
                _logger.JalviviaInformation("We don't have access to the calendar of organizer '" + organizer_email + "', will skip this calendar in the future");
                this._blockedOrganizers.TryAdd(organizer_email, true);
            }

        }

        /// <summary>
        /// Returns all current and future meetings, used to only download new meetings we don't already have.
        /// </summary>
        /// <param name="alias">Alias of room</param>
        /// <returns>List of meetings</returns>
        public abstract List<Meeting> GetAllFutureMeeting(string alias);

        /// <summary>
        /// Returns version of integration, used to find out when update is needed in SMS settings
        /// Return -1 when we don't want update except on first start.
        /// </summary>
        /// <returns>Current version of integration</returns>
        public abstract string GetIntegrationVersion();

        /// <summary>
        /// Gets an updated list of meetings. Which meetings is determined internally in the integration class, so as to decouple this from
        /// when meetings are ready to start, and when JOIN needs to keep track of meetings.
        /// </summary>
        /// <param name="syncGeneration">Current sync generation, which is used to decide which meetings are out of date and need deletion in JOIN</param>
        /// <param name="syncStartTime">Used to ensure the window always is a little ahead of time, to ensure there are no leaks of meetings when a sync is updated after the first attempt</param>
        /// <param name="cancellationToken">Used to cancel the request if needed</param>
        /// <returns>Return UpdatedMeetingResponse instead of list of meetings</returns>
        public abstract UpdatedMeetingResponse GetUpdatedMeetings(int syncGeneration, DateTime syncStartTime, CancellationToken cancellationToken);

        /// <summary>
        /// Gets a list of updates since last call to this method.
        /// </summary>
        /// <returns>A list of meetings with updated participants</returns>
        public abstract List<Meeting> GetUpdates(string calendarorigin, ref string syncCookie, ref bool moreChangesAvailable, bool isInitialSync);

        /// <summary>
        /// Derived classes write dial-in information into the calendar item and report through
        /// bodyUpdated whether the body changed.
        /// </summary>
        public abstract bool VerifyAndUpdateCalendarWithDialInInfo(ApplicationSettings appSettings, ScheduledMeeting scheduledMeeting, string inviteMessage, out bool bodyUpdated);

        /// <summary>
        /// Method responsible for handling non: Skype, Lync, Pexip, and VMRPool meetings
        /// </summary>
        /// <param name="scheduledMeeting"></param>
        /// <returns>True, if the meeting is a non UC meeting</returns>
        public abstract bool HandleNonUCMeeting(ScheduledMeeting scheduledMeeting);

        /// <summary>
        /// All repository properties are get-only and set once in the constructor.
        /// </summary>
        protected ScheduledMeetingRepository ScheduledMeetingRepository { get; }
        protected RecurringMeetingRepository RecurringMeetingRepository { get; }
        protected IUriReservationsRepository UriReservationsRepository { get; }
        protected VMRPoolManager VmrPoolManager { get; }
        protected EndpointRepository EndpointRepository { get; }
        /// <summary>
        /// Private because only deleteMeeting uses it, to check for unbooked rooms.
        /// </summary>
        private UnbookRoomRepository UnbookRoomRepository { get; }
        protected Appliance.Core.Library.StatusUpdating.StatusDataManager _statusDataManager { get; }
        protected IDbConnectionFactory DbConnectionFactory { get; }
        protected Appliance.Core.Library.Database.CoreMeetingRepository Coremeetingrepository { get; }
        protected Appliance.Core.Library.Models.Core.Matching.Engine Engine { get; }
        protected JoinMatchingHelper Joinmatchinghelper { get; }

        /// <summary>
        /// Called from CompareMeetings with the room alias, the calendar item's NativeID and the
        /// URI chosen for that video system.
        /// </summary>
        public abstract void checkAndUpdateBodywithPolycomToken(string alias, string uniqueId, string uri);
        public abstract void checkAndUpdateHybridCalendarInsert(string alias, string uniqueId, string uri);
    }
}
