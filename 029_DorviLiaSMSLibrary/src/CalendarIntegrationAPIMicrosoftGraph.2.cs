/*
 * Pulls calendar changes from Microsoft Graph for every configured endpoint and turns them into
 * meeting updates. GetUpdatedMeetings first decides for each endpoint whether to reuse its sync
 * cookie or start a full sync with an empty cookie. It then takes one of two paths. In the first,
 * it gets every update through GetUpdatesBatch and handles them in endpoint order. In the second,
 * it runs GetUpdatesBatchToQueueConcurrently on a background task while the calling thread drains
 * a shared ConcurrentQueue. GetUpdatesBatchAsync posts calendar-view requests as Graph JSON
 * batches and follows next-page links in further batches. It then loads extended properties and
 * has AnalyzeCalendarUpdates sort the raw events into single meetings and series occurrences or
 * exceptions.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Kiota.Abstractions;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Metrics;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using Endpoint = DorviLia.SMS.Library.Models.Endpoint;

namespace DorviLia.SMS.Library
{
    public partial class CalendarIntegrationAPIMicrosoftGraph 
        : CalendarIntegrationAPIAbstract
    {
        /// <summary>
        /// Builds one CalendarUpdate per calendar origin by posting a first batch and then
        /// repeating batches for as long as any calendar still has a next page. calendarUpdates and
        /// nextPageLinks are filled through HandleGetUpdatesBatchResponse, so the result depends on
        /// that method recording each response under its calendar origin.
        /// </summary>
        private async Task<List<CalendarUpdate<Event>>> GetUpdatesBatchAsync(List<CalendarUpdateParameters> calendars)
        {
            // The size check happens before any request is built, so callers must split larger
            // calendar lists into chunks of at most batchMaxSize themselves.
            if(calendars.Count > batchMaxSize)
            {
                throw new Exception($"Can handle at most {batchMaxSize} calendars in one batch");
            }

            //This gets built over time and returned at the end
            Dictionary<string, CalendarUpdate<Event>> calendarUpdates = new Dictionary<string, CalendarUpdate<Event>>();

            // Maps a calendar origin to the next-page URL still to be fetched for it; the paging
            // loop below keeps running while this has entries.
            Dictionary<string, string> nextPageLinks = new Dictionary<string, string>();
            // Maps each generated batch step id back to its calendar origin, so that responses,
            // which come back keyed by step id, can be attributed to the right calendar.
            Dictionary<string, string> requestIds = new Dictionary<string, string>();

            BatchRequestContentCollection batchRequest;
            using (_joinMiniProfiler.Step("GetUpdatesFromGraphApi"))
            {
                batchRequest = new BatchRequestContentCollection(Client);
                foreach (CalendarUpdateParameters calendarParams in calendars)
                {
                    RequestInformation request;
                    // The experimental setting swaps the delta query for a track-changes request;
                    // the same flag later makes this method return before the events are analyzed.
                    if (GetCurrentConfiguration().AdvancedSettings.MicrosoftGraphUseExperimentalTrackChangesHeaderAndExit)
                    {
                        request = GetCalendarViewTrackChangesRequest(calendarParams);
                    }
                    else
                    {
                        request = GetCalendarViewDeltaRequest(calendarParams);
                    }
                    // The step id is generated by the batch collection, so two calendars with the
                    // same origin still get separate entries in requestIds.
                    string requestId = await batchRequest.AddBatchRequestStepAsync(request);
                    requestIds.Add(requestId, calendarParams.CalendarOrigin);
                }

                _logger.JalviviaInformation($"Getting batch updates for " + string.Join(", ", calendars.Select(x => x.CalendarOrigin)));
                
                // The batch is built before the retry lambda, so each retry resends exactly the
                // same set of steps.
                BatchResponseContentCollection batchResponse = await AsyncRetryPolicy.ExecuteAsync(() => Client.Batch.PostAsync(batchRequest));
                // The status code map is only used to log how many items came back; per-step
                // failures are left to the response handler.
                Dictionary<string, HttpStatusCode> batchResponseStatusCode = await batchResponse.GetResponsesStatusCodesAsync();
                _logger.JalviviaDebug($"Batch response had {batchResponseStatusCode.Count} items");

                await HandleGetUpdatesBatchResponse(batchResponse, requestIds, calendarUpdates, nextPageLinks);

                //If any came with nextLinks, then we have to process those?
                while(nextPageLinks.Any())
                { 
                    // Step ids from the previous round mean nothing in the new batch, so the map
                    // is rebuilt for this page round.
                    requestIds.Clear();
                    batchRequest = new BatchRequestContentCollection(Client);
                    foreach (var nextPageLink in nextPageLinks)
                    {
                        // The stored next link is used as a raw URL, so the paging state it
                        // carries is sent back to Graph unchanged instead of the request being
                        // rebuilt from the calendar.
                        var request = new Microsoft.Graph.Users.Item.CalendarView.Delta.DeltaRequestBuilder(nextPageLink.Value, Client.RequestAdapter)
                            .ToGetRequestInformation();
                        string requestId = await batchRequest.AddBatchRequestStepAsync(request);
                        requestIds.Add(requestId, nextPageLink.Key);
                    }
                    _logger.JalviviaInformation($"Getting new batch with next page for {nextPageLinks.Count} calendars");
                    // Cleared before the response is handled, so only links returned in this round
                    // keep the loop going; without this the same pages would be requested forever.
                    nextPageLinks.Clear();

                    batchResponse = await AsyncRetryPolicy.ExecuteAsync(() => Client.Batch.PostAsync(batchRequest));
                    batchResponseStatusCode = await batchResponse.GetResponsesStatusCodesAsync();
                    _logger.JalviviaDebug($"Batch response had {batchResponseStatusCode.Count} items");

                    await HandleGetUpdatesBatchResponse(batchResponse, requestIds, calendarUpdates, nextPageLinks);
                }
            }

            // A calendar that ended without an error but also without a sync cookie is given an
            // error message, because the next run would have no cookie to continue from.
            foreach (var update in calendarUpdates.Values.Where(x => !x.HasError && string.IsNullOrEmpty(x.SyncCookie)))
            {
                update.ErrorMessage = "Did not get a new sync cookie?";
            }

            List<CalendarUpdate<Event>> updates = calendarUpdates.Values.ToList();

            // Extended properties are loaded for the full list after paging, so one call covers
            // every calendar in the batch.
            using(_joinMiniProfiler.Step("LoadExtendedProperties"))
            {
                await LoadExtendedProperties(updates);
            }

            // In experimental track-changes mode the raw updates are returned before
            // AnalyzeCalendarUpdates runs, so no meetings are built from the fetched events.
            if (GetCurrentConfiguration().AdvancedSettings.MicrosoftGraphUseExperimentalTrackChangesHeaderAndExit)
            {
                _logger.JalviviaWarning("EXITING WITHOUT PROCESSING MEETINGS BECAUSE " +
                    AdvancedConfigNameHelper.Join.GraphApiUseExperimentalTrackChangesHeaderAndExit + " IS SET");
                //At this point, there should be a tracker-uri header on the responses, and you can pass that along
                //in the next GetCalendarViewTrackChangesRequest to get the next batch of changes

                return updates;
            }

            using (_joinMiniProfiler.Step("AnalyzeCalendarUpdates"))
            {
                AnalyzeCalendarUpdates(updates);
            }
            

            return updates;
        }

        /// <summary>
        /// Reads the Date, request-id and client-request-id headers of the raw HTTP batch response
        /// that carried the given step. It reaches them through reflection on a non-public method
        /// and field of the Graph SDK, and returns null when either lookup yields nothing. A header
        /// that is absent leaves its slot empty, for example "Date: , request-id: abc,
        /// client-request-id: ".
        /// </summary>
        private string? GetDiagnosticHeaders(BatchResponseContentCollection batchResponse, string requestId)
        {
            //Can use reflection to get the raw http batch response:
            var method = batchResponse.GetType().GetMethod("GetBatchResponseContaining", 
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            BatchResponseContent? batchResponseContent = method.Invoke(batchResponse, new object[] { requestId }) as BatchResponseContent;
            if(batchResponseContent == null)
            {
                return null;
            }
            var field = batchResponseContent.GetType().GetField("batchResponseMessage", 
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            HttpResponseMessage? httpResponseMessage = field.GetValue(batchResponseContent) as HttpResponseMessage;
            if(httpResponseMessage == null)
            {
                return null;
            }

            // When TryGetValues finds no header it leaves the out value null, which is why the
            // values below are read with ?. before FirstOrDefault.
            httpResponseMessage.Headers.TryGetValues("Date", out var dateHeaders);
            httpResponseMessage.Headers.TryGetValues("request-id", out var requestIdHeaders);
            httpResponseMessage.Headers.TryGetValues("client-request-id", out var clientRequestIdHeaders);

            return $"Date: {dateHeaders?.FirstOrDefault()}, request-id: {requestIdHeaders?.FirstOrDefault()}, client-request-id: {clientRequestIdHeaders?.FirstOrDefault()}";
        }

        /// <summary>
        /// For each calendar without an error, splits RawCalendarEvents by event type and fills
        /// Meetings. Single instances, and events whose Type is null, are analyzed on their own.
        /// Occurrences and exceptions are grouped by SeriesMasterId and analyzed against their
        /// series master from the same calendar's events. Any exception marks only that calendar as
        /// failed, and meetings added before the failure stay in its Meetings list.
        /// </summary>
        private void AnalyzeCalendarUpdates(List<CalendarUpdate<Event>> calendarUpdates)
        {
            foreach(CalendarUpdate<Event> calendarUpdate in calendarUpdates) 
            {
                if (!calendarUpdate.HasError)
                {
                    if (calendarUpdate.RawCalendarEvents.Any())
                    {
                        _logger.JalviviaDebug($"Analyzing {calendarUpdate.RawCalendarEvents.Count} calendar events for {calendarUpdate.CalendarOrigin}");
                    }
                    try
                    {
                        var calendarEvents = calendarUpdate.RawCalendarEvents;
                        // These LINQ queries are deferred, so they are evaluated when used;
                        // seriesMasters is searched again for every occurrence group.
                        var simpleMeetings = calendarEvents.Where(x => x.Type == EventType.SingleInstance || x.Type == null);
                        var occurrencesAndExceptions = calendarEvents.Where(x => x.Type == EventType.Occurrence || x.Type == EventType.Exception);
                        var seriesMasters = calendarEvents.Where(x => x.Type == EventType.SeriesMaster);

                        calendarUpdate.Meetings.AddRange(simpleMeetings.Select(x =>
                        {
                            return AnalyzeMeeting(x, calendarUpdate.CalendarOrigin);
                        }));

                        // Grouping lets every occurrence and exception of one series share its
                        // master and know the group size. For example, three occurrences and one
                        // exception under master M form one group, and each of them is analyzed
                        // with occurrenceCount 4.
                        var occurrencesByMaster = occurrencesAndExceptions.GroupBy(x => x.SeriesMasterId);

                        foreach (IGrouping<string, Event> occurrences in occurrencesByMaster)
                        {
                            //If the object on the left endpoint is the one that originated the event, and then the calendar was deleted,
                            //then some events will be returned, and they are occurrences, but they will not be linked to the master anymore

                            int occurrenceCount = occurrences.Count();

                            // Occurrences with no master id cannot be tied to a series, so the
                            // whole group is skipped with a warning and produces no meetings.
                            if (string.IsNullOrEmpty(occurrences.Key))
                            {
                                _logger.JalviviaWarning($"Got {occurrenceCount} occurrences with empty series master id!");
                                continue;
                            }

                            // The master is looked up only among this calendar's events from this
                            // sync; a group whose master was not returned is logged and dropped.
                            Event? seriesMaster = seriesMasters.FirstOrDefault(x => x.Id == occurrences.Key);
                            if (seriesMaster == null)
                            {
                                _logger.JalviviaError($"Got {occurrenceCount} occurrences but series master with id {occurrences.Key} not found");
                                continue;
                            }

                            // The filter above guarantees each item is an Occurrence or an
                            // Exception, so every item goes to exactly one of the two branches.
                            foreach (Event occurrence in occurrences)
                            {
                                if (occurrence.Type == EventType.Occurrence)
                                {
                                    calendarUpdate.Meetings.Add(AnalyzeOccurrence(occurrence, seriesMaster, calendarUpdate.CalendarOrigin, occurrenceCount));
                                }
                                else if (occurrence.Type == EventType.Exception)
                                {
                                    calendarUpdate.Meetings.Add(AnalyzeException(occurrence, seriesMaster, calendarUpdate.CalendarOrigin, occurrenceCount));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        calendarUpdate.ErrorMessage = $"Failed when analyzing calendar events. {ex}";
                    }
                }
            }
        }

        /// <summary>
        /// Runs one sync pass over all configured endpoints and collects the results into an
        /// UpdatedMeetingResponse, which is returned even when the pass fails. Errors are logged
        /// and swallowed unless ThrowExceptionOnGetUpdatesError is set. Endpoint objects from the
        /// configuration are changed in place here: their cookie and full-sync time are reset when
        /// a full sync is chosen.
        /// </summary>
        public override UpdatedMeetingResponse GetUpdatedMeetings(int syncGeneration, DateTime syncStartTime, CancellationToken cancellationToken)
        {
            UpdatedMeetingResponse updatedMeetingResponse = new UpdatedMeetingResponse();
            List<Endpoint> endpoints = GetCurrentConfiguration().endpoints;

            try
            {
                using (var conn = DbConnectionFactory.GetDbConnection())
                {
                    List<CalendarUpdateParameters> calendarUpdateParams = new List<CalendarUpdateParameters>();

                    //In case the window is still valid, but we have endpoints that have calendars we could not get updates for, we need to do a full sync
                    List<Endpoint> endpointsWithValidTimeWindowAndHadFailuresWantingFullSync = endpoints
                        .Where(x => 
                            !string.IsNullOrEmpty(x.syncCookie) && 
                            x.lastFullSyncDateTime.ToUniversalTime().Add(WindowRefreshInterval) < DateTime.UtcNow &&
                            x.lastFullSyncDateTime.ToUniversalTime().Add(FullSyncWindow) > DateTime.UtcNow
                        )
                        .ToList();

                    List<Endpoint> forceFullSyncEndpoints = new List<Endpoint>();
                    if (endpointsWithValidTimeWindowAndHadFailuresWantingFullSync.Any())
                    {
                        //To avoid expensive re-queries of all endpoints at once (first run is always expensive), we will just do one if any are needed at a time
                        Endpoint nextEndpointRequiringFullSync = endpointsWithValidTimeWindowAndHadFailuresWantingFullSync.ElementAt(Random.Next(endpointsWithValidTimeWindowAndHadFailuresWantingFullSync.Count - 1));
                        _logger.JalviviaInformation($"Reached WindowRefreshInterval for " + nextEndpointRequiringFullSync.Alias + ", doing full sync");
                        forceFullSyncEndpoints.Add(nextEndpointRequiringFullSync);
                    }

                    // Explicit full-sync requests come from the repository and are matched against
                    // aliases case-insensitively.
                    List<string> endpointsPendingFullSync = EndpointRepository.GetCalendarsPendingFullSync();

                    foreach (Endpoint endpoint in endpoints)
                    {
                        bool requestedFullSyncExplicitly = false;

                        if (endpointsPendingFullSync.Contains(endpoint.Alias, StringComparer.OrdinalIgnoreCase))
                        {
                            requestedFullSyncExplicitly = true;
                            // The stored cookie is cleared as well as the in-memory one, so the
                            // explicit request does not resume from the old cookie.
                            EndpointRepository.ClearSyncCookie(endpoint.Alias);
                        }
                        // A full sync happens when any of these holds: it was requested
                        // explicitly, the cookie is not a valid Graph cookie, the last full sync
                        // is older than FullSyncWindow, or this endpoint was picked above. The
                        // empty cookie sent below is what makes GetUpdatesBatch start over.
                        if ((requestedFullSyncExplicitly ||
                            !IsValidGraphSyncCookie(endpoint.syncCookie) || 
                            endpoint.lastFullSyncDateTime.ToUniversalTime().Add(FullSyncWindow) < DateTime.UtcNow) ||
                            forceFullSyncEndpoints.Contains(endpoint))
                        {
                            _logger.JalviviaInformation($"Doing full sync for {endpoint.Alias}");
                            endpoint.syncCookie = string.Empty;
                            endpoint.lastFullSyncDateTime = DateTime.UtcNow;
                            // Experimental mode does not persist the new full-sync time, so those
                            // runs leave the stored schedule as it was.
                            if (!GetCurrentConfiguration().AdvancedSettings.MicrosoftGraphUseExperimentalTrackChangesHeaderAndExit)
                            {
                                EndpointRepository.SaveLastFullSyncTime(endpoint.lastFullSyncDateTime.ToUniversalTime(), endpoint.Alias);
                            }
                        }

                        // Every endpoint is requested each pass; only the cookie differs between
                        // an incremental sync and a full sync.
                        calendarUpdateParams.Add(new CalendarUpdateParameters { CalendarOrigin = endpoint.Alias, SyncCookie = endpoint.syncCookie });
                    }

                    int updatedMeetingCount = 0;
                    // Passed by ref into every HandleCalendarUpdate call, so its value carries on
                    // from one calendar to the next within this pass.
                    int globalBatchSplitId = 0;

                    Stopwatch getUpdatesSw = Stopwatch.StartNew();
                    if (!GetCurrentConfiguration().AdvancedSettings.MeetingSyncFastProcessing)
                    {
                        List<CalendarUpdate<Event>> calendarUpdates;
                        using (_joinMiniProfiler.Step("GetUpdatesBatch"))
                        {
                            calendarUpdates = GetUpdatesBatch(calendarUpdateParams);
                        }

                        //When fast processing is not used, the endpoints are not processed in parallel, but we preserve original ordering
                        calendarUpdates = calendarUpdates.OrderBy(x => endpoints.IndexOf(endpoints.Single(y => y.Alias.EqualsIgnoreCase(x.CalendarOrigin)))).ToList();

                        // In this path the grand total of meetings is known up front and the same
                        // value is passed to every HandleCalendarUpdate call.
                        updatedMeetingCount = calendarUpdates.Sum(x => x.Meetings.Count);
                        if (updatedMeetingCount > 0)
                        {
                            _logger.JalviviaInformation($"GetUpdatesBatch with {calendarUpdateParams.Count} calendars took {getUpdatesSw.Elapsed} to get {updatedMeetingCount} meetings");
                        }

                        // A failure in one calendar is logged and the loop moves on to the next,
                        // unless ThrowExceptionOnGetUpdatesError is set.
                        for (int i = 0; i < calendarUpdates.Count; i++)
                        {
                            try
                            {
                                CalendarUpdate<Event> calendarUpdate = calendarUpdates[i];
                                HandleCalendarUpdate(conn, calendarUpdate, syncGeneration, updatedMeetingResponse, updatedMeetingCount, ref globalBatchSplitId);
                            }
                            catch (Exception ex)
                            {
                                if (ThrowExceptionOnGetUpdatesError) 
                                {
                                    throw;
                                }

                                _logger.JalviviaError(ex, "GetUpdates");
                            }
                        }
                    }
                    else
                    {
                        // The background task produces updates into this queue while the loop
                        // below consumes and handles them on the calling thread, which also keeps
                        // using conn.
                        var calendarUpdatesQueue = new ConcurrentQueue<CalendarUpdate<Event>>();

                        var task = Task.Run(() =>
                        {
                            using (_joinMiniProfiler.Step("GetUpdatesBatchToQueueConcurrently")) 
                            {
                                GetUpdatesBatchToQueueConcurrently(calendarUpdateParams, calendarUpdatesQueue);
                            }
                        });
                        // The loop only ends once the producer has finished and the queue is
                        // empty, so updates enqueued just before completion are still handled.
                        while (!task.IsCompleted || !calendarUpdatesQueue.IsEmpty)
                        {
                            // On a restart request the loop stops without waiting for the task,
                            // and any updates still queued are not handled in this pass.
                            if (requestRestartService.IsRestartRequested)
                            {
                                _logger.JalviviaInformation("Restart requested, aborting GetUpdatesBatchToQueueConcurrently");
                                break;
                            }

                            // When the queue is momentarily empty, the loop polls again every 100
                            // ms rather than blocking.
                            if (!calendarUpdatesQueue.TryDequeue(out CalendarUpdate<Event>? calendarUpdate))
                            {
                                //Wait a bit before trying again
                                Thread.Sleep(100);
                                continue;
                            }

                            // Unlike the sequential path, this is a running total, so each
                            // HandleCalendarUpdate call sees only the meetings dequeued so far.
                            updatedMeetingCount += calendarUpdate.Meetings.Count;

                            // Interlocked makes the decrement atomic with respect to other threads
                            // touching the queued-meetings counter.
                            Interlocked.Add(ref _calendarUpdateMeetingsInQueue, -calendarUpdate.Meetings.Count);

                            // Each dequeued calendar counts once in the metrics, as an API error
                            // or success depending on its HasError.
                            _calendarSyncMetrics.UpdateCurrentIteration(x => {
                                x.ProcessedMeetings += calendarUpdate.Meetings.Count;
                                x.ProcessedCalendars++;
                                if(calendarUpdate.HasError){
                                    x.CalendarApiErrors++;
                                }
                                else
                                {
                                    x.CalendarApiSuccesses++;
                                }
                            });

                            try
                            {
                                HandleCalendarUpdate(conn, calendarUpdate, syncGeneration, updatedMeetingResponse, updatedMeetingCount, ref globalBatchSplitId);
                            }
                            catch (Exception ex)
                            {
                                if (ThrowExceptionOnGetUpdatesError) 
                                {
                                    throw;
                                }

                                _logger.JalviviaError(ex, "GetUpdates");
                            }
                        }

                        if(updatedMeetingCount > 0)
                        {
                            _logger.JalviviaInformation($"GetUpdatesBatchToQueueConcurrently {GetCurrentConfiguration().AdvancedSettings.MicrosoftGraphMaxConcurrentBatches} with {calendarUpdateParams.Count} calendars took {getUpdatesSw.Elapsed} to get {updatedMeetingCount} meetings");
                        }

                        // A faulted producer is rethrown here through GetResult with its original
                        // exception, so the outer catch marks the batch as failed; after a restart
                        // break the task may still be running and is not checked.
                        if(task.IsFaulted)
                        {
                            //Propagate the exception that caused the task to fail
                            task.GetAwaiter().GetResult();
                        }
                    }
                }

                // The batch is reported as successful once the pass completes; per-calendar
                // failures that were only logged do not change this status.
                UpdateCalendarStatus("Batch", true);
            }
            catch (Exception ex)
            {
                // The exception message is recorded on the batch status before it is either
                // rethrown or logged.
                UpdateCalendarStatus("Batch", false, message: ex.Message);

                if (ThrowExceptionOnGetUpdatesError) 
                {
                    throw;
                }

                _logger.JalviviaError(ex);
            }

            return updatedMeetingResponse;
        }
    }
}
