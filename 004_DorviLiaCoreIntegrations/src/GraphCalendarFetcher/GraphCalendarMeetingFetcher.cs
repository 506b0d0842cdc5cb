/*
 * Fetches calendar-view delta updates for many user calendars from Microsoft Graph using JSON
 * batch requests, and pushes per-calendar results onto a shared concurrent queue.
 * GetUpdatedMeetings either walks the calendar list sequentially in _batchSize slices, or splits
 * it into chunks that several parallel workers dequeue from one queue. Each batch POST runs
 * through a Polly retry policy. Next-page links are then followed in further batches until no
 * calendar has more pages. Errors, expired cookies and new sync cookies are recorded on each
 * calendar's CalendarUpdate, while Paused lets a consumer throttle fetching and MeetingsFetched
 * keeps an atomic running total.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Graph.Users.Item.CalendarView.Delta;
using Microsoft.Kiota.Abstractions;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Core.Integrations.GraphCalendarFetcher
{
    /// <summary>
    /// Instance state is shared by all parallel workers, so only MeetingsFetched (via Interlocked)
    /// and Paused are written during a fetch.
    /// </summary>
    public class GraphCalendarMeetingFetcher : IGraphCalendarMeetingFetcher
    {
        private readonly ILogger<GraphCalendarMeetingFetcher> _logger;
        private readonly GraphServiceClient _client;
        /// <summary>
        /// Calendars per Graph batch request; the constructor rejects values above 20, the Graph
        /// JSON batch step limit.
        /// </summary>
        private readonly int _batchSize;
        /// <summary>
        /// Number of workers started by Parallel.For when the calendar list spans more than one
        /// batch.
        /// </summary>
        private readonly int _numConcurrentBatches;
        /// <summary>
        /// Events whose body content string length exceeds this are dropped before being queued.
        /// </summary>
        private readonly int _maxMeetingBodySizeBytes;
        private AsyncRetryPolicy _asyncRetryPolicy;
        /// <summary>
        /// Total events enqueued so far, incremented with Interlocked.Add from concurrent workers.
        /// </summary>
        private int _meetingsFetched;
        public int MeetingsFetched => _meetingsFetched;
        /// <summary>
        /// Polled once a second by WaitIfPaused; setting it stops new batches from starting until
        /// it is cleared or cancellation is requested.
        /// </summary>
        public bool Paused { get; set; }

        /// <summary>
        /// Width of the calendar view for a full sync: from now (UTC) to one day later.
        /// </summary>
        private readonly TimeSpan _fullSyncWindow = TimeSpan.FromDays(1);
        /// <summary>
        /// $select list used only for the initial full-sync request; delta and next links carry
        /// their own query.
        /// </summary>
        private string[] _propertiesToFetch = ["id", "subject", "start", "body", "responseStatus", "isCancelled"];

        /// <summary>
        /// With 3 retries and a fixed 2 second delay, a batch POST is attempted at most four times.
        /// </summary>
        protected static int _numRetries = 3;
        protected static TimeSpan _retryDelay = TimeSpan.FromSeconds(2);

        public GraphCalendarMeetingFetcher (MicrosoftGraphApiClient microsoftGraphApiClient, GraphCalendarMeetingFetcherOptions options, ILogger<GraphCalendarMeetingFetcher> logger)
        {
            _logger = logger;
            _numConcurrentBatches = options.ConcurrentBatches;
            _batchSize = options.BatchSize;
            _maxMeetingBodySizeBytes = options.MaxMeetingBodySizeBytes;
            if (_batchSize > 20) throw new ArgumentOutOfRangeException();

            _client = microsoftGraphApiClient.Client;
            InitRetryPolicy();
        }

        private void InitRetryPolicy()
        {
            // Cancellation and errors whose message mentions ErrorItemNotFound fail immediately;
            // every other exception is retried.
            _asyncRetryPolicy = Policy.Handle<Exception>(x => x is not OperationCanceledException && !x.Message.Contains("ErrorItemNotFound")).WaitAndRetryAsync(_numRetries, _ => _retryDelay, onRetry: OnRetry);
        }

        private void OnRetry(Exception ex, TimeSpan delay, int attempt, Context context)
        {
            _logger.JalviviaWarning($"Will retry in {delay}. Retry attempt {attempt}. Exception: {ex.Message}");
        }

        /// <summary>
        /// Distributes fixed-size slices round-robin over numChunks lists, e.g. 60 calendars,
        /// _batchSize 20, numChunks 2 gives slices 0 and 2 to chunk 0 (40 items) and slice 1 to
        /// chunk 1.
        /// </summary>
        internal List<List<CalendarUpdateParameters>> SplitIntoBatchableChunks(List<CalendarUpdateParameters> calendars, int numChunks)
        {
            var chunks = new List<List<CalendarUpdateParameters>>(numChunks);
            for (var idx = 0; idx < numChunks; idx++)
            {
                chunks.Add(new List<CalendarUpdateParameters>());
            }

            var currentChunk = 0;
            for (var idx = 0; idx < calendars.Count; idx += _batchSize)
            {
                chunks.ElementAt(currentChunk).AddRange(calendars.Skip(idx).Take(_batchSize));
                currentChunk = (currentChunk + 1) % numChunks;
            }

            return chunks;
        }

        internal List<List<CalendarUpdateParameters>> SplitIntoBatches(List<CalendarUpdateParameters> calendars)
        {
            // Rounds up so every slice gets its own chunk, e.g. 45 calendars with _batchSize 20
            // gives 3 chunks of 20, 20 and 5, each within the 20-step limit.
            var numChunks = (int)Math.Ceiling(calendars.Count / (double)_batchSize);
            return SplitIntoBatchableChunks(calendars, numChunks);
        }

        /// <summary>
        /// Blocks in one-second steps while Paused is set, returning early once cancellation is
        /// requested.
        /// </summary>
        private async Task WaitIfPaused(CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();
            bool waited = false;
            while (Paused && cancellationToken.IsCancellationRequested == false)
            {
                if (!waited)
                {
                    waited = true;
                    _logger.JalviviaDebug("Waiting before fetching more meetings because queue is full");
                }
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).IgnoreExceptions();
            }

            // Logs the wait time only when it really waited and ended because Paused was cleared,
            // not when cancelled.
            if (waited && !Paused)
            {
                _logger.JalviviaDebug($"Waited {sw.Elapsed} before fetching more meetings because queue was full");
            }
        }

        /// <summary>
        /// Sequential path: processes the list one _batchSize slice at a time, checking pause and
        /// cancellation before each batch.
        /// </summary>
        private async Task GetUpdatesBatchToQueue(List<CalendarUpdateParameters> calendars,
            ConcurrentQueue<CalendarUpdate<Event>> calendarUpdatesQueue, CancellationToken cancellationToken)
        {
            for (var idx = 0; idx < calendars.Count; idx += _batchSize)
            {
                await WaitIfPaused(cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                var calendarsBatch = calendars.Skip(idx).Take(_batchSize).ToList();
                var calendarUpdatesBatch = await GetUpdatesBatchAsync(calendarsBatch, cancellationToken);

                foreach (var calendarUpdate in calendarUpdatesBatch)
                {
                    calendarUpdatesQueue.Enqueue(calendarUpdate);
                    // Counts events per calendar update, so MeetingsFetched reflects meetings, not
                    // calendars.
                    Interlocked.Add(ref _meetingsFetched, calendarUpdate.CalendarMeetings.Count);
                }
            }
        }

        /// <summary>
        /// Worker loop for the parallel path; workers share calendarsQueue, so each chunk is
        /// fetched by exactly one worker, and the loop ends once the queue is empty.
        /// </summary>
        private async Task GetUpdatesBatchToQueue(ConcurrentQueue<List<CalendarUpdateParameters>> calendarsQueue, ConcurrentQueue<CalendarUpdate<Event>> calendarUpdatesQueue, CancellationToken cancellationToken)
        {
            while (calendarsQueue.TryDequeue(out var calendarsBatch))
            {
                // Throwing here escapes the worker and, through Parallel.For, the whole
                // GetUpdatedMeetings call.
                if (calendarsBatch.Count > 20)
                {
                    throw new Exception("Can handle at most 20 calendars in one batch");
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                var calendarUpdatesBatch = await GetUpdatesBatchAsync(calendarsBatch, cancellationToken);

                foreach (var calendarUpdate in calendarUpdatesBatch)
                {
                    calendarUpdatesQueue.Enqueue(calendarUpdate);
                    Interlocked.Add(ref _meetingsFetched, calendarUpdate.CalendarMeetings.Count);
                }

                // Unlike the sequential path, the pause check comes after each batch, so a worker
                // may start one batch before noticing Paused.
                await WaitIfPaused(cancellationToken);
            }
        }

        /// <summary>
        /// Sends one delta request per calendar in a single batch, then keeps sending follow-up
        /// batches for calendars that returned a next link. Results are merged per calendar. A
        /// failure of the batch as a whole marks every calendar with no entry yet.
        /// </summary>
        private async Task<List<CalendarUpdate<Event>>> GetUpdatesBatchAsync(List<CalendarUpdateParameters> calendars, CancellationToken cancellationToken)
        {
            if (calendars.Count > 20)
            {
                throw new Exception("Can handle at most 20 calendars in one batch");
            }

            // calendarUpdates is keyed by calendar, nextPageLinks maps calendar to its next-page
            // URL, and requestIds maps batch step id back to calendar.
            var calendarUpdates = new Dictionary<string, CalendarUpdate<Event>>();
            var nextPageLinks = new Dictionary<string, string>();
            var requestIds = new Dictionary<string, string>();
            BatchRequestContentCollection batchRequest;
            try
            {
                batchRequest = new BatchRequestContentCollection(_client, 20);
                foreach (var calendarParams in calendars)
                {
                    var requestInfo = GetCalendarViewDeltaRequest(calendarParams);
                    var requestStepId = await batchRequest.AddBatchRequestStepAsync(requestInfo);
                    // Results are keyed by calendar, so the same calendar listed twice in the
                    // input shares one CalendarUpdate.
                    requestIds.Add(requestStepId, calendarParams.Calendar);
                }

                _logger.JalviviaDebug($"Getting batch updates for {string.Join(", ", calendars.Select(x => x.Calendar))}");
                // The retry wraps only the POST, so a retry re-sends the whole batch.
                var batchResponse = await _asyncRetryPolicy.ExecuteAsync(_ => _client.Batch.PostAsync(batchRequest, cancellationToken), cancellationToken);
                var batchResponseStatusCodes = await batchResponse.GetResponsesStatusCodesAsync();
                _logger.JalviviaDebug($"Batch response had {batchResponseStatusCodes.Count} items");
                await HandleGetUpdatesBatchResponse(batchResponse, calendarUpdates, requestIds, nextPageLinks);

                // Fetch calendars with pagination
                while (nextPageLinks.Any())
                {
                    // Step ids belong to a single batch, so the map is rebuilt for each pagination
                    // round.
                    requestIds.Clear();
                    batchRequest = new BatchRequestContentCollection(_client, 20);
                    foreach (var next in nextPageLinks)
                    {
                        // The next link is a complete URL and is used as-is instead of rebuilding
                        // query parameters.
                        var paginationRequest = new DeltaRequestBuilder(next.Value, _client.RequestAdapter).ToGetRequestInformation();
                        var requestStepId = await batchRequest.AddBatchRequestStepAsync(paginationRequest);
                        requestIds.Add(requestStepId, next.Key);
                    }

                    _logger.JalviviaDebug($"Getting new batch with next page for {nextPageLinks.Count} calendars");
                    // Cleared after the requests are built so HandleGetUpdatesBatchResponse can
                    // refill it with this round's links; the loop ends when no calendar returns
                    // another page.
                    nextPageLinks.Clear();
                    batchResponse = await _asyncRetryPolicy.ExecuteAsync(_ => _client.Batch.PostAsync(batchRequest, cancellationToken), cancellationToken);
                    batchResponseStatusCodes = await batchResponse.GetResponsesStatusCodesAsync();
                    _logger.JalviviaDebug($"Batch response had {batchResponseStatusCodes.Count} items");
                    await HandleGetUpdatesBatchResponse(batchResponse, calendarUpdates, requestIds, nextPageLinks);
                }

                // A calendar that finished without error but whose last page carried no delta link
                // is flagged, so it is not treated as successfully synced.
                foreach (var calendarUpdate in calendarUpdates.Values.Where(x => x.HasError == false && string.IsNullOrEmpty(x.SyncCookie)))
                {
                    calendarUpdate.ErrorMessage = "Did not get a new sync cookie?";
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Reached for failures of the batch as a whole (POST, status read, or response
                // handling), not for single-step errors, which are caught inside
                // HandleGetUpdatesBatchResponse.
                string errorMessage;
                if (ServerReturnedInvalidJson(ex))
                {
                    errorMessage = "Unable to deserialize batch response, server returned invalid json";
                    _logger.JalviviaDebug(errorMessage);
                }
                else
                {
                    errorMessage = "Error when sending batch. " + ex.Message;
                    _logger.JalviviaError(ex, errorMessage);
                }

                // Calendars already in calendarUpdates keep whatever events or errors they had;
                // only missing ones get the batch-level error.
                foreach (var calendarParams in calendars)
                {
                    if (!calendarUpdates.ContainsKey(calendarParams.Calendar))
                    {
                        var update = new CalendarUpdate<Event>(calendarParams.Calendar)
                        {
                            ErrorMessage = errorMessage
                        };
                        calendarUpdates.Add(calendarParams.Calendar, update);
                    }
                }
            }
            // After cancellation this returns whatever was collected before the
            // OperationCanceledException, possibly partial.
            return calendarUpdates.Values.ToList();
        }

        /// <summary>
        /// Recognises the invalid-JSON case only by an exact exception message match.
        /// </summary>
        private bool ServerReturnedInvalidJson(Exception ex)
        {
            if (ex.Message == "Unable to deserialize content.")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A stored cookie is the previous delta link URL; without a usable one, a fresh
        /// calendar-view delta over the full-sync window is requested.
        /// </summary>
        private RequestInformation GetCalendarViewDeltaRequest(CalendarUpdateParameters calendarParams)
        {
            if (IsValidGraphSyncCookie(calendarParams.SyncCookie) == false)
            {
                return _client.Users[calendarParams.Calendar].CalendarView.Delta.ToGetRequestInformation(x =>
                {
                    // Dates use the round-trip "O" format, an ISO 8601 string with UTC offset.
                    x.QueryParameters.StartDateTime = DateTime.UtcNow.ToString("O");
                    x.QueryParameters.EndDateTime = DateTime.UtcNow.Add(_fullSyncWindow).ToString("O");
                    x.QueryParameters.Select = _propertiesToFetch;
                });
            }

            return new DeltaRequestBuilder(calendarParams.SyncCookie, _client.RequestAdapter).ToGetRequestInformation();
        }

        /// <summary>
        /// Only an https URL counts as a cookie, so any other stored value triggers a full sync.
        /// </summary>
        private bool IsValidGraphSyncCookie(string syncCookie)
        {
            if (string.IsNullOrEmpty(syncCookie)) return false;

            if (syncCookie.StartsWith("https://") == false) return false;

            return true;
        }

        /// <summary>
        /// Reads each batch step's status, appends returned events to that calendar's update, and
        /// either queues a next-page link or stores the final delta link as the new SyncCookie.
        /// </summary>
        private async Task HandleGetUpdatesBatchResponse(BatchResponseContentCollection batchResponse,
            Dictionary<string, CalendarUpdate<Event>> calendarUpdates, Dictionary<string, string> requestIds, Dictionary<string, string> nextPageLinks)
        {
            var responses = await batchResponse.GetResponsesStatusCodesAsync();
            foreach (var response in responses)
            {
                var requestId = response.Key;
                var statusCode = response.Value;

                // A step id missing from requestIds throws outside the per-step try, so the whole
                // batch falls to the caller's catch.
                var calendarKey = requestIds[requestId];
                if (!calendarUpdates.ContainsKey(calendarKey))
                {
                    // The entry is reused across pagination rounds, so events from every page
                    // accumulate on it.
                    calendarUpdates.Add(calendarKey, new CalendarUpdate<Event>(calendarKey));
                }
                var calendar = calendarUpdates[calendarKey];
                try
                {
                    if (statusCode == System.Net.HttpStatusCode.Gone)
                    {
                        _logger.JalviviaWarning($"Expired sync cookie for {calendarKey}");
                        calendar.SyncCookieExpired = true;
                        // An expired cookie yields no events and no new SyncCookie for this
                        // calendar.
                        continue;
                    }
                    // A ServiceException from this call is handled below, giving a per-calendar
                    // error instead of failing the batch.
                    var eventCollection = await batchResponse.GetResponseByIdAsync<EventCollectionResponse>(requestId);
                    if (eventCollection.Value != null)
                    {
                        // Events with a null body or body content evaluate to a null comparison,
                        // which is false, so they are kept.
                        var meetingsWithHugeBody = eventCollection.Value.Where(x => x.Body?.Content?.Length > _maxMeetingBodySizeBytes).ToList();
                        if (meetingsWithHugeBody.Any())
                        {
                            _logger.JalviviaWarning($"Ignoring {meetingsWithHugeBody.Count} meetings on calendar {calendarKey} with too big body");
                            eventCollection.Value.RemoveAll(x => meetingsWithHugeBody.Contains(x));
                        }
                        calendar.CalendarMeetings.AddRange(eventCollection.Value);
                    }

                    eventCollection.AdditionalData.TryGetValue("@odata.deltaLink", out var deltaLink);
                    var nextLink = (string) eventCollection.OdataNextLink;
                    // The next link takes precedence, so the delta link is stored only from the
                    // last page. Adding a calendar twice in one round throws and lands in the
                    // generic catch.
                    if (!string.IsNullOrEmpty(nextLink))
                    {
                        nextPageLinks.Add(calendarKey, nextLink);
                    }
                    else if (!string.IsNullOrEmpty(deltaLink?.ToString()))
                    {
                        calendar.SyncCookie = deltaLink.ToString();
                    }
                }
                catch (ServiceException ex)
                {
                    try
                    {
                        // Parses the raw error body with Newtonsoft to get Graph's error code and
                        // message.
                        var odataError = JsonConvert.DeserializeObject<ODataError>(ex.RawResponseBody);
                        calendar.ErrorCode = odataError?.Error?.Code;
                        // Falls back from the inner error message to the outer message to the
                        // exception text, skipping empty strings.
                        calendar.ErrorMessage = odataError?.Error?.Message?.NullIfEmpty() ?? odataError?.Message?.NullIfEmpty() ?? ex.Message;
                        // If the reflection lookup throws, the catch below replaces the whole
                        // message with the exception text.
                        var diagInfo = GetDiagnosticHeaders(batchResponse, requestId);
                        if (!string.IsNullOrEmpty(diagInfo))
                        {
                            calendar.ErrorMessage += " Headers: " + diagInfo;
                        }
                        _logger.JalviviaError($"Request failed for {calendarKey}. {calendar.ErrorCode} {calendar.ErrorMessage}");
                    }
                    catch(Exception ex2)
                    {
                        // Keeps the original service error text when the error body could not be
                        // parsed.
                        calendar.ErrorMessage = ex.Message;
                        _logger.JalviviaError(ex2, $"Error when handling ServiceException for {calendarKey}. " + ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    calendar.ErrorMessage = ex.Message;
                    _logger.JalviviaError(ex, $"Error when handling response for {calendarKey}. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Uses reflection on non-public members of the SDK batch types to reach the raw HTTP
        /// response for a step, returning null if either lookup yields nothing.
        /// </summary>
        private string GetDiagnosticHeaders(BatchResponseContentCollection batchResponse, string requestId)
        {
            var bc = batchResponse.GetType().GetMethod("GetBatchResponseContaining", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(batchResponse, new object[] { requestId }) as BatchResponseContent;
            if (bc == null)
            {
                return null;
            }

            var message = bc.GetType().GetField("batchResponseMessage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .GetValue(bc) as HttpResponseMessage;
            if (message == null)
            {
                return null;
            }

            message.Headers.TryGetValues("Date", out var date);
            message.Headers.TryGetValues("request-id", out var reqId);
            message.Headers.TryGetValues("client-request-id", out var clientReqId);
            // Produces text like "Date: …, request-id: …, client-request-id: …", with blanks for
            // missing headers.
            return $"Date: {date?.FirstOrDefault()}, request-id: {reqId?.FirstOrDefault()}, client-request-id: {clientReqId?.FirstOrDefault()}";
        }

        /// <summary>
        /// Entry point: returns immediately for an empty list, otherwise fills calendarUpdatesQueue
        /// and completes once every calendar has been processed or cancellation stops the loops.
        /// </summary>
        public async Task GetUpdatedMeetings(List<CalendarUpdateParameters> calendars, ConcurrentQueue<CalendarUpdate<Event>> calendarUpdatesQueue,
            CancellationToken cancellationToken)
        {
            if (!calendars.Any())
            {
                return;
            }

            // A single worker, or a list that fits in one batch, uses the sequential path.
            if (_numConcurrentBatches <= 1 || calendars.Count <= _batchSize)
            {
                await GetUpdatesBatchToQueue(calendars, calendarUpdatesQueue, cancellationToken);
                return;
            }

            // Try concurrency instead
            var batches = SplitIntoBatches(calendars);
            // Each queue item is one batch-sized chunk, e.g. 100 calendars with _batchSize 20
            // gives 5 chunks.
            var batchQueue = new ConcurrentQueue<List<CalendarUpdateParameters>>(batches);
            // Parallel.For blocks the calling thread; each of the _numConcurrentBatches workers
            // synchronously waits on its async loop, so the awaiting caller resumes only after all
            // workers have drained the queue.
            Parallel.For(0, _numConcurrentBatches, 
                threadNumber =>
                {
                    GetUpdatesBatchToQueue(batchQueue, calendarUpdatesQueue, cancellationToken).GetAwaiter().GetResult();
                });
        }
    }
}
