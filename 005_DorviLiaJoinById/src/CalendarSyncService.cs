/*
 * Polls a set of calendars through a meeting fetcher and turns calendar events that yield a usable
 * meeting ID and URL into provisioning requests. `ExecuteAsync` runs the fetch loop, which fills
 * `_calendarUpdatesQueue`, while a separate task started there drains that queue one update at a
 * time, runs each event body through the matching engine and enqueues new meetings on the
 * provisioning queue. A one-minute timer keeps `_calendarsDict` and `_calendarsList` in step with
 * the configured calendars, and each calendar's sync cookie is carried between fetches and cleared
 * by time rules. The consumer pauses the fetcher whenever either queue reaches its configured
 * maximum.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Metrics;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.Core.Integrations.GraphCalendarFetcher;
using DorviLia.Core.Library.Log.ModernLog;
using System.Collections.Concurrent;

namespace DorviLia.JoinById
{
    public class CalendarSyncService : BackgroundService
    {
        private readonly ILogger<CalendarSyncService> _logger;
        private readonly ProvisioningQueue _provisioningQueue;
        private readonly IGraphCalendarMeetingFetcher _meetingFetcher;
        private readonly IMeetingTracker _meetingTracker;
        private readonly CalendarsToReadFrom _calendarsToReadFrom;
        private readonly JoinByIdMetrics _joinByIdMetrics;
        private readonly CalendarSyncMetrics _calendarSyncMetrics;
        private readonly TimeProvider _timeProvider;

        /// <summary>
        /// Age limit for a full sync; once the last cookie reset is older than this, the cookie is
        /// always cleared.
        /// </summary>
        private TimeSpan _fullSyncWindow;
        /// <summary>
        /// Age after which a full sync is started early, provided the full window has not yet run
        /// out.
        /// </summary>
        private TimeSpan _windowRefreshInterval;
        /// <summary>
        /// Filled by the fetcher in `ExecuteAsync`, drained by the consumer task; its live count
        /// feeds a metrics counter and drives the pause logic.
        /// </summary>
        private readonly ConcurrentQueue<CalendarUpdate<Event>> _calendarUpdatesQueue = new();
        /// <summary>
        /// Keyed by calendar; the stored parameter objects are mutated in place, so
        /// `_calendarsList` sees the same sync cookies.
        /// </summary>
        private readonly ConcurrentDictionary<string, CalendarUpdateParameters> _calendarsDict = new();
        /// <summary>
        /// Replaced as a whole by the timer callback rather than edited, so a list already handed
        /// to the fetcher is not changed under it.
        /// </summary>
        private List<CalendarUpdateParameters> _calendarsList = new();

        /// <summary>
        /// Time each calendar's sync cookie was last reset, used by `ClearSyncCookieIfNeeded`.
        /// </summary>
        private ConcurrentDictionary<string, DateTimeOffset> _calendarsLastFullSync = new();
        private int _provisioningQueueMaxSize;
        private int _calendarUpdateQueueMaxSize;
        /// <summary>
        /// The fetcher's `Paused` flag is the OR of this flag and the next, so each queue can hold
        /// the fetcher back independently.
        /// </summary>
        private bool _pausedDueToProvisioningQueue;
        private bool _pausedDueToCalendarUpdateQueue;

        public int MeetingsFetched => _meetingFetcher.MeetingsFetched;
        public int CompatibleMeetingsFetched => _compatibleMeetingsFetched;

        /// <summary>
        /// When set, `ExecuteAsync` does one fetch pass, drains every queued update and returns.
        /// </summary>
        public bool RunOnlyOnce { get; set; }

        private readonly Engine _engine;
        /// <summary>
        /// Changed with `Interlocked` because the consumer task increments it while other threads
        /// may read `CompatibleMeetingsFetched`.
        /// </summary>
        private int _compatibleMeetingsFetched = 0;
        /// <summary>
        /// Created in `ExecuteAsync`, so it is still null if the service never started.
        /// </summary>
        private ITimer? _checkCalendarListTimer;

        public CalendarSyncService(
            JoinByIdConfig config,
            IGraphCalendarMeetingFetcher meetingFetcher,
            IMeetingTracker meetingTracker,
            Engine engine,
            ProvisioningQueue provisioningQueue,
            CalendarsToReadFrom calendarsToReadFrom,
            JoinByIdMetrics joinByIdMetrics,
            CalendarSyncMetrics calendarSyncMetrics,
            TimeProvider timeProvider,
            ILogger<CalendarSyncService> logger)
        {
            _logger = logger;
            _engine = engine;
            _provisioningQueue = provisioningQueue;
            _calendarsToReadFrom = calendarsToReadFrom;
            _joinByIdMetrics = joinByIdMetrics;
            _calendarSyncMetrics = calendarSyncMetrics;
            _timeProvider = timeProvider;

            // Both windows come from hour values in config and are compared against the
            // `TimeProvider` clock in `ClearSyncCookieIfNeeded`.
            _fullSyncWindow = TimeSpan.FromHours(config.CalendarSyncWindowSizeHours);
            _windowRefreshInterval = TimeSpan.FromHours(config.CalendarSyncWindowRefreshIntervalHours);

            _meetingFetcher = meetingFetcher;
            _meetingTracker = meetingTracker;

            _provisioningQueueMaxSize = config.ProvisioningQueueMaxSize;
            _calendarUpdateQueueMaxSize = config.CalendarUpdateQueueMaxSize;

            // Hang detection runs for the life of the object and is stopped in `Dispose`.
            _engine.StartHangDetection();

            // The callback reads the queue count each time the counter is observed, not a
            // snapshot.
            Metrics.InitializeCalendarUpdatesQueueSizeCounter(() => _calendarUpdatesQueue.Count);
        }

        public override void Dispose()
        {
            base.Dispose();
            _checkCalendarListTimer?.Dispose();
            _engine?.StopHangDetection();
        }

        /// <summary>
        /// Timer callback; also called once directly at start-up. It rebuilds state only when the
        /// configured set differs from the current keys. Example: keys {a,b}, config {b,c} gives
        /// added [c], removed [a].
        /// </summary>
        private void CheckIfCalendarsToReadFromIsChanged(object? state)
        {
            try
            {
                if (!_calendarsToReadFrom.Calendars.ToHashSet().SetEquals(_calendarsDict.Keys))
                {
                    // Keys are copied before the dictionary is changed, so both diffs are computed
                    // against the same snapshot.
                    var prevKeys = _calendarsDict.Keys.ToList();

                    var added = _calendarsToReadFrom.Calendars.Except(prevKeys).ToList();
                    var removed = prevKeys.Except(_calendarsToReadFrom.Calendars).ToList();

                    _logger.JalviviaInformation($"Calendar list has changed. Added: {added.Count}, Removed: {removed.Count}");

                    foreach (var calendar in removed)
                    {
                        _calendarsDict.Remove(calendar, out _);
                    }
                    foreach (var calendar in added)
                    {
                        // A new calendar starts with no sync cookie, the same state
                        // `ClearSyncCookieIfNeeded` produces when it forces a full sync.
                        _calendarsDict.TryAdd(calendar, new CalendarUpdateParameters { Calendar = calendar, SyncCookie = null });
                    }

                    // Fresh list built from the dictionary's shared parameter objects; the fetch
                    // loop picks it up on its next iteration.
                    _calendarsList = _calendarsDict.Values.ToList();
                }
            }
            catch (Exception ex)
            {
                // Errors are caught here so a failure in the timer callback only logs and the next
                // tick retries.
                _logger.JalviviaError(ex, "Failed to check if calendars list is changed. " + ex.Message);
            }
        }

        private void ClearSyncCookieIfNeeded(CalendarUpdateParameters calendarParameters)
        {
            // The first time a calendar is seen, only the clock is started and the cookie is left
            // alone.
            if (!_calendarsLastFullSync.TryGetValue(calendarParameters.Calendar, out DateTimeOffset lastFullSyncTime))
            {
                _calendarsLastFullSync[calendarParameters.Calendar] = _timeProvider.GetUtcNow();
                return;
            }

            // Forced reset: no cookie, or the full window has expired. With an empty cookie this
            // is true on every call, so the clock is restarted each time.
            var haveToStartNewFullSync = string.IsNullOrEmpty(calendarParameters.SyncCookie) || (lastFullSyncTime.Add(_fullSyncWindow) < _timeProvider.GetUtcNow());

            // Early reset inside the window. Example: window 24h, refresh 12h: 13h after the last
            // reset only this is true; at 25h only the forced case is.
            var shouldStartNewFullSync = (lastFullSyncTime.Add(_windowRefreshInterval) < _timeProvider.GetUtcNow())
                               && (lastFullSyncTime.Add(_fullSyncWindow) > _timeProvider.GetUtcNow());

            if (haveToStartNewFullSync || shouldStartNewFullSync)
            {
                calendarParameters.SyncCookie = null;
                // Restarting the clock here is what keeps the early reset from firing again until
                // another refresh interval has passed.
                _calendarsLastFullSync[calendarParameters.Calendar] = _timeProvider.GetUtcNow();
                if (shouldStartNewFullSync) // only for debug
                {
                    _logger.JalviviaDebug("Clearing sync cookie for " + calendarParameters.Calendar);
                }
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Called synchronously before the timer exists, so the first fetch already has a
            // calendar list.
            CheckIfCalendarsToReadFromIsChanged(null);
            _logger.JalviviaInformation($"Starting with {_calendarsList.Count} calendars");

            // The first timer check comes one minute after start, then every minute.
            _checkCalendarListTimer = _timeProvider.CreateTimer(CheckIfCalendarsToReadFromIsChanged, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));

            // Yields so the rest of start-up runs asynchronously rather than inside the caller's
            // synchronous start.
            await Task.Yield(); // This is required in order to run the unit integration test

            // A linked source lets `RunOnlyOnce` stop the consumer task without cancelling the
            // host's token.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            var pushToProvisioningQueueTask = Task.Run(() => ProcessCalendarUpdatesAndQueueProvisioning(cts.Token));

            // This is used to check for building automatically queries where the Exchange part
            // is hammered much more frequently than our 5-second per calendar target.
            int iterations = 0;
            // Running totals for the average fetch time in the debug log; they cover all
            // iterations since start.
            TimeSpan totalTime = TimeSpan.Zero;

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var start = _timeProvider.GetTimestamp();
                    _calendarSyncMetrics.StartNewIteration(CalendarSyncApplication.JoinById, _calendarsList.Count);

                    // The fetcher receives the current list and writes its results into the shared
                    // queue consumed by the background task.
                    await _meetingFetcher.GetUpdatedMeetings(_calendarsList, _calendarUpdatesQueue, stoppingToken);

                    var elapsedTime = _timeProvider.GetElapsedTime(start);
                    Metrics.AllCalendarsSyncTimeSec.Record(elapsedTime.TotalSeconds);

                    iterations++;
                    totalTime += elapsedTime;
                    var avgTime = totalTime / iterations;
                    _logger.JalviviaDebug($"GetUpdatedMeetings took {elapsedTime}, avg {avgTime}");

                    if (RunOnlyOnce)
                    {
                        // Stops the consumer and waits for it, then drains what is left with no
                        // token so every fetched update is still processed.
                        cts.Cancel();
                        await pushToProvisioningQueueTask;
                        await ProcessCalendarUpdatesUntilQueueEmpty(CancellationToken.None);
                        break;
                    }

                    // The iteration is not finished until the consumer has emptied the queue, so
                    // its metrics include every update from this pass.
                    while (!stoppingToken.IsCancellationRequested && _calendarUpdatesQueue.Count > 0)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken).IgnoreExceptions();
                    }

                    _calendarSyncMetrics.FinishCurrentIteration();

                    // When fetching per calendar the time per iteration will be ~2-3 seconds, we hammer the
                    // Exchange server this way so this makes sure it is at least 5 between each refresh
                    if (_timeProvider.GetElapsedTime(start) < TimeSpan.FromSeconds(5))
                    {
                        // Waits a full 5 seconds, not the remainder: an iteration of 3s is
                        // followed by a 5s delay, giving 8s between fetch starts.
                        await Task.Delay(TimeSpan.FromSeconds(5), _timeProvider, stoppingToken).IgnoreExceptions();
                    }
                }
                catch (Exception error)
                {
                    _logger.JalviviaError(error, "Failed in CalendarSyncService. " + error.Message);
                    // The delay keeps a persistent error from spinning the loop.
                    await Task.Delay(TimeSpan.FromSeconds(5), _timeProvider, stoppingToken).IgnoreExceptions(); // avoid infinite looping on errors
                }
            }
        }

        /// <summary>
        /// A match is usable only with a primary result carrying both a URL and an ID, and a
        /// meeting type that `ConnectMeetingTypeIdentifier` reports as supported; a null
        /// `matchingResult` is covered by the null-conditional check.
        /// </summary>
        private bool CanBeProvisioned(MatchingResult matchingResult)
        {
            if (matchingResult?.MatchingResults_primary is null)
            {
                return false;
            }

            if (string.IsNullOrEmpty(matchingResult.MatchingResults_primary.MeetingUrl))
            {
                return false;
            }

            if (string.IsNullOrEmpty(matchingResult.MatchingResults_primary.MeetingId))
            {
                return false;
            }

            return ConnectMeetingTypeIdentifier.IsSupportedByConnect(matchingResult.SelectedBasicMeetingType);
        }

        /// <summary>
        /// The tracker filters meetings already handled; the meeting is recorded only after it has
        /// been enqueued.
        /// </summary>
        private void AddToProvisioningQueueIfNeeded(Event ev, MatchingResult matchingResult)
        {
            if (_meetingTracker.MeetingIsAlreadySeen(ev, matchingResult))
            {
                return;
            }

            // The null-forgiving access relies on the caller having passed `CanBeProvisioned`
            // first.
            var meetingToProvision = new MeetingToProvision
            {
                StartTime = ev.Start.ToDateTime(),
                MeetingId = matchingResult.MatchingResults_primary!.MeetingId,
                MeetingPassword = matchingResult.MatchingResults_primary.MeetingPassword,
                MeetingUrl = matchingResult.MatchingResults_primary.MeetingUrl,
                MeetingType = ConnectMeetingTypeIdentifier.FromBasicMeetingType(matchingResult.SelectedBasicMeetingType)
            };
            _provisioningQueue.Enqueue(meetingToProvision);
            _meetingTracker.Add(ev, matchingResult);
        }

        private void UpdateMeetingFetcherPaused()
        {
            _meetingFetcher.Paused = _pausedDueToProvisioningQueue || _pausedDueToCalendarUpdateQueue;
        }

        /// <summary>
        /// Blocks the consumer loop, polling once per second, while the provisioning queue is at or
        /// above its maximum; because no updates are drained meanwhile, the fetcher stays paused.
        /// </summary>
        private async Task PauseIfProvisioningQueueIsFull(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested && _provisioningQueue.Count >= _provisioningQueueMaxSize)
            {
                if (!_pausedDueToProvisioningQueue)
                {
                    _logger.JalviviaDebug($"Pausing meeting fetcher because provisioning queue is full ({_provisioningQueue.Count} / {_provisioningQueueMaxSize})");
                    _pausedDueToProvisioningQueue = true;
                    UpdateMeetingFetcherPaused();
                }
                await Task.Delay(TimeSpan.FromSeconds(1), _timeProvider, cancellationToken).IgnoreExceptions();
            }

            // The fetcher is unpaused only when the wait ended because space freed up, not because
            // of cancellation.
            if (_pausedDueToProvisioningQueue && !cancellationToken.IsCancellationRequested)
            {
                _logger.JalviviaDebug($"Unpausing meeting fetcher because provisioning queue is no longer full full ({_provisioningQueue.Count} / {_provisioningQueueMaxSize})");
                _pausedDueToProvisioningQueue = false;
                UpdateMeetingFetcherPaused();
            }
        }

        /// <summary>
        /// Checked after every consumer step, including steps where the queue was empty, so the
        /// fetcher is unpaused as soon as the count drops below the maximum.
        /// </summary>
        private void PauseMeetingFetcherIfCalendarUpdateQueueIsFull()
        {
            if (_calendarUpdatesQueue.Count >= _calendarUpdateQueueMaxSize)
            {
                if (!_pausedDueToCalendarUpdateQueue)
                {
                    _pausedDueToCalendarUpdateQueue = true;
                    UpdateMeetingFetcherPaused();
                    _logger.JalviviaDebug($"Pausing meeting fetcher because calendar updates queue is full ({_calendarUpdatesQueue.Count} / {_calendarUpdateQueueMaxSize})");
                }
            }
            else
            {
                if (_pausedDueToCalendarUpdateQueue)
                {
                    _logger.JalviviaDebug($"Unpausing meeting fetcher because calendar updates queue is no longer full full ({_calendarUpdatesQueue.Count} / {_calendarUpdateQueueMaxSize})");
                    _pausedDueToCalendarUpdateQueue = false;
                    UpdateMeetingFetcherPaused();
                }
            }
        }
        
        /// <summary>
        /// Runs as the single consumer of `_calendarUpdatesQueue` until the linked token is
        /// cancelled.
        /// </summary>
        private async Task ProcessCalendarUpdatesAndQueueProvisioning(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var processed = await ProcessNextCalendarUpdateInQueue(cancellationToken);

                    if (!processed)
                    {
                        // Short sleep only when nothing was processed, so a backlog is drained
                        // without delay.
                        await Task.Delay(TimeSpan.FromMilliseconds(100), _timeProvider, cancellationToken).IgnoreExceptions();
                    }
                }
                catch (Exception error)
                {
                    // A failure is logged and the loop continues with the next update.
                    _logger.JalviviaError(error, "Failed when processing calendar updates. " + error.Message);
                }
            }
        }

        /// <summary>
        /// Returns true if an update was taken from the queue. The update is peeked, not dequeued,
        /// so it still counts in the queue while it is handled and `ExecuteAsync`'s wait for an
        /// empty queue cannot end early; this relies on there being only one consumer at a time.
        /// </summary>
        private async Task<bool> ProcessNextCalendarUpdateInQueue(CancellationToken cancellationToken)
        {
            bool processed = false;
            if (_calendarUpdatesQueue.TryPeek(out var calendarUpdate))
            {
                try
                {
                    processed = true;
                    Metrics.MeetingUpdates.Add(calendarUpdate.CalendarMeetings.Count);
                    // Per-iteration counters: one processed calendar plus either an API error or a
                    // success.
                    _calendarSyncMetrics.UpdateCurrentIteration(x =>
                    {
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

                    _joinByIdMetrics.UpdateCalendarSyncStatus(calendarUpdate.Calendar, !calendarUpdate.HasError, calendarUpdate.ErrorMessage);

                    if (_calendarsDict.TryGetValue(calendarUpdate.Calendar, out var calendarParameters))
                    {
                        // The update's cookie is adopted when none is stored or when the update
                        // brought meetings; `ClearSyncCookieIfNeeded` may then discard it again.
                        if (string.IsNullOrEmpty(calendarParameters.SyncCookie) || calendarUpdate.CalendarMeetings.Any())
                        {
                            // This probably means a new sync cycle is starting, if there are any meetings in the list
                            calendarParameters.SyncCookie = calendarUpdate.SyncCookie;
                        }

                        ClearSyncCookieIfNeeded(calendarParameters);
                    }

                    foreach (var ev in calendarUpdate.CalendarMeetings)
                    {
                        // The "@removed" marker in `AdditionalData` is Microsoft Graph's
                        // delta-query tombstone; such entries carry no meeting to provision.
                        if (ev.AdditionalData.ContainsKey("@removed"))
                        {
                            // the event is a tombstone, the meeting has been removed from the calendar
                            continue;
                        }
                        if (ev.IsCancelled == true)
                        {
                            // the event is for a meeting that has been cancelled
                            continue;
                        }
                        // Events without body text cannot be matched, so they are skipped.
                        if (string.IsNullOrEmpty(ev.Body?.Content))
                        {
                            continue;
                        }

                        var t0 = _timeProvider.GetTimestamp();
                        // Only the event body is matched; timing is recorded for every matched
                        // event, whether or not it turns out usable.
                        var matchingResult = _engine.Match_fromSinglebody(ev.Body.Content);
                        Metrics.MatchingEngineTimeSec.Record(_timeProvider.GetElapsedTime(t0).TotalSeconds);

                        if (CanBeProvisioned(matchingResult))
                        {
                            Interlocked.Increment(ref _compatibleMeetingsFetched);
                            _calendarSyncMetrics.UpdateCurrentIteration(x => x.ProcessedMeetings++);
                            // `CalendarSyncTime` from the update is passed along with the meeting
                            // ID when it is first seen.
                            _joinByIdMetrics.MaybeSampleMeetingIdFirstSeen(matchingResult.MatchingResults_primary.MeetingId, calendarUpdate.CalendarSyncTime);
                            AddToProvisioningQueueIfNeeded(ev, matchingResult);
                        }
                    }
                }
                finally
                {
                    // Dequeued in `finally`, so an update that throws is dropped rather than
                    // retried forever.
                    _calendarUpdatesQueue.TryDequeue(out _);
                }
            }

            PauseMeetingFetcherIfCalendarUpdateQueueIsFull();
            // May hold this call until the provisioning queue has space, which delays the return
            // value.
            await PauseIfProvisioningQueueIsFull(cancellationToken);

            return processed;
        }

        /// <summary>
        /// Processes back to back with no sleep; used by `RunOnlyOnce` only after the consumer task
        /// has finished, so it is then the only consumer.
        /// </summary>
        private async Task ProcessCalendarUpdatesUntilQueueEmpty(CancellationToken cancellationToken)
        {
            while (!_calendarUpdatesQueue.IsEmpty)
            {
                await ProcessNextCalendarUpdateInQueue(cancellationToken);
            }
        }        
    }
}
