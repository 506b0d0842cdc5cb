/*
 * Syncs Google Calendar room calendars into the scheduling engine and writes dial-in details back
 * into organizers' events. A sync pass picks the calendars that are due and builds per-calendar
 * parameters with their sync cookies. It fetches changed events in batches through GoogleAPI and
 * turns each event into a Meeting via EventToMeeting and AnalyzeMeeting. It then passes single and
 * recurring meetings to the inherited HandleMeeting and addOrUpdateMeeting for storage and VMR
 * allocation. Fetching and handling run either one after the other or as a producer task feeding a
 * concurrent queue, with _calendarUpdateMeetingsInQueue shared between the two as a back-pressure
 * counter. A calendar's sync cookie is saved only after its changes were handled.
 */
using DorviLia.SMS.Library.Models;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using Google.Apis.Calendar.v3.Data;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules;
using DorviLia.SMS.Library.Database.Repositories;
using System.Data;
using DorviLia.Appliance.Core.Library;
using Google;
using System.Text.RegularExpressions;
using System.Linq;
using DorviLia.Appliance.Core.Library.Database;
using System.Collections.Concurrent;
using System.Diagnostics;
using DorviLia.JobSystem;
using System.Threading;
using System.Globalization;
using Polly;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Graph;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.SMS.Library.Profiling;
using DorviLia.Appliance.Core.Library.Metrics;
using DorviLia.Core.Library.Models;
using DorviLia.Appliance.Core.Library.Connect;
using EntryPoint = Google.Apis.Calendar.v3.Data.EntryPoint;
using DorviLia.SMS.Library.CalendarIntegration;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Appliance.Core.Library.Helpers.Collections;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Core.Library.Models.APIMeeting;
using DorviLia.Appliance.Core.Library.Models.Join;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Reports no hybrid calendar support, and its hybrid-insert and body-token hooks return
    /// without doing anything.
    /// </summary>
    public class CalendarIntegrationAPIGoogle : CalendarIntegrationAPIAbstract
    {
        private readonly ILogger<CalendarIntegrationAPIGoogle> _logger;

        /// <summary>
        /// Services used only by this class: the template inserter for the Connect path of
        /// VerifyAndUpdateCalendarWithDialInInfo, the profiler around the sequential fetch, the
        /// restart token for organizer lookups, admin notifications on failed body updates and
        /// per-iteration sync metrics.
        /// </summary>
        private readonly TemplateInserterFactory _templateInserterFactory;
        private readonly IMiniProfiler _joinMiniProfiler;
        private readonly RequestRestartService _requestRestartService;
        private readonly NotificationManager _notificationManager;
        private readonly CalendarSyncMetrics _calendarSyncMetrics;

        /// <summary>
        /// Set once in the constructor to either a service-account or a user-account wrapper; every
        /// Google call in this class goes through it. Being internal, other code in the same
        /// assembly can reach the same client.
        /// </summary>
        internal GoogleCalendarAPIWrapper GoogleAPI;

        public override bool SupportsHybridCalendar => false;

        #region CONSTRUCTORS

        /// <summary>
        /// Maps each Google event id to the first calendar alias it was analyzed under. Later
        /// sightings of the same event on another calendar do not overwrite the entry.
        /// </summary>
        private Dictionary<string, string> MeetingIdToCalendarResourceAlias = new Dictionary<string, string>();
        /// <summary>
        /// Number of analyzed meetings currently waiting in the fast-processing queue. The producer
        /// in GetUpdatesBatchToQueue adds each update's meeting count and the consumer loop in
        /// GetUpdatedMeetings subtracts it. Both sides use Interlocked because they run on
        /// different threads.
        /// </summary>
        private int _calendarUpdateMeetingsInQueue;
        /// <summary>
        /// Soft cap for the counter above: WaitIfQueueIsFull blocks before the next fetch while the
        /// count is at or above it. The check happens before a batch, so the count can pass the cap
        /// by one batch's meetings, e.g. 990 queued plus a batch holding 40 gives 1030.
        /// </summary>
        private readonly int _maxCalendarUpdateMeetingsInQueue = 1_000;
        /// <summary>
        /// How long a subscribed calendar may go without a sync before the fallback poll picks it
        /// up. It is read once in the constructor, so a later configuration change only takes
        /// effect in a new instance.
        /// </summary>
        private readonly TimeSpan _subscriptionFallbackPollInterval;

        public CalendarIntegrationAPIGoogle(
            ILogger<CalendarIntegrationAPIGoogle> logger,
            ILogger<GoogleCalendarAPIWrapper> loggerGoogleCalendarAPIWrapper,
            ApplicationSettings currentconfig,
            IMCUIntegrationManager mcuManager,
            IDbConnectionFactory dbConnectionFactory,
            RecurringMeetingRepository recurringMeetingRepository,
            ScheduledMeetingRepository scheduledMeetingRepository,
            IUriReservationsRepository uriReservationsRepository,
            VMRPoolManager vmrPoolManager,
            EndpointRepository endpointRepository,
            UnbookRoomRepository unbookRoomRepository,
            CoreMeetingRepository coremeetingrepository,
            Engine engine,
            JoinMatchingHelper matchinghelper,
            DorviLia.Appliance.Core.Library.StatusUpdating.StatusDataManager statusDataManager,
            IProvisionedGatewayRepository provisionedGatewayRepository,
            TemplateInserterFactory templateInserterFactory,
            IConnectivityPreferenceChecker connectivityPreferenceChecker,
            IMeetingProfilers meetingProfilers,
            IMiniProfiler joinMiniProfiler,
            DorviLia.Appliance.Core.Library.Database.MeetingParticipantEntrypointRepository meetingParticipantEntrypointRepository,
            RequestRestartService requestRestartService,
            NotificationManager notificationManager,
            CalendarSyncMetrics calendarSyncMetrics)

            : base(logger,
                  currentconfig,
                  mcuManager,
                  scheduledMeetingRepository,
                  recurringMeetingRepository,
                  uriReservationsRepository,
                  vmrPoolManager,
                  endpointRepository,
                  unbookRoomRepository,
                  dbConnectionFactory,
                  coremeetingrepository,
                  engine,
                  matchinghelper,
                  statusDataManager,
                  provisionedGatewayRepository,
                  connectivityPreferenceChecker,
                  meetingProfilers,
                  meetingParticipantEntrypointRepository
            )
        {
            _logger = logger;
            // A non-empty service-account key selects service-account auth acting on behalf of the
            // configured email. Otherwise the client id, client secret and refresh token of a user
            // account are used. Stored secrets pass through tryDecrypt first, and both wrappers
            // get the same page size and calendar proxy.
            if (!string.IsNullOrEmpty(currentconfig.GoogleServiceAccountFileContent))
            {
                GoogleAPI = GoogleCalendarAPIWrapper.CreateWithServiceAccount(
                                            loggerGoogleCalendarAPIWrapper,
                                            "Synergy JOIN",
                                            currentconfig.GoogleServiceActOnBehalfOfEmail,
                                            EncryptionHelper.tryDecrypt(
                                                currentconfig.GoogleServiceAccountFileContent),
                                            currentconfig.AdvancedSettings.GoogleCalendarPageSize,
                                            WebProxyFactory.CreateWebProxyForCalendars(currentconfig));
            }
            else
            {
                GoogleAPI = GoogleCalendarAPIWrapper.CreateWithUserAccount(
                    loggerGoogleCalendarAPIWrapper, 
                    "Synergy JOIN", 
                    currentconfig.GoogleUserAccountClientId,
                    EncryptionHelper.tryDecrypt(currentconfig.GoogleUserAccountClientSecret),
                    EncryptionHelper.tryDecrypt(currentconfig.GoogleUserAccountRefreshToken),
                    currentconfig.AdvancedSettings.GoogleCalendarPageSize,
                    WebProxyFactory.CreateWebProxyForCalendars(currentconfig));
            }
            // The configured minute count becomes a TimeSpan, e.g. 15 gives 15 minutes.
            // GetEndpointsPendingSyncWithState subtracts it from the current time to get its
            // cutoff.
            this._subscriptionFallbackPollInterval = TimeSpan.FromMinutes((double)GetCurrentConfiguration().AdvancedSettings.CalendarSubscriptionFallbackPollIntervalMinutes);
            this._templateInserterFactory = templateInserterFactory;
            this._joinMiniProfiler = joinMiniProfiler;
            this._requestRestartService = requestRestartService;
            this._notificationManager = notificationManager;
            this._calendarSyncMetrics = calendarSyncMetrics;
        }

        #endregion CONSTRUCTORS

        #region PUBLIC METHODS

        /// <summary>
        /// Reports the Google API version. When the call fails, the exception message is returned
        /// in its place, so callers always get a string.
        /// </summary>
        public override string GetIntegrationVersion()
        {
            try
            {
                return GoogleAPI.GetAPIVersion();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

        }

        /// <summary>
        /// Lists every event from now to the end of FullSyncWindow for one calendar without using a
        /// stored cookie. The token starts null and whatever the call sets in it is dropped.
        /// Cancelled events become deletion markers and others are analyzed. Only the first meeting
        /// per NativeID is kept. A failure on one event skips that event. A failure in the fetch
        /// returns what was collected so far, possibly an empty list.
        /// </summary>
        public override List<Meeting> GetAllFutureMeeting(string alias)
        {
            List<Meeting> rval = new List<Meeting>();
            try
            {
                string tmptoken = null;
                DateTime outerUntil = DateTime.UtcNow.Add(FullSyncWindow);
                var evnts = GoogleAPI.GetCalendarEvents(alias, outerUntil, ref tmptoken);
                foreach (Event googleevnt in evnts)
                {
                    Meeting m;
                    try
                    {
                        // Status is lower-cased before the comparison, so any casing of
                        // "cancelled" matches. An exception here only skips this event.
                        if ((googleevnt.Status.ToLower() == "cancelled"))
                        {
                            m = new Meeting(alias, true, googleevnt.Id);
                        }
                        else
                        {
                            m = AnalyzeMeeting(googleevnt, alias);
                        }

                        if (!rval.Any(x => x.NativeID == m.NativeID))
                        {
                            rval.Add(m);
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.JalviviaError(e, "getAllFutureMeeting");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e, "getAllFutureMeetings_outer");
            }
            return rval;
        }

        /// <summary>
        /// Producer side of fast processing. It splits the calendars into slices of
        /// GoogleCalendarBatchSize, e.g. 25 calendars with a size of 10 become slices 0-9, 10-19
        /// and 20-24. Each slice is fetched, analyzed and its updates enqueued one by one. The
        /// batch size is read from configuration again on each step. The async fetch is waited on
        /// synchronously, which is why GetUpdatedMeetings starts this method on its own task.
        /// </summary>
        internal void GetUpdatesBatchToQueue(List<CalendarUpdateParameters> calendars, ConcurrentQueue<CalendarUpdate<Event>> calendarUpdatesQueue, CancellationToken cancellationToken = default)
        {
            // The window end is fixed once per run, so all slices ask for the same range.
            var until = DateTimeOffset.UtcNow.Add(FullSyncWindow);
            for (var i = 0; i < calendars.Count; i += GetCurrentConfiguration().AdvancedSettings.GoogleCalendarBatchSize)
            {
                // Back-pressure: before each fetch, waits until the consumer has brought the
                // counter below the cap.
                WaitIfQueueIsFull(cancellationToken);

                // Checked after the wait because the wait loop also ends on cancellation. Without
                // this check, a cancelled run would go into another fetch.
                cancellationToken.ThrowIfCancellationRequested();
                List<CalendarUpdate<Event>> batchResult = GoogleAPI.GetUpdatesBatchAsync(calendars.Skip(i).Take(GetCurrentConfiguration().AdvancedSettings.GoogleCalendarBatchSize).ToList(), until, cancellationToken).GetAwaiter().GetResult();
                // Analysis happens on this producer thread before enqueueing. Queued updates
                // therefore already hold their Meetings, and the counter below can use their
                // count.
                AnalyzeCalendarUpdates(batchResult, cancellationToken);
                foreach (var update in batchResult)
                {
                    calendarUpdatesQueue.Enqueue(update);
                    // The count is added after enqueueing, so the consumer may already have
                    // subtracted it. The counter can then briefly go below zero, which still reads
                    // as not full.
                    Interlocked.Add(ref _calendarUpdateMeetingsInQueue, update.Meetings.Count);

                }
            }
        }

        /// <summary>
        /// Polls once per second while the queued-meeting count is at or above the cap. It returns
        /// without throwing when cancellation is requested. Only the first wait is logged, and a
        /// second log line gives the total time waited once it is released.
        /// </summary>
        private void WaitIfQueueIsFull(CancellationToken cancellationToken)
        {
            var waitingStopwatch = Stopwatch.StartNew();
            bool logged = false;
            while (_calendarUpdateMeetingsInQueue >= _maxCalendarUpdateMeetingsInQueue && !cancellationToken.IsCancellationRequested)
            {
                if (!logged)
                {
                    logged = true;
                    _logger.JalviviaDebug($"Waiting before fetching more meetings because queue is full");
                }
                Thread.Sleep(TimeSpan.FromSeconds(1));
            }

            if (logged)
            {
                _logger.JalviviaDebug($"Waited {waitingStopwatch.Elapsed} before fetching more meetings because queue was full");
            }
        }

        /// <summary>
        /// Sequential variant: fetches every slice into one list, then analyzes all updates
        /// together and returns the list. Nothing bounds its size, so every update of the pass sits
        /// in memory at once.
        /// </summary>
        internal List<CalendarUpdate<Event>> GetUpdatesBatch(List<CalendarUpdateParameters> calendars, CancellationToken cancellationToken = default)
        {
            var until = DateTimeOffset.UtcNow.Add(FullSyncWindow);
            List<CalendarUpdate<Event>> calendarUpdates = [];
            for (var i = 0; i < calendars.Count; i += GetCurrentConfiguration().AdvancedSettings.GoogleCalendarBatchSize)
            {
                cancellationToken.ThrowIfCancellationRequested();
                calendarUpdates.AddRange(GoogleAPI.GetUpdatesBatchAsync(calendars.Skip(i).Take(GetCurrentConfiguration().AdvancedSettings.GoogleCalendarBatchSize).ToList(), until, cancellationToken).GetAwaiter().GetResult());
            }

            AnalyzeCalendarUpdates(calendarUpdates, cancellationToken);
            return calendarUpdates;
        }

        /// <summary>
        /// Fills the Meetings of each error-free update from its RawCalendarEvents: cancelled
        /// events become deletion markers and the others go through AnalyzeMeeting. Updates that
        /// already carry an error are left untouched. A failure on any event stops that calendar's
        /// loop and is recorded in ErrorMessage, keeping the meetings added before the failure.
        /// </summary>
        private void AnalyzeCalendarUpdates(List<CalendarUpdate<Event>> calendarUpdates, CancellationToken cancellationToken)
        {
            foreach (var calendarUpdate in calendarUpdates)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (!calendarUpdate.HasError)
                {
                    if (calendarUpdate.RawCalendarEvents.Any())
                    {
                        _logger.JalviviaDebug($"Analyzing {calendarUpdate.RawCalendarEvents.Count} calendar events for {calendarUpdate.CalendarOrigin}");
                    }

                    try
                    {
                        foreach (var googleevnt in calendarUpdate.RawCalendarEvents)
                        {
                            if ((googleevnt.Status.ToLower() == "cancelled"))
                            {
                                calendarUpdate.Meetings.Add(new Meeting(calendarUpdate.CalendarOrigin, true, googleevnt.Id));
                                _logger.JalviviaInformation($"Meeting with ID: {googleevnt.Id} was deleted.");
                            }
                            else
                            {
                                calendarUpdate.Meetings.Add(AnalyzeMeeting(googleevnt, calendarUpdate.CalendarOrigin));
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        calendarUpdate.ErrorMessage = $"Failed when analyzing calendar events. {e}";
                    }
                }
            }
        }
        /// <summary>
        /// Single-calendar incremental read. The wrapper receives syncCookie by reference and
        /// advances it, and an empty cookie is logged as an initial sync. Cancelled events become
        /// deletion markers and the others are analyzed. A failing event is logged and skipped. A
        /// failure of the whole read returns the meetings gathered so far.
        /// </summary>
        public override List<Meeting> GetUpdates(
            string alias,
            ref string syncCookie,
            ref bool moreChangesAvailable,
            bool isInitialSync)
        {
            List<Meeting> rval = new List<Meeting>();

            try
            {
                if (string.IsNullOrEmpty(syncCookie))
                {
                    _logger.JalviviaInformation($"Initial sync for {alias}.");
                }

                // The window end is now plus FullSyncWindow on every call, for full and
                // incremental reads alike.
                var evnts = GoogleAPI.GetCalendarEvents(alias, DateTime.UtcNow.Add(FullSyncWindow), ref syncCookie);
                foreach (Event googleevnt in evnts)
                {
                    try
                    {
                        _logger.JalviviaDebug("ItemChange type: " + googleevnt.Status.ToLower() + " for room: " + alias);
                        if ((googleevnt.Status.ToLower() == "cancelled"))
                        {
                            rval.Add(new Meeting(alias, true, googleevnt.Id));
                            _logger.JalviviaInformation($"Meeting with ID: {googleevnt.Id} was deleted.");
                        }
                        else
                        {
                            rval.Add(AnalyzeMeeting(googleevnt, alias));
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.JalviviaError(ex, "getUpdates");
                    }
                }

                try
                {
                    // Whitespace around the returned cookie is trimmed before the cookie goes back
                    // to the caller; a blank cookie is left as it is.
                    if (!string.IsNullOrWhiteSpace(syncCookie))
                    {
                        syncCookie = syncCookie.Trim();
                    }
                }
                catch (Exception)
                {

                }

                return rval;
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e, "getUpdates - alias: " + alias);
                return rval;
            }
        }

        /// <summary>
        /// Handles all occurrences of one recurring series seen on one endpoint in one sync. The
        /// series is keyed by the first occurrence's cleanGlobalObjectId, so callers pass a
        /// non-empty group sharing that id. For a known series, each occurrence is compared with
        /// its stored copy to decide whether every occurrence must be rewritten. A new series
        /// replaces any stored single occurrences. On a rewrite, one VMR URI and pin pair is chosen
        /// for the whole series, every occurrence goes through HandleMeeting with it, and the
        /// series record is upserted.
        /// </summary>
        private void HandleRecurringMeeting(IDbConnection db, int syncGeneration, List<Meeting> meetingOccurrences, Endpoint endpoint, out List<ScheduledMeeting> updatedMeetings, out List<Meeting> nonSupportedMeetings, out List<Endpoint> forceUpdateEndpoints, out List<ScheduledMeeting> cancelledMeetings)
        {
            updatedMeetings = new List<ScheduledMeeting>();
            nonSupportedMeetings = new List<Meeting>();
            cancelledMeetings = new List<ScheduledMeeting>();
            forceUpdateEndpoints = new List<Endpoint>();

            // If any occurrence is not a valid booking, the whole series is skipped unless the
            // endpoint allows tentative meetings, and all out lists stay empty.
            // HandleCalendarUpdate has already taken such occurrences out of the recurring groups
            // under the same condition.
            if (meetingOccurrences.Any(x => !x.IsMeetingValid()) && !AllowTentativeMeeting(endpoint))
            {
                _logger.JalviviaInformation($"The meeting was booked as {meetingOccurrences.First(x => !x.IsMeetingValid()).MeetingStatus}, and therefore ignored by JOIN.");
                return;
            }

            //Check recurring meeting which comes in with a room using a company wide UUID
            var uniqueGlobalMeetingId = meetingOccurrences[0].cleanGlobalObjectId;
            var recurringmeeting = RecurringMeetingRepository.GetRecurringMeetingByUniqueGlobalMeetingId(db, uniqueGlobalMeetingId);
            //INIT or FIND if it already exists in cache
            List<ScheduledMeeting> scheduledMeetings = ScheduledMeetingRepository.FindByCleanGlobalObjectId(db, uniqueGlobalMeetingId);

            // Any detected difference sets this flag. The block after the loop then recomputes VMR
            // data and rewrites every occurrence, not just the one that changed.
            bool shouldUpdateAllExistingMeetings = false;

            if (recurringmeeting != null)
            {
                //Check occurrences if the meeting is already in cache, for update or modifications:
                foreach (var meetingOccurrence in meetingOccurrences)
                {
                    //Doing this for sure, as for any change - at Outlook the UID will change, as all change is kind of cancel+book combo.
                    recurringmeeting.RecurringMasterUniqueIds.Clear();
                    //Check for meeting name change
                    var knownMeetingTitle = recurringmeeting.MeetingTitle;
                    // With no subject, the title falls back to the organizer's first and last
                    // name, e.g. "First Last". That fallback is compared with the stored title
                    // like a real subject.
                    var newMeetingTitle = meetingOccurrence.subject != null ? meetingOccurrence.subject : meetingOccurrence.organizer_firstname + " " + meetingOccurrence.organizer_lastname;
                    if (newMeetingTitle != knownMeetingTitle)
                    {
                        shouldUpdateAllExistingMeetings = true;
                    }
                    recurringmeeting.MeetingTitle = newMeetingTitle;

                    //Sometimes meeting is know on other device (with different UID), as occurrences can be one by one changed
                    var scheduledMeetingForOcc = scheduledMeetings.Where(d => d.meeting.cleanGlobalObjectId == meetingOccurrence.cleanGlobalObjectId &&
                        d.meeting.RecurringInstanceIndex == meetingOccurrence.RecurringInstanceIndex)
                        .FirstOrDefault();
                    // The endpoint counts as involved when the stored occurrence has a participant
                    // whose email equals the endpoint alias, ignoring case.
                    var endpointParticipant = scheduledMeetingForOcc?.participants?.FirstOrDefault(p => p.EmailAddress.EqualsIgnoreCase(endpoint.Alias));
                    var isEndpointInvolved = endpointParticipant != null;
                    if (scheduledMeetingForOcc == null)
                    {
                        _logger.JalviviaInformation($"Found new occurrence for meeting '{newMeetingTitle}' starting at {meetingOccurrence.starttime}");
                        shouldUpdateAllExistingMeetings = true;
                    }
                    else if (!isEndpointInvolved)
                    {
                        _logger.JalviviaInformation($"Meeting '{newMeetingTitle}' has a new meeting room '{endpoint.Alias}' added to the series, adding it to the existing meetings");
                    }
                    // The checks below run in order and stop at the first difference: missing
                    // endpoint, meeting type, meeting URL, meeting id, then this endpoint's start
                    // and end. Only the missing-endpoint case also queues the occurrence as
                    // updated. The invitee comparison after the chain runs regardless of its
                    // outcome.
                    if (scheduledMeetingForOcc != null)
                    {
                        if (!isEndpointInvolved)
                        {
                            shouldUpdateAllExistingMeetings = true;
                            updatedMeetings.AddOrReplace(scheduledMeetingForOcc, ScheduledMeeting.IdComparer);
                        }
                        else if (!(meetingOccurrence.Matchingresult?.SelectedBasicMeetingType).IsEquivalentTo(scheduledMeetingForOcc.BasicMeetingType))
                        {
                            shouldUpdateAllExistingMeetings = true;
                        }
                        else if (!string.Equals(meetingOccurrence.Matchingresult?.MatchingResults_primary?.MeetingUrl ?? String.Empty, scheduledMeetingForOcc.URL ?? String.Empty, StringComparison.Ordinal))
                        {
                            shouldUpdateAllExistingMeetings = true;
                        }
                        else if ((meetingOccurrence.Matchingresult?.MatchingResults_primary?.MeetingId ?? String.Empty) !=
                                 (scheduledMeetingForOcc.CoreMeeting?.MeetingEntrypoint?.MeetingId ?? String.Empty))
                        {
                            shouldUpdateAllExistingMeetings = true;
                        }
                        else if (endpointParticipant != null)
                        {
                            if (meetingOccurrence.starttime != endpointParticipant.StartTime || meetingOccurrence.endtime != endpointParticipant.EndTime)
                            {
                                shouldUpdateAllExistingMeetings = true;
                            }
                        }

                        // Invitees are compared as sorted, comma-joined lists, so order does not
                        // matter, but duplicates and letter case do. For example, [b, a] equals
                        // [a, b].
                        if (String.Join(",", meetingOccurrence.Invitees.OrderBy(x => x)) != String.Join(",", scheduledMeetingForOcc.meeting.Invitees.OrderBy(y => y)))
                        {
                            var occurrenceOrOrphan = meetingOccurrence.subject != null ? meetingOccurrence.subject : meetingOccurrence.organizer_firstname;
                            _logger.JalviviaDebug($"Invitees list for recurring meeting '{occurrenceOrOrphan} {meetingOccurrence.organizer_lastname}' changed.");
                            shouldUpdateAllExistingMeetings = true;
                            updatedMeetings.AddOrReplace(scheduledMeetingForOcc, ScheduledMeeting.IdComparer);
                        }
                    }

                    // VMR handling runs only when VMR creation is switched on and at least one
                    // pool is configured.
                    if (GetCurrentConfiguration().CreateVMRmeetings && GetCurrentConfiguration().VMRPools.Any())
                    {
                        //Disasble historic meetings
                        if (meetingOccurrence.RecurringInfo.OriginalStart < DateTime.UtcNow && meetingOccurrence.RecurringInfo.Start < DateTime.UtcNow)
                        {
                            _logger.JalviviaInformation($"Skipping historical occurence with OriginalStart {meetingOccurrence.RecurringInfo.OriginalStart.ToString()} and Start {meetingOccurrence.RecurringInfo.Start.ToString()}");
                            continue;
                        }
                        bool isAdding = false;
                        bool isUpdate = false;
                        bool isRemoving = false;
                        bool _ = false;

                        // Same lookup as scheduledMeetingForOcc above, but run against the list as
                        // it is now, after earlier iterations may have replaced entries in it.
                        var existing = scheduledMeetings.Find(x => x.meeting.cleanGlobalObjectId == meetingOccurrence.cleanGlobalObjectId && x.meeting.RecurringInstanceIndex == meetingOccurrence.RecurringInstanceIndex);
                        if (existing != null)
                        {
                            var hadUri = existing.meeting.HasNonVmrPoolUri; // in case it was a PMR we don't want to start making it into a VMR
                            // addOrUpdateMeeting returns the freshly built meeting and reports
                            // through its out flags whether it was an add, an update or a removal.
                            // Only isUpdate is used below.
                            var scheduled = addOrUpdateMeeting(db, syncGeneration, meetingOccurrence, endpoint, out isAdding, out _, out isUpdate, out isRemoving) as ScheduledMeeting;
                            // we're creating a new instance and throwing away the old one!
                            // this makes sure all attributes updated that don't have corresponding checks above
                            scheduledMeetings.Remove(existing);
                            scheduledMeetings.Add(scheduled);
                            existing = scheduled; // this is used further down to attempt to relnquish a VMR - we don't want to be looking at existing scheduled anymore

                            // Only meetings without a URI of their own that match the conditional
                            // VMR rule get their reservation checked. If the reserved URI now
                            // clashes at the new times, the old reservation is dropped and a fresh
                            // URI is allocated. Otherwise the existing reservation is moved to the
                            // new start and end.
                            if (!hadUri && GetCurrentConfiguration().createVMRMeetingsConditional(existing.GetMeetingRoomParticipantEmails(), existing.MeetingTitle))
                            {
                                if (!VmrPoolManager.IsUriAvailable(db, existing.Id.ToString(), existing.VMRURI, meetingOccurrence.starttime, meetingOccurrence.endtime))
                                {
                                    UriReservationsRepository.RemoveReservation(db, existing.Id.ToString(), existing.VMRURI);
                                    // Need to get a new URI as there has been a clash in bookings of URI from different VMR pool
                                    var vmrInfo = VmrPoolManager.GetAndAllocateUri(db, existing);
                                    if (vmrInfo.IsPreProvisioned)
                                    {
                                        existing.CoreMeeting.AddOrUpdateSpecialJoinEntryPoint(BasicmeetingtypeEnum.Interoperabilitysystem, vmrInfo.Uri);
                                    }
                                    else
                                    {
                                        existing.CoreMeeting.AddOrUpdateSpecialJoinEntryPoint(BasicmeetingtypeEnum.Sipuri, vmrInfo.Uri);
                                    }

                                    // Persists the new URI data with this sync generation. Pins
                                    // are written only when positive, so a zero pin leaves the
                                    // stored value in place.
                                    ScheduledMeetingRepository.MergeUpsert(existing, x =>
                                    {
                                        x.LastSyncGen = syncGeneration;
                                        x.VMRURI = vmrInfo.Uri;
                                        x.NumericVMRURI = vmrInfo.NumericUri;
                                        x.VMRPoolId = vmrInfo.VMRPoolId;
                                        if (vmrInfo.GuestPin > 0)
                                            x.GuestPin = vmrInfo.GuestPin.ToString();
                                        if (vmrInfo.HostPin > 0)
                                            x.HostPin = vmrInfo.HostPin.ToString();
                                    });
                                    Coremeetingrepository.SaveMeetingIgnoresMeetingentrpoints(existing.CoreMeeting);
                                }
                                else
                                {
                                    // No clash: the reservation keeps its URI and only its time
                                    // range follows the occurrence.
                                    UriReservationsRepository.UpdateReservation(db, existing.Id.ToString(), existing.URI, meetingOccurrence.starttime, meetingOccurrence.endtime);
                                }
                            }



                            // Only updates are flagged and queued here. Adds and removals reported
                            // by addOrUpdateMeeting are not added to updatedMeetings in this
                            // branch.
                            if (isUpdate)
                            {
                                scheduled.meeting.RecurringInfo.ChangeType = MeetingChangeTypeEnum.Update;
                                updatedMeetings.AddOrReplace(scheduled, ScheduledMeeting.IdComparer);
                            }
                        }
                    }

                    //Check for URI found (worked out by PolycomURIValidation) occurences
                    if (meetingOccurrence.Matchingresult?.MatchingResults_primary?.VideoconferenceUri != recurringmeeting.FoundURI &&
                        meetingOccurrence.HasNonVmrPoolUri)
                    {
                        // Reached when the occurrence has its own non-pool URI and its primary
                        // match URI differs from the series' FoundURI. FoundURI then takes the new
                        // value. The stored occurrence, if one was found, gets its entry point
                        // rebuilt from the primary match and is queued as updated.
                        var occurrenceOrOrphan = meetingOccurrence.subject != null ? meetingOccurrence.subject : meetingOccurrence.organizer_firstname;
                        _logger.JalviviaInformation($"The found URI has changed from '{recurringmeeting.FoundURI}' to '{meetingOccurrence.Matchingresult?.MatchingResults_primary?.VideoconferenceUri}' for meeting '{occurrenceOrOrphan} {meetingOccurrence.organizer_lastname}'.");
                        recurringmeeting.FoundURI = meetingOccurrence.Matchingresult?.MatchingResults_primary?.VideoconferenceUri;
                        if (scheduledMeetingForOcc != null)
                        {
                            if (scheduledMeetingForOcc.CoreMeeting is not null)
                            {
                                scheduledMeetingForOcc.CoreMeeting.MeetingEntrypoint = new MeetingEntrypoint(meetingOccurrence.Matchingresult.MatchingResults_primary);
                            }

                            updatedMeetings.AddOrReplace(scheduledMeetingForOcc, ScheduledMeeting.IdComparer);
                        }
                    }
                }
            }
            else
            {
                // First sight of this series: a new record whose FoundURI comes from the first
                // occurrence and whose GlobalVMRURI starts empty, so a URI can be chosen further
                // down.
                recurringmeeting = new RecurringMeeting()
                {
                    UniqueGlobalMeetingId = uniqueGlobalMeetingId,
                    RecurringInfo = new RecurringInfo(),
                    FoundURI = meetingOccurrences[0].Matchingresult?.MatchingResults_primary?.VideoconferenceUri,
                    GlobalVMRURI = "",
                };

                // Stored meetings that share this clean id but have no series record were saved as
                // single occurrences. Each one has its URI reservation removed and is deleted,
                // flagged as past if it started before now. The endpoint is added to the
                // forced-update list once for each deleted meeting.
                if (scheduledMeetings.Count > 0)
                {
                    _logger.JalviviaInformation($"Found {scheduledMeetings.Count} existing single occurences for recurring meeting '{(meetingOccurrences[0].subject != null ? meetingOccurrences[0].subject : meetingOccurrences[0].organizer_firstname + " " + meetingOccurrences[0].organizer_lastname)}'. Deleting them and recalculating...");
                    foreach (ScheduledMeeting scheduledmeeting in scheduledMeetings)
                    {
                        // remove the reservation for any currently scheduled meeting as this is a meeting which is gonna be removed and reinserted with a new VMR pool uri. Otherwise, it will think there's a clash.
                        UriReservationsRepository.RemoveReservation(db, scheduledmeeting.Id.ToString(), scheduledmeeting.VMRURI);
                        var pastMeeting = scheduledmeeting.meeting.starttime < DateTime.UtcNow;
                        ScheduledMeetingRepository.Delete(db, scheduledmeeting.Id.ToString(), pastMeeting);
                        forceUpdateEndpoints.Add(endpoint);
                    }
                }

                recurringmeeting.RecurringInfo.ChangeType = MeetingChangeTypeEnum.Add;
                _logger.JalviviaInformation($"New recurring meeting added to cache '{(meetingOccurrences[0].subject != null ? meetingOccurrences[0].subject : meetingOccurrences[0].organizer_firstname + " " + meetingOccurrences[0].organizer_lastname)}')");
                // A new series always goes through the full rewrite below.
                shouldUpdateAllExistingMeetings = true;
            }

            if (shouldUpdateAllExistingMeetings)
            {
                string globalVMRURI = "";
                int hostPin = 0;
                int guestPin = 0;

                // Series-wide VMR allocation runs only when the first occurrence has no URI of its
                // own and the conditional VMR rule matches its invitees and subject. Each
                // occurrence is first passed to addOrUpdateMeeting. The stored meetings are then
                // reloaded by clean id for pool selection.
                if (!meetingOccurrences[0].HasNonVmrPoolUri && GetCurrentConfiguration().createVMRMeetingsConditional(meetingOccurrences[0].Invitees, meetingOccurrences[0].subject))
                {
                    var existingMeetings = new List<Meeting>(meetingOccurrences);

                    foreach (var meetingOccurrence in existingMeetings)
                    {
                        var schedMeeting = addOrUpdateMeeting(db, syncGeneration, meetingOccurrence, endpoint, out _, out _, out var isUpdateMeeting, out _);
                        if (isUpdateMeeting && schedMeeting is ScheduledMeeting tmpUpdatedMeeting)
                        {
                            updatedMeetings.AddOrReplace(tmpUpdatedMeeting, ScheduledMeeting.IdComparer);
                        }
                    }

                    var allExistingScheduleMeetings = ScheduledMeetingRepository.FindByCleanGlobalObjectId(db, uniqueGlobalMeetingId);

                    VMRInfo vmrInfo = null;
                    // Pool re-selection only applies to a series that already has a pool. The
                    // first candidate pool for the stored occurrences is compared with the series'
                    // pool. If they differ and CanChangeVmrPool allows it, a new suggestion is
                    // fetched. A different suggested pool is adopted only when
                    // RecurringMeetingHasInvalidVMRPoolButMatchesOtherPool holds; otherwise
                    // GlobalVMRURI is cleared so that a new URI is taken below. The suggestion
                    // stays in vmrInfo, and the ??= below reuses it.
                    if (!string.IsNullOrEmpty(recurringmeeting.VmrPoolId))
                    {
                        VMRPool existingPool = VmrPoolManager.GetVMRPoolCandidates(allExistingScheduleMeetings.ToArray()).FirstOrDefault();
                        // the existing pool another meeting may no longer be relevant, so we must see if there is a pool more relevant. If none anymore, then we continue to use current pool. Conditions to look for pool agin for recurring meeting instance:
                        // a) existing pool is no longer relevant
                        // b) AND recurring meeting instancxe isn't in current pool
                        // c) AND recurring meeting instance may not change pool (this can happen frequently because it is calculated by the 'event start time`). In that case, the pool is 'sticky' to the original, unless the uplift as described in a) applies
                        if (existingPool != null && recurringmeeting.VmrPoolId != null && existingPool.Id != recurringmeeting.VmrPoolId)
                        {
                            if (CanChangeVmrPool(allExistingScheduleMeetings))
                            {
                                // get a new URI
                                vmrInfo = VmrPoolManager.GetUriSuggestion(db, [.. allExistingScheduleMeetings]);
                                if (vmrInfo.VMRPoolId != recurringmeeting.VmrPoolId) // if pool has changed
                                {
                                    if (VmrPoolManager.RecurringMeetingHasInvalidVMRPoolButMatchesOtherPool(vmrInfo.VMRPoolId, recurringmeeting))
                                    {
                                        // ok, this is a poll which used to once not have an identify for its VMR Pool, but back then, its start time range matched another pool we now have introduced. So we can set the VMR pool to this pool as its old pool no longer exists AND its start times match the present pool.
                                        recurringmeeting.VmrPoolId = vmrInfo.VMRPoolId;
                                    }
                                    else
                                    {
                                        recurringmeeting.GlobalVMRURI = null;
                                    }
                                }
                            }
                        }
                    }

                    // A stored series URI is reused together with its pins, so all occurrences
                    // keep one dial-in. When the suggestion below throws, globalVMRURI stays empty
                    // and the series gets no VMR in this pass.
                    if (!string.IsNullOrWhiteSpace(recurringmeeting.GlobalVMRURI))
                    {
                        globalVMRURI = recurringmeeting.GlobalVMRURI;
                        guestPin = recurringmeeting.GuestPin;
                        hostPin = recurringmeeting.HostPin;
                    }
                    else
                    {
                        // get uri suggestion will also finalise and persist the uri. But here we do not wish to do this for a recurring meeting until all occurrences are known, so we persist it separately
                        try
                        {
                            vmrInfo ??= VmrPoolManager.GetUriSuggestion(db, [.. allExistingScheduleMeetings]);
                            globalVMRURI = vmrInfo.Uri;
                            hostPin = vmrInfo.HostPin;
                            guestPin = vmrInfo.GuestPin;
                            recurringmeeting.VmrPoolId = vmrInfo.VMRPoolId;
                        }
                        catch (Exception)
                        {
                            // could be no available allocations
                        }
                    }

                    // Only a non-empty URI is written back to the series record; after a failed
                    // suggestion the stored pins stay as they were.
                    if (!string.IsNullOrEmpty(globalVMRURI))
                    {
                        recurringmeeting.GlobalVMRURI = globalVMRURI;
                        recurringmeeting.HostPin = hostPin;
                        recurringmeeting.GuestPin = guestPin;
                    }
                }

                // Every occurrence is handled with the series-wide URI, pool and pins. When no VMR
                // was chosen, these are empty strings and zeros, plus whatever pool id is already
                // stored. Updated meetings are merged by Id, so an occurrence queued earlier is
                // replaced rather than added twice.
                foreach (var schedMeetingItr in meetingOccurrences)
                {
                    var resultSchedMeetings = HandleMeeting(db, syncGeneration, schedMeetingItr, endpoint, schedMeetingItr.cleanGlobalObjectId, globalVMRURI, recurringmeeting.VmrPoolId, hostPin, guestPin);
                    foreach (var m in resultSchedMeetings.updatedMeetings)
                    {
                        updatedMeetings.AddOrReplace(m, ScheduledMeeting.IdComparer);
                    }
                }
                // The series record takes its id and title from the first occurrence and is
                // upserted only when a rewrite happened.
                recurringmeeting.RecurringInfo.Id = meetingOccurrences[0].cleanGlobalObjectId;
                recurringmeeting.MeetingTitle = meetingOccurrences[0].subject != null ? meetingOccurrences[0].subject : meetingOccurrences[0].organizer_firstname + " " + meetingOccurrences[0].organizer_lastname;
                RecurringMeetingRepository.Upsert(db, recurringmeeting);
            }
        }


        /// <summary>
        /// Converts one Google event into a Meeting and attaches a matching result. It packs the
        /// event id, description, hangout link and organizer email into JSON metadata. When the
        /// event's conference data has a video or SIP entry point, it pre-matches the meeting to a
        /// rule chosen by provider. Failures while building the metadata or matching are logged,
        /// and the Meeting is returned without a Matchingresult. Failures inside EventToMeeting
        /// reach the caller.
        /// </summary>
        public Meeting AnalyzeMeeting(Event googleevnt, string alias)
        {
            var googleEventOrganizerEmail = googleevnt.Organizer?.Email;

            // Only the first alias per event id is recorded. The same event seen on another room's
            // calendar keeps its original alias.
            if (!MeetingIdToCalendarResourceAlias.ContainsKey(googleevnt.Id))
            {
                MeetingIdToCalendarResourceAlias.Add(googleevnt.Id, alias);
            }

            var rval = EventToMeeting(googleevnt, alias);

            try
            {
                var metadata = new
                {
                    CalendarId = googleevnt.Id,
                    AppointmentBody = googleevnt.Description,
                    JoinLink = googleevnt.HangoutLink,
                    OrganizerEmail = googleEventOrganizerEmail
                };

                var eventMetaData = new EventMetaData(CalendarOriginEnum.Googlecalendar)
                {
                    AppointmentuniqueId = googleevnt.Id,
                    AppointmentTitle = googleevnt.Summary,
                    AppointmentBody = googleevnt.Description,
                    DataFromCalendarAPI = Newtonsoft.Json.JsonConvert.SerializeObject(metadata)
                };

                if (googleevnt != null)
                {
                    if (googleevnt.ConferenceData?.EntryPoints?.Count > 0)
                    {
                        // Only the first entry point of each type is used: "video" supplies the
                        // join URL and meeting code, and "sip" supplies the dial URI and a
                        // passcode. A non-blank passcode is preferred over the password. The
                        // meeting id falls back from the video meeting code to the conference id,
                        // with empty strings treated as missing.
                        var video = googleevnt.ConferenceData.EntryPoints.Where(entrypoint => entrypoint.EntryPointType == "video").FirstOrDefault();
                        var phone = googleevnt.ConferenceData.EntryPoints.Where(entrypoint => entrypoint.EntryPointType == "sip").FirstOrDefault();
                        if (video?.Uri != null || phone?.Uri != null)
                        {
                            eventMetaData.Prematched = new BasicmeetingtypePrematched(null)
                            {
                                PrematcheBy = nameof(CalendarIntegrationAPIGoogle),
                                Video_URL_finished = video?.Uri,
                                Video_Id_finished = video?.MeetingCode?.NullIfEmpty() ?? googleevnt?.ConferenceData?.ConferenceId?.NullIfEmpty(),
                                Video_URI_finished = phone?.Uri,
                                Video_Password_finished = !string.IsNullOrWhiteSpace(phone?.Passcode) ? phone.Passcode : phone?.Password
                            };

                            var _url = eventMetaData.Prematched.Video_URL_finished;
                            var _uri = eventMetaData.Prematched.Video_URI_finished;
                            // Rule ids are tried from most specific to most generic: the Zoom URI
                            // or URL check first, then Webex, then the Teams URL, else the generic
                            // rule. The first check that matches decides.
                            if (Zoom.IsZoomUri_prematchTest(_uri, _logger) || Zoom.IsZoomUrl_prematchTest(_url, _logger))
                            {
                                eventMetaData.Prematched.SetRuleid("3faf1ac1-de2f-45d9-838d-77cc3ef88a3b");                      // more specific, zoom                                
                            }
                            else if (Appliance.Core.Library.Models.Core.Matching.Complexrules.Webex.IsWebex_prematchTest(_url, _uri, _logger))
                            {
                                eventMetaData.Prematched.SetRuleid("2abb95c5-a366-49f8-85ef-5b0435a9493d");
                            }
                            else if (MicrosoftTeams.IsTeamsUrl(_url, _logger))
                            {
                                eventMetaData.Prematched.SetRuleid("35a7ca9c-00c1-4ef0-93ee-e61e6eeeda54");
                            }
                            else
                            {
                                eventMetaData.Prematched.SetRuleid("e7d88297-5279-4cf2-89b2-9287cf06e98b");                      // most generic EU
                            }
                        }
                    }
                }

                // Events with a hangout link but no usable conference entry point are still
                // pre-matched, using the link as URL, the conference id as meeting id and the
                // generic rule.
                if (eventMetaData.Prematched == null && !string.IsNullOrWhiteSpace(googleevnt.HangoutLink))
                {
                    eventMetaData.Prematched = new BasicmeetingtypePrematched("e7d88297-5279-4cf2-89b2-9287cf06e98b") // most generic EU
                    {
                        PrematcheBy = nameof(CalendarIntegrationAPIGoogle),
                        Video_URL_finished = googleevnt.HangoutLink,
                        Video_Id_finished = googleevnt.ConferenceData?.ConferenceId
                    };
                }

                // The result lands on the Meeting. HandleRecurringMeeting later compares its
                // selected meeting type, URL, meeting id and URI with the stored values.
                var matchingResults = Joinmatchinghelper.MatchCalendarmeeting(eventMetaData);

                rval.Matchingresult = matchingResults;
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e, $"AnalyzeMeeting(Google).CollectingEventmetadata; Error: ");
            }
            return rval;
        }


        /// <summary>
        /// Builds recurrence info for one instance of a recurring event. The id is the parent
        /// series id when present, else the event's own id. Start, end and original start are this
        /// instance's times in UTC, and the range fields copy them, so the range covers just this
        /// instance and HasEnd is always true. Each time is read with .Value, so the event needs a
        /// timed start, end and original start; a date-only value throws.
        /// </summary>
        public static RecurringInfo EventToRecurringInfo(Event googleevnt)
        {
            var rval = new RecurringInfo();
            if (!string.IsNullOrEmpty(googleevnt.RecurringEventId))
            {
                rval.Id = googleevnt.RecurringEventId;
            }
            else
            {
                rval.Id = googleevnt.Id;
            }

            rval.Start = googleevnt.Start.DateTimeDateTimeOffset.Value.UtcDateTime;
            rval.End = googleevnt.End.DateTimeDateTimeOffset.Value.UtcDateTime;
            rval.OriginalStart = googleevnt.OriginalStartTime.DateTimeDateTimeOffset.Value.UtcDateTime;

            rval.RecurrenceStartDate = rval.Start;
            rval.RecurrenceEndDate = rval.End;
            rval.LastOccurrenceOriginalStart = rval.OriginalStart;

            rval.HasEnd = true;

            if (googleevnt.Recurrence != null)
            {
                // Recurrence rules, when present, are joined with "::"; for example, rules R1 and
                // R2 give "R1::R2".
                rval.RecurrencePattern = string.Join("::", googleevnt.Recurrence);
            }

            return rval;
        }

        /// <summary>
        /// Maps the raw Google event onto a Meeting without any matching. Recurring instances,
        /// those with a RecurringEventId, use the series id as their global object id and get an
        /// epoch. Single events use their own id and an epoch of 0. Organizer names come from the
        /// display name or, failing that, from the email. The booking status depends on this
        /// calendar's own response.
        /// </summary>
        public Meeting EventToMeeting(Event googleevent, string calendarorigin)
        {
            RecurringInfo recurinfo;
            if (!string.IsNullOrEmpty(googleevent.RecurringEventId))
            {
                recurinfo = EventToRecurringInfo(googleevent);
            }
            else
            {
                recurinfo = new RecurringInfo();
            }

            string firstname = string.Empty;
            string lastname = string.Empty;
            if (!string.IsNullOrEmpty(googleevent.Organizer?.DisplayName))
            {
                // The display name is split on spaces: the first word becomes the first name and
                // the rest the last name, e.g. "A B C" gives "A" and "B C".
                var tmp = googleevent.Organizer?.DisplayName.Split(' ');
                firstname = tmp[0];
                lastname = String.Join(" ", tmp.Skip(1));
            }
            else if (!string.IsNullOrEmpty(googleevent.Organizer?.Email))
            {
                // Without a display name, the local part of the email is scanned for runs of
                // letters, hyphens and apostrophes. The first run becomes the first name and the
                // last run the last name, each capitalised, e.g. "first.middle.last2" gives
                // "First" and "Last". A single run gives only a first name, and digits never
                // appear in either.
                var email = googleevent.Organizer?.Email.Split('@')[0];

                string pattern = @"([a-z-']+)";
                Regex regexPattern = new Regex(pattern, RegexOptions.IgnoreCase);
                MatchCollection matches = regexPattern.Matches(email);

                if (matches.Count > 1)
                {
                    firstname = CapitaliseWord(matches[0].Value);
                    lastname = CapitaliseWord(matches[matches.Count - 1].Value);
                }
                else if (matches.Count > 0)
                {
                    firstname = CapitaliseWord(matches[0].Value);

                }
            }

            var isprivate = false;

            if (!string.IsNullOrEmpty(googleevent.Visibility))
            {
                // Both "private" and "confidential" visibility, in any casing, mark the meeting
                // private; a missing visibility counts as not private.
                isprivate = (googleevent.Visibility.ToLower() == "private" || googleevent.Visibility.ToLower() == "confidential");
            }

            bool isrecurring = !string.IsNullOrEmpty(googleevent.RecurringEventId);

            var internalvariant = isrecurring ? MeetingVariantType.Recurring : MeetingVariantType.Nonrecurring;

            var epoch = 0;

            string globalObjectId;
            if (isrecurring)
            {
                globalObjectId = googleevent.RecurringEventId;
                // Whole seconds from 2010-01-01 UTC to the instance's original start; for example,
                // an instance originally at 2010-01-02 00:00 UTC gives 86400. The cast truncates
                // fractions, and the value fits in an int until about 2078.
                epoch = (int)(googleevent.OriginalStartTime.DateTimeDateTimeOffset.Value.UtcDateTime - new DateTime(2010, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            }
            else
            {
                globalObjectId = googleevent.Id;
            }

            // A meeting counts as internal when the organizer's email domain is in EmailDomains,
            // ignoring case. The constructor receives the opposite flag.
            bool isInternal = GetCurrentConfiguration().EmailDomains.Contains(Utility.GetDomainFromEmailAddress(googleevent.Organizer?.Email), StringComparer.OrdinalIgnoreCase);

            var rval = new Meeting(
                                    CalendarOriginType.Googlecalendar,
                                    googleevent.Id,
                                    googleevent.ICalUID,
                                    googleevent.Start.DateTimeDateTimeOffset.Value.UtcDateTime,
                                    googleevent.End.DateTimeDateTimeOffset.Value.UtcDateTime,
                                    googleevent.Summary,
                                     googleevent.Description,
                                    firstname,
                                    lastname,
                                    googleevent.Organizer?.Email,
                                    !isInternal,
                                    isprivate,
                                    recurinfo,
                                    internalvariant,
                                    calendarorigin,
                                    globalObjectId,
                                    isrecurring,
                                    epoch, null, null
                                  );

            // Status starts as booked. With an attendee list, it becomes booked only if the
            // attendee marked Self has accepted; a missing Self attendee or any other response
            // gives not booked. Events without attendees stay booked.
            rval.AppointmentSequenceNumber = 0;
            rval.MeetingStatus = MeetingStatusType.Meetingisbooked;
            rval.Invitees = new List<String>();
            if (googleevent.Attendees != null)
            {
                rval.MeetingStatus = googleevent.Attendees.FirstOrDefault(x => x.Self == true)?.ResponseStatus == "accepted" ? MeetingStatusType.Meetingisbooked : MeetingStatusType.Meetingisnotbooked;
                // Invitees exclude resource attendees; a null Resource flag counts as a person.
                foreach (var attendee in googleevent.Attendees.Where(x => x.Resource != true))
                {
                    rval.Invitees.Add(attendee.Email);
                }
            }

            // ScheduledInvitees, unlike Invitees, keeps resources and records each attendee's
            // role.
            rval.ScheduledInvitees = GetScheduledInvitees(googleevent);

            return rval;
        }

        /// <summary>
        /// Lower-cases the whole word, then upper-cases its first character, e.g. "mIXed" gives
        /// "Mixed" and "x" gives "X". The regex in EventToMeeting never yields an empty match, so
        /// the input always has at least one character.
        /// </summary>
        private string CapitaliseWord(string input)
        {
            input = input.ToLower();
            if (input.Length == 1)
                return input.ToUpper();
            return char.ToUpper(input[0]) + input[1..];
        }

        /// <summary>
        /// Returns one entry per attendee, including resources and the organizer, or an empty list
        /// when there are none. IsConfiguredRoom compares the email with configured endpoint
        /// aliases, ignoring case. Type is checked as Resource, then Optional, then Required, so an
        /// optional resource counts as a Resource; null flags count as false.
        /// </summary>
        public List<ScheduledInvitee> GetScheduledInvitees(Event googleevent)
        {
            var invitees = new List<ScheduledInvitee>();
            if (googleevent.Attendees == null)
            {
                return invitees;
            }

            foreach (var attendee in googleevent.Attendees)
            {
                var invitee = new ScheduledInvitee()
                {
                    Address = attendee.Email,
                    Name = attendee.DisplayName,
                    IsConfiguredRoom = GetCurrentConfiguration().endpoints.Any(y =>
                        y.Alias.EqualsIgnoreCase(attendee.Email)),
                    IsOrganizer = attendee.Organizer ?? false
                };
                if (attendee.Resource ?? false)
                {
                    invitee.Type = ScheduledInviteeTypes.Resource;
                }
                else if (attendee.Optional ?? false)
                {
                    invitee.Type = ScheduledInviteeTypes.Optional;
                }
                else
                {
                    invitee.Type = ScheduledInviteeTypes.Required;
                }
                invitees.Add(invitee);
            }

            return invitees;
        }

        /// <summary>
        /// Deletes the event from the given calendar through the wrapper; errors are not caught
        /// here.
        /// </summary>
        public override void DeleteMeetingFromCalendar(string calendarId, string uniqueId)
        {
            GoogleAPI.DeleteCalendarEvent(calendarId, uniqueId);
        }


        /// <summary>
        /// Declines by deleting the event from that calendar, using the same wrapper call as
        /// DeleteMeetingFromCalendar.
        /// </summary>
        public override void DeclineMeetingInviteForCalendar(string calendarId, string uniqueId)
        {
            GoogleAPI.DeleteCalendarEvent(calendarId, uniqueId);
        }


        /// <summary>
        /// Returns at once, in line with SupportsHybridCalendar being false.
        /// </summary>
        public override void checkAndUpdateHybridCalendarInsert(string alias, string uniqueId, string uri)
        {
            return;
        }

        /// <summary>
        /// Returns without touching the event body.
        /// </summary>
        public override void checkAndUpdateBodywithPolycomToken(string alias, string uniqueId, string uri)
        {
            return;
        }


        /// <summary>
        /// Reads the organizer's copy of the event: the series event, by clean global id, for
        /// recurring meetings and the event by NativeID for single ones. Returns null when there is
        /// no organizer email or IsOrganizerCalendarBlocked is true for that organizer. A final
        /// failure is logged and rethrown. An HTTP 403 failure is first passed to
        /// BlockOrganizerCalendar.
        /// </summary>
        private Event GetMeetingOnOrganizersCalendar(ScheduledMeeting scheduledMeeting)
        {
            if (string.IsNullOrEmpty(scheduledMeeting?.meeting?.organizer_email) || IsOrganizerCalendarBlocked(scheduledMeeting.meeting.organizer_email))
            {
                return null;
            }

            // The first rule retries Google API errors other than 403, and the second retries
            // every non-Google exception. Up to 60 retries two seconds apart add as much as 120
            // seconds of waiting, so an event that never appears takes about two minutes to fail.
            var waitingPolicy = Policy.Handle<GoogleApiException>(x => x.HttpStatusCode != HttpStatusCode.Forbidden)
                .Or<Exception>(x => x is not GoogleApiException)
                .WaitAndRetry(60,
                    _ => TimeSpan.FromSeconds(2), (ex, delay, retries, context) =>
                    {
                        _logger.JalviviaWarning($"Could not find meeting '{scheduledMeeting.MeetingTitle}' in the organizer's ({scheduledMeeting.meeting.organizer_email}) calendar. Retrying...");
                    });

            try
            {
                // The restart service's token is passed to Execute and checked at the start of
                // every attempt.
                return waitingPolicy.Execute(cts =>
                {
                    cts.ThrowIfCancellationRequested();
                    return scheduledMeeting.meeting.IsRecurring
                        ? GoogleAPI.GetCalendarEvent(scheduledMeeting.meeting.organizer_email, scheduledMeeting.meeting.cleanGlobalObjectId)
                        : GoogleAPI.GetCalendarEvent(scheduledMeeting.meeting.organizer_email, scheduledMeeting.meeting.NativeID);

                }, _requestRestartService.CancellationToken);
            }
            catch (Exception e)
            {
                if (e is GoogleApiException googleApiException && googleApiException.HttpStatusCode == HttpStatusCode.Forbidden)
                {
                    BlockOrganizerCalendar(scheduledMeeting.meeting.organizer_email);
                }

                _logger.JalviviaError(e, $"Error while finding the appointment: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Writes dial-in details into the organizer's copy of the event. Returns false when the
        /// event cannot be read or the patch fails. Returns true when the patch succeeds, or when
        /// the body already carries the current URI. bodyUpdated is true only after a successful
        /// patch. Exceptions are logged and return false, and they notify the admin unless
        /// InvitationSentToParticipantsAtStartupBuffer is set.
        /// </summary>
        public override bool VerifyAndUpdateCalendarWithDialInInfo(ApplicationSettings appSettings, ScheduledMeeting scheduledMeeting, string inviteMessage, out bool bodyUpdated)
        {
            bodyUpdated = false;
            try
            {
                var currentmeeting = GetMeetingOnOrganizersCalendar(scheduledMeeting);
                if (currentmeeting == null)
                {
                    return false;
                }

                var updatedConferenceData = false;

                // Connect path: used when the template insert setting is on, the meeting type is
                // supported by Connect and a gateway dial URI exists. A SIP entry point on the
                // same domain is rewritten. One is added when the event has entry points but none
                // of SIP type. Otherwise the template inserter edits the description. In every
                // case updatedConferenceData is set and passed to PatchCalendarEvent.
                if (GetCurrentConfiguration().InsertCONNECTInviteTemplate && ConnectMeetingTypeIdentifier.IsSupportedByConnect(scheduledMeeting.BasicMeetingType) && !string.IsNullOrEmpty(scheduledMeeting.GatewayCommonDialUri))
                {
                    var entryPoints = currentmeeting.ConferenceData.EntryPoints;
                    var existingSipEntryPoint = entryPoints?.FirstOrDefault(x => x.EntryPointType == "sip");

                    if (existingSipEntryPoint != null && UriHelper.IsSameDomain(scheduledMeeting.GatewayCommonDialUri, existingSipEntryPoint.Uri))
                    {
                        // The same-domain SIP entry now points at the gateway dial URI with a
                        // "sip:" prefix, e.g. "a@b" becomes "sip:a@b".
                        existingSipEntryPoint.Uri = "sip:" + scheduledMeeting.GatewayCommonDialUri;
                    }
                    else if (entryPoints != null && existingSipEntryPoint == null)
                    {
                        var entryPoint = new EntryPoint
                        {
                            EntryPointType = "sip",
                            Uri = "sip:" + scheduledMeeting.GatewayCommonDialUri
                        };
                        currentmeeting.ConferenceData.EntryPoints.Add(entryPoint);
                    }
                    else // if multipoint is disabled, the SIP entry point might be missing, we need to handle this case here
                    {
                        // Reached when the event has no entry point list, or when its SIP entry
                        // point is on a different domain. The inserter for this meeting type
                        // updates or appends its template in the description. The description
                        // changes only if the inserter reports an update.
                        var output = _templateInserterFactory
                            .Create(scheduledMeeting.BasicMeetingType)
                            .UpdateOrAppendTemplate(currentmeeting.Description, scheduledMeeting.GatewayCommonDialUri, scheduledMeeting);

                        if (output.bodyupdated)
                        {
                            currentmeeting.Description = output.bodytext;
                        }
                    }

                    updatedConferenceData = true;
                }
                else
                {
                    // Plain path: the invite text is framed by two lines of 45 underscores. An
                    // earlier frame is found by a greedy single-line regex that runs from the
                    // first run of 45 or more underscores to the last, so text between several
                    // frames counts as one block.
                    var sepChars = new string('_', 45);
                    var inviteMessageText = $"{sepChars}<br/>{inviteMessage}<br/>{sepChars}<br/>";

                    if (currentmeeting.Description != null)
                    {
                        var removeMessage = Regex.Match(currentmeeting.Description, "[_]{45,}.*[_]{45,}", RegexOptions.IgnoreCase | RegexOptions.Singleline).Value;
                        if (!string.IsNullOrEmpty(removeMessage))
                        {
                            // If the old block already contains the meeting URI or the numeric VMR
                            // URI, the body is treated as current. The method then returns true
                            // without patching, and bodyUpdated stays false. The block is
                            // lower-cased before the search.
                            if (removeMessage.ToLower().Contains(scheduledMeeting.URI) || (scheduledMeeting.NumericVMRURI != null && removeMessage.ToLower().Contains(scheduledMeeting.NumericVMRURI)))
                            {
                                _logger.JalviviaDebug("No major changes in dial-in info. Aborting body update");
                                bodyUpdated = false;
                                return true;
                            }

                            // Otherwise the old block is cut out before the new one goes in, so
                            // repeated runs leave a single frame.
                            currentmeeting.Description = Regex.Replace(currentmeeting.Description, "[_]{45,}.*[_]{45,}", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                        }

                        //need to do a regex here to insure , for some reason a space made it syuck
                        var match = Regex.Match(currentmeeting.Description, ".*<body.*?>", RegexOptions.IgnoreCase);
                        // For HTML bodies, the frame goes right after the text matched up to and
                        // including the opening body tag; Replace inserts it wherever that exact
                        // text occurs. Bodies without a body tag get the frame prepended.
                        if (match.Success)
                        {
                            var matchstring = match.Value;
                            currentmeeting.Description = currentmeeting.Description.Replace(matchstring, $"{matchstring}{sepChars}<br/>{inviteMessage}<br/>{sepChars}");
                        }
                        else
                        {
                            currentmeeting.Description = $"{sepChars}<br/>{inviteMessage}<br/>{sepChars}<br/>{currentmeeting.Description}";
                        }
                    }
                    else
                    {
                        // An event with no description gets only the framed invite.
                        currentmeeting.Description = inviteMessageText;
                    }
                }

                // The patch goes through RetryPolicy and addresses the event by the organizer's
                // email and the clean global object id.
                if (RetryPolicy.Execute(() => GoogleAPI.PatchCalendarEvent(scheduledMeeting.meeting.organizer_email, scheduledMeeting.meeting.cleanGlobalObjectId, currentmeeting, updatedConferenceData)))
                {
                    _logger.JalviviaInformation($"Meeting body updated with DorviLia Dial-in info");
                    bodyUpdated = true;
                    return true;
                }
                else
                {
                    _logger.JalviviaWarning($"Could not update body with DorviLia Dial-in info");
                    return false;
                }
            }
            catch (Exception e)
            {
                if (!scheduledMeeting.InvitationSentToParticipantsAtStartupBuffer)
                {
                    var message = "Problem updating calendar event with dial-in info " + e.Message;
                    _notificationManager.notifyAdmin(NotificationTypes.UpdatingCalendarMeetingFailure, message);
                }

                _logger.JalviviaError(e, "verifyAndUpdateCalendarWithDialInInfo");
                return false;
            }
        }

        /// <summary>
        /// Recurring occurrences are the same when they share the clean global id and the instance
        /// index.
        /// </summary>
        protected override bool IsSameOccurrence(Meeting x, Meeting y)
        {
            return x.cleanGlobalObjectId == y.cleanGlobalObjectId && x.RecurringInstanceIndex == y.RecurringInstanceIndex;
        }

        /// <summary>
        /// Orphan occurrences are matched by clean global id and start time instead of instance
        /// index.
        /// </summary>
        protected override bool IsSameOrphanOccurrence(Meeting x, Meeting y)
        {
            return x.cleanGlobalObjectId == y.cleanGlobalObjectId && x.starttime == y.starttime;
        }

        /// <summary>
        /// Tentative or unaccepted bookings are allowed only for endpoints flagged as one-time VMR
        /// resource accounts. HandleRecurringMeeting and HandleCalendarUpdate both consult this.
        /// </summary>
        protected override bool AllowTentativeMeeting(Endpoint endpoint)
        {
            return endpoint.isOneTimeVMRresourcesAccount;
        }

        /// <summary>
        /// Same selection as GetEndpointsPendingSyncWithState, with the sync state dropped.
        /// </summary>
        public override List<Endpoint> GetEndpointsPendingSync(int maxFallbackSyncCalendars)
        {
            return GetEndpointsPendingSyncWithState(maxFallbackSyncCalendars).Select(x => x.Item1).ToList();
        }

        /// <summary>
        /// With calendar subscriptions on, a calendar is due when it has no sync cookie yet, or
        /// when the repository reports it pending. The repository is asked with the fallback
        /// cutoff, at most maxFallbackSyncCalendars and the configured aliases. Cookie-less
        /// calendars the repository did not report get a null state. Without subscriptions, every
        /// configured endpoint is due, all with a null state. Alias matching ignores case
        /// throughout.
        /// </summary>
        private List<(Endpoint, PendingCalendarSyncState)> GetEndpointsPendingSyncWithState(int maxFallbackSyncCalendars)
        {
            var currentConfiguration = GetCurrentConfiguration();
            if (currentConfiguration.AdvancedSettings.UseCalendarSubscriptions)
            {
                var calendarsFromSettings = currentConfiguration.endpoints.Select(x => x.Alias).ToHashSet(StringComparer.OrdinalIgnoreCase);

                var calendarsToSync = EndpointRepository.GetCalendarsPendingSync(DateTime.UtcNow.Add(-1 * _subscriptionFallbackPollInterval), maxFallbackSyncCalendars, calendarsFromSettings)
                                                     .ToDictionary(x => x.CalendarId, x => x, StringComparer.OrdinalIgnoreCase);

                return currentConfiguration.endpoints
                                           .Where(x => calendarsToSync.ContainsKey(x.Alias)
                                                       || string.IsNullOrEmpty(x.syncCookie))
                                           .Select(x => (x, calendarsToSync.ContainsKey(x.Alias) ? calendarsToSync[x.Alias] : null))
                                           .ToList();
            }

            return currentConfiguration.endpoints.Select(x => (x, (PendingCalendarSyncState)null)).ToList();
        }

        /// <summary>
        /// Runs one sync pass over the due calendars. It gathers updated, cancelled and
        /// non-supported meetings, plus endpoints that need a forced update, into one response. At
        /// most 20 fallback calendars are requested. Cancellation ends the pass quietly with
        /// whatever was collected. Other failures mark the batch status as failed and are logged.
        /// </summary>
        public override UpdatedMeetingResponse GetUpdatedMeetings(int syncGeneration, DateTime syncStartTime, CancellationToken cancellationToken)
        {
            List<(Endpoint Endpoint, PendingCalendarSyncState State)> endpointAndState = GetEndpointsPendingSyncWithState(maxFallbackSyncCalendars: 20);
            List<Endpoint> endpoints = endpointAndState.Select(x => x.Endpoint).ToList();
            var fallbackCalendarAliases = endpointAndState.Where(x => x.State?.IsFallback ?? false).Select(x => x.Endpoint.Alias).ToHashSet();
            if (GetCurrentConfiguration().AdvancedSettings.UseCalendarSubscriptions)
            {
                var msg = $"Starting meeting sync for {endpoints.Count} calendars";
                if (fallbackCalendarAliases.Count > 0)
                {
                    msg += $", including {fallbackCalendarAliases.Count} due to fallback";
                }
                _logger.JalviviaInformation(msg);

                // Only entries with a non-fallback state are timed. "!x.State?.IsFallback == true"
                // is false for a null state, so cookie-less calendars are left out.
                var timesSinceNotification = endpointAndState.Where(x => !x.State?.IsFallback == true).Select(x => x.State.TimeSinceNotification);
                if (timesSinceNotification.Any())
                {
                    _logger.JalviviaDebug($"Time from notification until meeting sync start: min {timesSinceNotification.Min()}, max {timesSinceNotification.Max()}");
                }
            }
            
            var returnValue = new UpdatedMeetingResponse();

            try
            {
                using var db = DbConnectionFactory.GetDbConnection();

                // A calendar with a cookie qualifies for an early full sync once its last full
                // sync is older than WindowRefreshInterval but still inside FullSyncWindow. For
                // example, with a one-day interval and a seven-day window, a full sync three days
                // old qualifies. One eight days old does not, because the loop below already
                // treats it as due.
                var earlysyncendpoints = endpoints.Where(x =>
                {
                    if (!string.IsNullOrEmpty(x.syncCookie))
                    {
                        var timestamp = x.lastFullSyncDateTime.ToUniversalTime();
                        if (timestamp.Add(WindowRefreshInterval) < DateTime.UtcNow
                            && timestamp.Add(FullSyncWindow) > DateTime.UtcNow)
                        {
                            return true;
                        }
                    }

                    return false;
                }).ToList();

                var firstTimeEndpoints = new List<Endpoint>();
                if (earlysyncendpoints.Any())
                {
                    // Only one qualifying calendar per pass, picked at random, gets the early full
                    // sync.
                    var earlysyncendpoint = earlysyncendpoints.ElementAt(Random.Next(earlysyncendpoints.Count));
                    _logger.JalviviaInformation($"Reached WindowRefreshInterval for " + earlysyncendpoint.Alias + ", doing full sync");
                    firstTimeEndpoints.Add(earlysyncendpoint);
                }

                // Calendars for which a full resync was requested; their stored cookie is cleared
                // before use.
                var requestedSyncareas = EndpointRepository.GetCalendarsPendingFullSync();

                var calendarUpdateParams = new List<CalendarUpdateParameters>();

                foreach (Endpoint endpoint in endpoints)
                {
                    // Each calendar is prepared in its own try. A failure is logged and leaves
                    // that calendar out of this pass.
                    try
                    {
                        // A full sync happens when one was requested, when there is no cookie, or
                        // when the last full sync is older than FullSyncWindow. Otherwise the
                        // stored cookie is used for an incremental read.
                        var isFirstTime = string.IsNullOrEmpty(endpoint.syncCookie);
                        if (requestedSyncareas.Contains(endpoint.Alias, StringComparer.OrdinalIgnoreCase)) //if request is not null, for instance by user from the web page requesting a full resync
                        {
                            isFirstTime = true;
                            EndpointRepository.ClearSyncCookie(endpoint.Alias);
                        }
                        else if (!isFirstTime)
                        {
                            isFirstTime = endpoint.lastFullSyncDateTime.Add(FullSyncWindow) < DateTime.UtcNow;
                        }
                        else
                        {
                            isFirstTime = true;
                        }

                        // A full sync sends an empty cookie and records now as the last full sync
                        // time, in memory and in the repository, before anything is fetched.
                        if (isFirstTime || firstTimeEndpoints.Contains(endpoint))
                        {
                            _logger.JalviviaInformation("Doing full sync for " + endpoint.Alias);
                            endpoint.syncCookie = string.Empty;
                            endpoint.lastFullSyncDateTime = DateTime.UtcNow;
                            EndpointRepository.SaveLastFullSyncTime(endpoint.lastFullSyncDateTime.ToUniversalTime(), endpoint.Alias);
                        }

                        calendarUpdateParams.Add(new CalendarUpdateParameters()
                        {
                            CalendarOrigin = endpoint.Alias,
                            SyncCookie = endpoint.syncCookie
                        });
                    }
                    catch (Exception e)
                    {
                        _logger.JalviviaError(e, "GetUpdates");
                    }
                }

                // Sequential mode: every calendar is fetched and analyzed first, then handled in
                // order. An exception from HandleCalendarUpdate is not caught per calendar here,
                // so it ends the pass and marks the batch failed.
                if (!GetCurrentConfiguration().AdvancedSettings.MeetingSyncFastProcessing)
                {
                    List<CalendarUpdate<Event>> calendarUpdates;
                    using (_joinMiniProfiler.Step("GetUpdatesBatch"))
                    {
                        calendarUpdates = GetUpdatesBatch(calendarUpdateParams, cancellationToken);
                    }

                    foreach (CalendarUpdate<Event> calendarUpdate in calendarUpdates)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        //Increment counters

                        _calendarSyncMetrics.UpdateCurrentIteration(x =>
                        {
                            // Each update counts as one processed calendar along with its meeting
                            // count; updates carrying an error count as API errors.
                            x.ProcessedMeetings += calendarUpdate.Meetings.Count;
                            x.ProcessedCalendars++;
                            if (calendarUpdate.HasError)
                            {
                                x.CalendarApiErrors++;
                            }
                            else
                            {
                                x.CalendarApiSuccesses++;
                            }
                        });

                        HandleCalendarUpdate(db, calendarUpdate, syncGeneration, syncStartTime, returnValue);
                    }
                }
                else
                {
                    // Fast mode: a background task fetches and analyzes batches into the queue,
                    // while this thread handles updates as they arrive. Handling overlaps
                    // fetching, and the queue cap limits how many analyzed meetings wait in
                    // memory.
                    var queue = new ConcurrentQueue<CalendarUpdate<Event>>();
                    var fetchTask = Task.Run(() => GetUpdatesBatchToQueue(calendarUpdateParams, queue, cancellationToken));
                    
                    // Loops until the producer is done and the queue is empty. When the queue is
                    // empty during fetching, the loop waits 100 ms before trying again.
                    while (!fetchTask.IsCompleted || !queue.IsEmpty)
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            _logger.JalviviaInformation($"Restart requested, aborting GetUpdatesBatchToQueue");
                            // Cancellation leaves the loop at once. Updates still queued are not
                            // handled, and their cookies are not saved.
                            break;
                        }

                        if (!queue.TryDequeue(out var calendarUpdate))
                        {
                            Thread.Sleep(100);
                            continue;
                        }

                        // Releases this update's share of the back-pressure counter as soon as the
                        // update is taken, so the producer can resume before handling finishes.
                        Interlocked.Add(ref _calendarUpdateMeetingsInQueue, -calendarUpdate.Meetings.Count);

                        _calendarSyncMetrics.UpdateCurrentIteration(x =>
                        {
                            x.ProcessedMeetings += calendarUpdate.Meetings.Count;
                            x.ProcessedCalendars++;
                            if (calendarUpdate.HasError)
                            {
                                x.CalendarApiErrors++;
                            }
                            else
                            {
                                x.CalendarApiSuccesses++;
                            }
                        });

                        // Fallback calendars that turn up meetings get their own log line.
                        if (calendarUpdate.Meetings.Count > 0 && fallbackCalendarAliases.Contains(calendarUpdate.CalendarOrigin))
                        {
                            _logger.JalviviaInformation($"Fallback sync of calendar {calendarUpdate.CalendarOrigin} found {calendarUpdate.Meetings.Count} meetings");
                        }

                        // Here each update is handled in its own try, so one failing calendar does
                        // not stop the rest.
                        try
                        {
                            HandleCalendarUpdate(db, calendarUpdate, syncGeneration, syncStartTime, returnValue);
                        }
                        catch (Exception e)
                        {
                            _logger.JalviviaError(e, "GetUpdates");
                        }
                    }

                    //Call GetResult to throw exception in case of failure
                    if (fetchTask.IsFaulted)
                    {
                        // A faulted producer's exception is rethrown here, after the loop ends, so
                        // the catch below marks the batch failed.
                        fetchTask.GetAwaiter().GetResult();
                    }
                }

                // The batch status is set healthy whenever the pass ends without an uncaught
                // exception, even if single calendars failed; those calendars have their own
                // status entries.
                UpdateCalendarStatus("Batch", true);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                UpdateCalendarStatus("Batch", false, "Failed to get meetings from Google: " + e.Message);
                _logger.JalviviaError(e, "GetUpdates");
            }

            return returnValue;
        }

        /// <summary>
        /// Routes one fetched update to the configured endpoint with the same alias, ignoring case;
        /// Single throws unless exactly one endpoint matches. For a failed update nothing is
        /// stored, except that an expired cookie is replaced by an empty one so the next pass does
        /// a full sync of that calendar. The calendar's status is set failed with the error code
        /// and message.
        /// </summary>
        private void HandleCalendarUpdate(IDbConnection db, CalendarUpdate<Event> calendarUpdate, int syncGeneration, DateTime syncStartTime, UpdatedMeetingResponse rval)
        {
            var endpoint = GetCurrentConfiguration().endpoints.Single(x => x.Alias.EqualsIgnoreCase(calendarUpdate.CalendarOrigin));
            if (calendarUpdate.HasError)
            {
                if (calendarUpdate.SyncCookieExpired)
                {
                    endpoint.syncCookie = string.Empty;
                    EndpointRepository.SaveSyncCookie(endpoint.syncCookie, endpoint.Alias);
                }

                var message = $"Error retrieving calendar updates for {calendarUpdate.CalendarOrigin}. Code: {calendarUpdate.ErrorCode}. Message: {calendarUpdate.ErrorMessage}";
                _logger.JalviviaError(message);
                UpdateCalendarStatus(endpoint.Alias, false, message);

                return;
            }

            HandleCalendarUpdate(db, endpoint, calendarUpdate.Meetings, calendarUpdate.SyncCookie, syncGeneration, syncStartTime, rval);
        }

        /// <summary>
        /// Stores one calendar's meetings, then advances its cookie. Non-accepted meetings are
        /// handled first. Recurring occurrences that are not valid bookings become single deletions
        /// keyed by their NativeID, unless tentative meetings are allowed. Single meetings go
        /// through HandleMeeting with no VMR data. Recurring ones are grouped by clean global id
        /// for HandleRecurringMeeting. All results are merged into rval by Id or by alias.
        /// </summary>
        private void HandleCalendarUpdate(
            IDbConnection db,
            Endpoint endpoint,
            List<Meeting> meetings,
            string syncCookie,
            int syncGeneration,
            DateTime syncStartTime,
            UpdatedMeetingResponse rval)
        {
            try
            {
                HandleNotAcceptedMeetings(endpoint.Alias, meetings);

                foreach (var meeting in meetings.Where(x => x.IsRecurring && !x.IsMeetingValid() && !AllowTentativeMeeting(endpoint)))
                {
                    meeting.IsRecurring = false;
                    meeting.Deleted = true;
                    meeting.UniqueIdToDelete = meeting.NativeID;
                }

                var singleOccurrences = meetings.Where(x => !x.IsRecurring).ToList();
                var recurrences = meetings.Where(x => x.IsRecurring).GroupBy(x => x.cleanGlobalObjectId);

                foreach (Meeting itm in singleOccurrences)
                {
                    var result = HandleMeeting(db, syncGeneration, itm, endpoint, "", "", "", 0, 0);
                    foreach (var m in result.updatedMeetings)
                    {
                        rval.updatedMeetings.AddOrReplace(m, ScheduledMeeting.IdComparer);
                    }

                    foreach (var m in result.cancelledMeetings)
                    {
                        rval.cancelledMeetings.AddOrReplace(m, ScheduledMeeting.IdComparer);
                    }
                }

                foreach (var recurringOccurrence in recurrences)
                {
                    HandleRecurringMeeting(
                        db,
                        syncGeneration,
                        recurringOccurrence.ToList(),
                        endpoint,
                        out var updatedschedmeetings, out var nonsupportedmeetings, out var updateForceEndpoint, out var cancelledMeetings);
                    foreach (var m in updatedschedmeetings)
                    {
                        rval.updatedMeetings.AddOrReplace(m, ScheduledMeeting.IdComparer);
                    }

                    foreach (var m in cancelledMeetings)
                    {
                        rval.cancelledMeetings.AddOrReplace(m, ScheduledMeeting.IdComparer);
                    }

                    foreach (var tmpMeeting in nonsupportedmeetings)
                    {
                        // AddOrReplace receives the existing entry with the same clean global id
                        // and instance index, or null when there is none.
                        rval.nonSupportedMeetings.AddOrReplace(
                            rval.nonSupportedMeetings.Find(x => x.cleanGlobalObjectId == tmpMeeting.cleanGlobalObjectId && x.RecurringInstanceIndex == tmpMeeting.RecurringInstanceIndex),
                            tmpMeeting);
                    }

                    foreach (var m in updateForceEndpoint)
                    {
                        rval.forceUpdateEndpoints.AddOrReplace(m, Endpoint.AliasComparer);
                    }
                }

                // Any deletion in this calendar makes its endpoint a forced update.
                if (meetings.Any(x => x.Deleted))
                {
                    rval.forceUpdateEndpoints.Add(endpoint);
                }

                // The cookie and the sync start time are saved only after every meeting was
                // handled. An exception before this point skips the save and marks the calendar
                // failed, so the old cookie stays stored.
                EndpointRepository.SaveSyncCookie(syncCookie, endpoint.Alias, syncStartTime);
                endpoint.syncCookie = syncCookie;
                UpdateCalendarStatus(endpoint.Alias, true);
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e, "GetUpdates");
                UpdateCalendarStatus(endpoint.Alias, false, e.Message);
            }
        }

        /// <summary>
        /// Always returns false.
        /// </summary>
        public override bool HandleNonUCMeeting(ScheduledMeeting scheduledMeeting)
        {
            return false;
        }


        /// <summary>
        /// Fetches one event by id from the given calendar. A cancelled event becomes a deletion
        /// marker; anything else is analyzed under that calendar's alias. Errors from the wrapper
        /// are not caught.
        /// </summary>
        private Meeting GetMeetingById(string calendarId, string meetingId)
        {
            var googleEvent = GoogleAPI.GetCalendarEvent(calendarId, meetingId);

            if ((googleEvent.Status.ToLower() == "cancelled"))
            {
                return ( new Meeting(calendarId, true, googleEvent.Id));
                
            }

            return AnalyzeMeeting(googleEvent, calendarId);

        }
        #endregion PUBLIC METHODS

        public static bool numericMode = false;
        public static string numericRule = "";
    }
}
