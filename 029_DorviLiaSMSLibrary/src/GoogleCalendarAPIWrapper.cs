using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Requests;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Polly;
using DorviLia.Core.Integrations.GoogleCalendar;
using DorviLia.Core.Library.Log.ModernLog;
using System.Net;
using System.Net.Http.Headers;
using Event = Google.Apis.Calendar.v3.Data.Event;

namespace DorviLia.SMS.Library
{
    public class GoogleCalendarAPIWrapper : GoogleApiWrapper
    {
        readonly ILogger<GoogleCalendarAPIWrapper> _logger;
        readonly Policy _retryPolicy;
        private const int _maxBatchSize = 100;
        private const int _maxPageSize = 2500;
        private const int _maxRetries = 5;

        /// <summary>
        /// How many entries to return per page.
        /// Defaults to 50 items per page.
        /// </summary>
        private readonly int _pageSize;


        private CalendarService CurrentCalendarService;
        private DirectoryService CurrentDirectoryService;

        private GoogleCalendarAPIWrapper(ILogger<GoogleCalendarAPIWrapper> logger, string appname, string onbehalfofemail, string serviceaccountkeyjson,
                                string clientId, string clientSecret, string userAccountRefreshToken, int pageSize = 50, WebProxy proxy = null)
            : base(logger, appname, onbehalfofemail, serviceaccountkeyjson, clientId, clientSecret, userAccountRefreshToken, proxy)
        {
            _logger = logger;

            // Retries any exception, including GoogleApiException, three times after waiting 1, 4
            // and 9 seconds (retryCount squared). That gives four attempts and up to 14 seconds of
            // blocking per call.
            _retryPolicy = Policy
                            .Handle<Exception>()
                            .WaitAndRetry(3, retryCount => TimeSpan.FromSeconds(Math.Pow(retryCount, 2)), OnRetry);

            // Only an upper bound is checked. The default is 50 per page.
            if (pageSize > _maxPageSize)
            {
                throw new ArgumentException($"pageSize is too big, max is {_maxPageSize}");
            }

            _pageSize = pageSize;
        }

        private void OnRetry(Exception ex, TimeSpan delay, int attempt, Context context)
        {
            _logger.JalviviaWarning($"Will retry in {delay}. Retry attempt {attempt}. Exception: {ex.Message}");
        }


        /// <summary>
        /// Integrating with Google's APIs using service accounts involves following a very particular model that Google has outlaid.
        /// Service Accounts act like user accounts for server to server integration. 
        /// They need to have domain wide delegation authority granted to them
        /// this is an account that must be inside a Google Suite domain and be an Admin account.
        /// </summary>
        public static GoogleCalendarAPIWrapper CreateWithServiceAccount(ILogger<GoogleCalendarAPIWrapper> logger, string appname, string onbehalfofemail,
                        string serviceaccountkeyjson, int pageSize = 50, WebProxy proxy = null)
        {
            return new GoogleCalendarAPIWrapper(logger, appname, onbehalfofemail, serviceaccountkeyjson, null, null, null, pageSize, proxy);
        }

        /// <summary>
        /// This is used for traditional OAuth2 flow, new tokens can 
        /// be refreshed with the userAccountRefreshToken.
        /// </summary>
        public static GoogleCalendarAPIWrapper CreateWithUserAccount(ILogger<GoogleCalendarAPIWrapper> logger, string appname,
                        string clientId, string clientSecret, string refreshToken, int pageSize = 50, WebProxy proxy = null)
        {
            return new GoogleCalendarAPIWrapper(logger, appname, null, null, clientId, clientSecret, refreshToken, pageSize, proxy);
        }

        public override string GetAPIVersion()
        {
            return "Google Calendar API v3";
        }

        /// <summary>
        /// With the default empty scope, one service is created and cached for this instance. Any
        /// other scope builds a new, uncached service with its own credential on every call.
        /// </summary>
        CalendarService GetCalendarService(string scope = "")
        {
            if (scope == "")
            {
                if (CurrentCalendarService == null)
                {
                    CurrentCalendarService = new CalendarService(new Google.Apis.Services.BaseClientService.Initializer()
                    {
                        HttpClientInitializer = GetCredential(),
                        ApplicationName = ApplicationName,
                        HttpClientFactory = ClientFactory,
                    });

                    return CurrentCalendarService;
                }
                else
                {
                    return CurrentCalendarService;
                }
            }
            else
            {
                return new CalendarService(new Google.Apis.Services.BaseClientService.Initializer()
                {
                    HttpClientInitializer = GetCredential(scope),
                    ApplicationName = ApplicationName,
                    HttpClientFactory = ClientFactory,
                });
            }
        }

        DirectoryService GetDirectoryService(string scope = "")
        {
            if (scope == "")
            {
                if (CurrentDirectoryService == null)
                {
                    CurrentDirectoryService = new DirectoryService(new Google.Apis.Services.BaseClientService.Initializer()
                    {
                        HttpClientInitializer = GetCredential(),
                        ApplicationName = ApplicationName,
                        HttpClientFactory = ClientFactory
                    });
                    return CurrentDirectoryService;
                }
                else
                {
                    return CurrentDirectoryService;
                }
            }
            else
            {
                return new DirectoryService(new Google.Apis.Services.BaseClientService.Initializer()
                {
                    HttpClientInitializer = GetCredential(scope),
                    ApplicationName = ApplicationName,
                    HttpClientFactory = ClientFactory
                });
            }
        }

        /// <summary>
        /// initialRetryDelay will be doubled for each failed GetChanges request
        /// </summary>
        private TimeSpan GetExponentialRetryDelay(TimeSpan initialRetryDelay, int retryIndex)
        {
            // exponential power = 2
            var exponentialPower = Math.Pow(2, retryIndex);
            // initialRetryDelay times 2^retryIndex. For example, 10 seconds with retryIndex 3
            // gives 80 seconds.
            return initialRetryDelay * exponentialPower;
        }

        /// <summary>
        /// Gets updates for a batch of calendars
        /// We cannot batch GET requests other than this way using the nuget library, check out https://github.com/googleapis/google-http-java-client/blob/main/google-http-client/src/main/java/com/google/api/client/googleapis/batch/BatchRequest.java
        /// To clarify, if a token expires for a calendar in the middle of a batch update, then that calendar will not get the SyncToken in this request,
        /// thus they have to run a full resync for this calendar. This is a limitation of this API and this implementation.
        /// Task<List<CalendarUpdate<Event>>> is a list of CalendarUpdates for each calendar. If isFullSyncRequired is set to true, then they
        /// have expired their SyncToken and we must handle that.
        /// </summary>
        public async Task<List<CalendarUpdate<Event>>> GetUpdatesBatchAsync(List<CalendarUpdateParameters> calendars, DateTimeOffset syncWindowEnd, CancellationToken cancellationToken)
        {
            // At most 100 calendars per call, which is also the most requests one batch is built
            // with here.
            if (calendars.Count > _maxBatchSize)
            {
                throw new Exception($"Can handle at most {_maxBatchSize} calendars in one batch");
            }

            // we need this dictionary to group them together after the batchrequest.
            Dictionary<string, CalendarUpdate<Event>> calendarUpdates = new Dictionary<string, CalendarUpdate<Event>>();


            // it is either a nextPageToken or a nextSyncToken
            Dictionary<string, CalendarSyncOrPagination> remainingRequests = new Dictionary<string, CalendarSyncOrPagination>();

            int numThrottled = 0;
            int maxRetries = 5;
            TimeSpan initialRetryDelay = TimeSpan.FromSeconds(10);


            BatchRequest batchRequest = new BatchRequest(GetCalendarService());

            foreach (var calendar in calendars)
            {
                // We want it ordered by the same calendar id in the calendarUpdates, thus we only want one per calendarOrigin
                if (!calendarUpdates.ContainsKey(calendar.CalendarOrigin))
                {
                    // Calendars sharing a CalendarOrigin share one CalendarUpdate, so their events
                    // are collected into the same result.
                    calendarUpdates.Add(calendar.CalendarOrigin, new CalendarUpdate<Event>(calendar.CalendarOrigin));
                }

                var listRequest = GetListRequest(calendar.CalendarOrigin, calendar.SyncCookie, null, syncWindowEnd);

                batchRequest.Queue<Events>(listRequest, (content, error, i, message)
                    => HandleBatchUpdate(calendarUpdates[calendar.CalendarOrigin], new CalendarSyncOrPagination { SyncCookie = calendar.SyncCookie },
                                            remainingRequests, syncWindowEnd, content, error, i, message));
            }

            // now we have run all the tokens through the list
            _logger.JalviviaDebug("Getting batch updates for " + string.Join(", ", calendars.Select(x => x.CalendarOrigin)));
            // The callbacks run during ExecuteAsync. They fill calendarUpdates and add any further
            // pages or throttled calendars to remainingRequests.
            await batchRequest.ExecuteAsync();


            // keep running until we have gotten all the nextPageLinks, the nextSyncCookies we will handle the next time this is called.
            while (remainingRequests.Any())
            {
                cancellationToken.ThrowIfCancellationRequested();

                // see if we ran into any throttling, if so then we should exit out if numThrottled is too high
                // we want to be optimistic, they have 1500 requests/minute/project, to wait 2^6 = 64 seconds seems excessive, but its okay this is a background worker thats supposed to take as much time as its given.
                if (calendarUpdates.Values.Any(x => x.IsThrottled))
                {
                    if (numThrottled >= maxRetries)
                    {
                        _logger.JalviviaWarning("Exceeded max retries for throttled requests");
                        // Stops without error. Calendars still pending keep IsThrottled set in the
                        // returned list.
                        break;
                    }
                    else
                    {
                        // exponential back-off
                        var nextInterval = GetExponentialRetryDelay(initialRetryDelay, numThrottled);
                        numThrottled++;

                        _logger.JalviviaInformation($"We got throttled, waiting {nextInterval.TotalSeconds} seconds until retry");
                        // Cancelling the token during the wait throws instead of returning partial
                        // results.
                        await Task.Delay(nextInterval, cancellationToken);
                    }
                }
                else
                {
                    // reset the count of num throttles
                    numThrottled = 0;
                }

                // perform the next batch
                batchRequest = new BatchRequest(GetCalendarService());

                foreach (var nextPageLink in remainingRequests)
                {
                    var listRequest = GetListRequest(nextPageLink.Key, nextPageLink.Value.SyncCookie, nextPageLink.Value.NextPageToken, syncWindowEnd);

                    batchRequest.Queue<Events>(listRequest, (content, error, i, message)
                        => HandleBatchUpdate(calendarUpdates[nextPageLink.Key], nextPageLink.Value, remainingRequests, syncWindowEnd,
                                                content, error, i, message));
                }


                _logger.JalviviaDebug($"Getting new batch with next page for {remainingRequests.Count} calendars");
                // Clear only after the loop above has queued every request and before executing.
                // The queued callbacks refill this same dictionary with the next round's page
                // tokens and re-queued throttled calendars. Clearing after ExecuteAsync would
                // erase those entries, and leaving old entries in place would make Add throw on a
                // repeated key.
                remainingRequests.Clear();

                await batchRequest.ExecuteAsync();
            }

            return calendarUpdates.Values.ToList();
        }

        /// <summary>
        /// Handles batch update
        /// </summary>
        private void HandleBatchUpdate(CalendarUpdate<Event> calendarUpdate, CalendarSyncOrPagination usedSyncOrPagination,
                Dictionary<string, CalendarSyncOrPagination> remainingRequests, DateTimeOffset syncWindowEnd, Events content,
                RequestError error, int i, HttpResponseMessage message)
        {
            // The same CalendarUpdate object is reused in every round. A calendar throttled in one
            // round and answered in the next must lose its throttled flag and error here, or the
            // while loop would keep backing off on stale state.
            calendarUpdate.ErrorMessage = null;
            calendarUpdate.ErrorCode = null;
            calendarUpdate.IsThrottled = false;

            if (!message.IsSuccessStatusCode)
            {
                calendarUpdate.ErrorMessage = error?.Message;

                calendarUpdate.ErrorCode = message.StatusCode.ToString();

                if (string.IsNullOrEmpty(calendarUpdate.ErrorMessage))
                {
                    calendarUpdate.ErrorMessage = $"Response from server was {message.StatusCode} ({(int)message.StatusCode})";
                }

                // 410
                // The requested resource is no longer available at the server and no forwarding address is known. 
                // For calendars.stop, indicates that the requested notification channel is unknown.
                if (message.StatusCode == System.Net.HttpStatusCode.Gone)
                {
                    _logger.JalviviaInformation("SyncCookie for " + calendarUpdate.CalendarOrigin + " was gone from the server, force resync");
                    // A 410 is not re-queued. The calendar is returned with SyncCookieExpired set,
                    // and its old cookie cannot be used again, so the caller must run a full sync
                    // for it.
                    calendarUpdate.SyncCookieExpired = true;
                }
                else if (message.StatusCode == System.Net.HttpStatusCode.Forbidden ||
                        message.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    // there might be a temporary failure with user rate limits
                    // regarding using forbidden as a user rate limit, 
                    // https://stackoverflow.com/questions/1802342/status-code-for-google-api-quota-exceeded-limit

                    calendarUpdate.IsThrottled = true;
                    // Re-queues the exact sync cookie or page token that was just rejected, so
                    // after the back-off the identical request is sent again. Dictionary.Add
                    // throws if this calendar already has an entry in the current round, so each
                    // calendar may have only one request in flight per batch.
                    remainingRequests.Add(calendarUpdate.CalendarOrigin, usedSyncOrPagination);
                }

                // Any other failing status only records ErrorMessage and ErrorCode. The calendar
                // is not retried in this call.
                return;
            }

            // https://developers.google.com/calendar/v3/reference/calendarList#resource-representations
            // freeBusyReader has the access only to the freeBusy state
            // reader can read events that the user is allowed to see
            // owner is owner of the calendar
            // writer	can read and modify events, since user infor details is restricted to be visible in Google Suite, then only owner can see them though.
            switch (content.AccessRole)
            {
                case "none":
                case "freeBusyReader":
                    // These roles cannot read event details. The calendar returns with an error
                    // and no events, and its sync cookie is left unchanged.
                    calendarUpdate.ErrorMessage = $"AccessRole {content.AccessRole} is less than required, must be at least reader";
                    return;
            }


            if (content != null)
            {
                if (content.Items?.Count > 0)
                {
                    // you need to filter after the query, because one recurring event will just return one item
                    calendarUpdate.RawCalendarEvents.AddRange(FilterOutEventsOutsideSyncWindow(content.Items, syncWindowEnd));
                }
            }

            // this will cause another loop in the while loop
            if (!string.IsNullOrEmpty(content.NextPageToken))
            {
                // A page-token request carries no sync cookie, so GetListRequest sends it with
                // PageToken only.
                remainingRequests.Add(calendarUpdate.CalendarOrigin, new CalendarSyncOrPagination { NextPageToken = content.NextPageToken });
            }
            else if (!string.IsNullOrEmpty(content.NextSyncToken))
            {
                // we don't have to set this if we are at the last request
                calendarUpdate.SyncCookie = content.NextSyncToken;
            }
        }

        /// <summary>
        /// I don't want to specify ShowDeleted, SingleEvents and MaxResults for every request, that would be ugly, setting this for all the requests.
        /// </summary>
        private EventsResource.ListRequest GetListRequest(string calendarId, string syncCookie, string nextPageToken, DateTimeOffset syncWindowEnd)
        {
            // A full sync happens only when there is neither a sync cookie nor a page token. A
            // page-token follow-up is never treated as a full sync.
            bool isFullSync = (string.IsNullOrEmpty(syncCookie) && string.IsNullOrEmpty(nextPageToken));

            // A default syncWindowEnd means 30 days from now.
            if (syncWindowEnd == default)
            {
                syncWindowEnd = DateTime.UtcNow.AddDays(30);
            }

            var request = GetCalendarService().Events.List(calendarId);
            request.ShowDeleted = true; // needs to be true for handling deletes, needs to be removed for initial sync request.
                                        // 1) requests with a syncToken or pagetoken cannot be combined with query params like timeMax and timeMin
            request.SingleEvents = true; // otherwise only one event will be returned for recurring events
            request.MaxResults = _pageSize;

            // The service rejects time bounds combined with a sync token, so TimeMin and TimeMax
            // are set only here. Deleted events are excluded because a first sync has nothing to
            // delete.
            if (isFullSync)
            {
                // When doing a full sync we need a start and an end time, after that the syncToken gets
                // populated and we pass nextPageToken or nextSyncToken to pageTokens and syncTokens on the next request. 
                // Getting ALL events for the calendar should not be done, I repeat cannot be done, not supported by Google
                // if we only did this half time for a calendar, then the stuff in between the cookie might have changed, thus we need to do
                // consecutive intervals which needs to be synchronized, and if we did this on production the http requests would take forever.
                // we would need to delete all the previously cotinent set and update, since one cannot reference the information before on 
                // the new one.
                _logger.JalviviaDebug("Full sync for " + calendarId);
                request.TimeMinDateTimeOffset = DateTimeOffset.UtcNow;
                request.TimeMaxDateTimeOffset = syncWindowEnd;
                request.ShowDeleted = false;
                request.SyncToken = null;
            }
            else if (!string.IsNullOrEmpty(syncCookie))
            {
                request.SyncToken = syncCookie;
            }
            else
            {
                request.PageToken = nextPageToken;
            }

            return request;
        }

        /// <summary>
        /// Get Calendar Events, returns a list of calendar events by request
        /// stopInterval should be the time until what date we should get events
        /// </summary>
        /// 
        // Google does not recommend using syncToken together with timeMin and timeMax https://stackoverflow.com/questions/49975325/google-calendar-v3-specifying-timemax-can-cause-nextsynctoken-to-go-out-of-syn.
        // Reason code deleted has been used instead for deleted Events
        // https://developers.google.com/calendar/v3/reference/events#resource-representations
        public List<Event> GetCalendarEvents(string calendarId, DateTime stopInterval, ref string syncCookie)
        {
            try
            {
                if (stopInterval == default(DateTime))
                {
                    stopInterval = DateTime.UtcNow.AddDays(30);
                }


                List<Event> result = new List<Event>();

                // bootstrap simulated do { } while () loop
                var request = GetListRequest(calendarId, syncCookie, null, stopInterval);

                Events eventsResult = new Events();

                bool repeat = false;
                do
                {
                    repeat = false;

                    try
                    {
                        // Because the retry policy retries every exception, a 410 reaches the
                        // catch below only after the three policy retries have also failed.
                        eventsResult = _retryPolicy.Execute(() => request.Execute());
                    }
                    catch (Google.GoogleApiException apiEx)
                    {
                        // 410 Gone
                        // The requested resource is no longer available at the server and no forwarding address is known. 
                        // For calendars.stop, indicates that the requested notification channel is unknown.
                        if (apiEx.HttpStatusCode == System.Net.HttpStatusCode.Gone)
                        {
                            _logger.JalviviaInformation("SyncCookie for " + calendarId + " was gone from the server, force resync");

                            // turn off syncCookie and get all events
                            syncCookie = string.Empty;
                            // syncCookie is emptied before rebuilding, so the new request takes
                            // the full-sync branch with time bounds. The caller's cookie stays
                            // empty if a later step fails.
                            request = GetListRequest(calendarId, syncCookie, null, stopInterval);
                            repeat = true;
                            continue;
                        }
                        else
                        {
                            _logger.JalviviaError(apiEx, $"{apiEx.HttpStatusCode} {apiEx.Message}");
                            throw apiEx;
                        }
                    }
                }
                while (repeat); // repeat calls will be to make sure we have stopped

                if (eventsResult.Items != null)
                {
                    // Only an upper bound is applied here, unlike the batch path. An event whose
                    // End has no date-time compares as null and is dropped.
                    result.AddRange(eventsResult.Items.Where(x => x.End.DateTimeDateTimeOffset < stopInterval).ToList());
                }


                while (!string.IsNullOrEmpty(eventsResult.NextPageToken))
                {
                    var loaderdetails = "Getting next " + request.MaxResults + " calendars, ";
                    _logger.JalviviaInformation(loaderdetails);

                    request.PageToken = eventsResult.NextPageToken;

                    eventsResult = _retryPolicy.Execute(() => request.Execute());
                    result.AddRange(eventsResult.Items.Where(x => x.End.DateTimeDateTimeOffset < stopInterval).ToList());

                    string msg = "found " + result.Count + " calendar resources in total.";
                    _logger.JalviviaInformation(msg);
                }

                // the next sync cookie, always update it by the result now.
                syncCookie = eventsResult.NextSyncToken;

                return result;
            }
            catch (Exception ex)
            {
                // Any failure returns an empty list rather than throwing. The caller cannot tell
                // it apart from a calendar with no events.
                _logger.JalviviaError(ex, "Error when running GetCalendarEvents: " + ex.Message);
                return new List<Event>();
            }
        }

        private bool IsSpecialGoogleApiCancelledMeetingDate(DateTimeOffset? date)
        {
            // A null date is never treated as the marker. Any year before 2001 is.
            return date.HasValue ? (date.Value.Year < 2001) : false;
        }

        private List<Event> FilterOutEventsOutsideSyncWindow(IList<Event> events, DateTimeOffset syncWindowEnd)
        {
            List<Event> result = new List<Event>();
            // Both window ends are exclusive: events must end after now minus 7 days and before
            // syncWindowEnd.
            DateTime syncWindowStart = DateTime.UtcNow.AddDays(-7D); // see seven days back in time.

            foreach (var calEvent in events)
            {
                // This branch matches cancelled instances whose id is "<base>_" followed by a
                // "yyyyMMddTHHmmssK" timestamp ending in Z. The window test is then made on that
                // parsed time, because End holds no date-time for them.
                if (calEvent.Status == "cancelled" && calEvent.Id.Contains("_") &&
                    calEvent.Id.EndsWith("Z") && DateTimeOffset.TryParseExact(calEvent.Id.Substring(calEvent.Id.IndexOf('_') + 1), "yyyyMMddTHHmmssK", null, System.Globalization.DateTimeStyles.None, out var id))
                {
                    // google allows cancelled instances of diff for certain events, when they are cancelled the event.end.dateTime will be null
                    // and instead the date will be encoded in the ID of the event
                    if (id > syncWindowStart && id < syncWindowEnd)
                    {
                        result.Add(calEvent);
                    }
                }
                else if (IsSpecialGoogleApiCancelledMeetingDate(calEvent.End.DateTimeDateTimeOffset) || (calEvent.End.DateTimeDateTimeOffset > syncWindowStart &&
                        calEvent.End.DateTimeDateTimeOffset < syncWindowEnd))
                {
                    result.Add(calEvent);
                }
            }

            return result;
        }

        public bool UpdateCalendarEvent(string calendarid, string eventid, Event updatedevent)
        {
            try
            {
                var request = this.GetCalendarService().Events.Update(updatedevent, calendarid, eventid);
                request.SendUpdates = EventsResource.UpdateRequest.SendUpdatesEnum.All;
                request.Execute();
                return true;
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "Problem updating event");
                return false;
            }
        }

        public bool PatchCalendarEvent(string calendarid, string eventid, Event updatedevent, bool updatedConferenceData = false)
        {
            try
            {
                var request = this.GetCalendarService().Events.Patch(updatedevent, calendarid, eventid);

                if (updatedConferenceData)
                {
                    // Without ConferenceDataVersion 1, the service ignores changes to
                    // conferenceData in the patch body.
                    request.ConferenceDataVersion = 1;
                }

                request.SendUpdates = EventsResource.PatchRequest.SendUpdatesEnum.All;
                request.Execute();

                return true;
            }
            catch (Exception ex)
            {
                // Every failure, not only etag conflicts, logs the attempted body and makes an
                // extra Get to log the server's current copy.
                var json = JsonConvert.SerializeObject(updatedevent, Formatting.Indented);
                _logger.JalviviaError(ex, "Problem patching event");
                _logger.JalviviaError(ex, $"(DEBUG): In memory info: Calendar id: {calendarid}, event id: {eventid}, event object to update: {json}");

                var data = JsonConvert.SerializeObject(GetCalendarEventOrNull(calendarid, eventid), Formatting.Indented);
                _logger.JalviviaError(ex, "(DEBUG): " + data);


                // exponential backoff patching
                var retryDelayInMilliseconds = new int[] { 1000, 2000, 4000, 8000, 10000 };

                // two approaches that we repeat on every exponential retry loop, first we update the etag with the content we want to have
                // causing no failure, and the second we update the description with the new data. In reality only one of them will succeed 
                // on a time, but they will both succeed at the end of the day, if we should even get there. If exponential doesn't do it for us
                // then probably we will never do it, so we have to log in the tasks table a retry time, which we never see right now for some reason
                // causing the information to disappear entirely.
                bool patchWithoutModifyingEtag = true;

                // We got an etag error again, now we have to try it again after a number of backoff steps to see if there is anything we can do about it
                // https://en.wikipedia.org/wiki/Exponential_backoff
                if (ex.Message.Contains("412"))
                {
                    // Five attempts wait 1, 2, 4, 8 and 10 seconds, blocking the calling thread
                    // for up to 25 seconds in all. Only the Description of updatedevent is
                    // re-applied. Its other fields are not retried.
                    for (int i = 0; i < retryDelayInMilliseconds.Length; i++)
                    {
                        try
                        {
                            System.Threading.Thread.Sleep(retryDelayInMilliseconds[i]);

                            // First we run it without bringing in the etag, then bring it in.
                            Event newEvent = null;

                            // Odd attempts send a fresh Event with just Id and Description and no
                            // etag. Even attempts send the server's current copy, carrying its
                            // latest etag.
                            if (patchWithoutModifyingEtag)
                            {
                                newEvent = new Event();
                                newEvent.Description = updatedevent.Description;
                                newEvent.Id = eventid;

                                _logger.JalviviaInformation($"Attempt {i + 1}: New Event");
                            }
                            else
                            {
                                newEvent = GetCalendarEventOrNull(calendarid, eventid);
                                _logger.JalviviaInformation($"Attempt {i + 1} Event from calendar: etag: {newEvent.ETag}");

                                newEvent.Description = updatedevent.Description;
                            }

                            var retryRequest = this.GetCalendarService().Events.Patch(newEvent, calendarid, eventid);
                            retryRequest.SendUpdates = EventsResource.PatchRequest.SendUpdatesEnum.All;
                            retryRequest.Execute();

                            _logger.JalviviaInformation($"Attempt {i + 1} - exponential backoff {retryDelayInMilliseconds[i]} ms: Success");

                            return true;
                        }
                        catch (Exception rex)
                        {
                            // sometimes we fail on old events that can never been saved, so just log them.
                            var retryEvent = GetCalendarEventOrNull(calendarid, eventid);
                            _logger.JalviviaError(rex, $"etag: {retryEvent?.ETag}, exponential backoff {retryDelayInMilliseconds[i]} ms: Failed");
                        }

                        // Switches between the two body shapes for the next attempt.
                        patchWithoutModifyingEtag = !patchWithoutModifyingEtag;
                    }

                    _logger.JalviviaError(ex, "PatchCalendarEvent with exponential backoff exhausted. Patching failed.");
                }

                return false;
            }
        }

        public bool DeleteCalendarEvent(string calendarid, string eventid)
        {
            try
            {
                var request = this.GetCalendarService().Events.Delete(calendarid, eventid);
                request.Execute();
                return true;
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "Problem deleting event");
                return false;
            }
        }

        /// <summary>
        /// Get Calendar Event or null if it does not exist
        /// </summary>
        public Event GetCalendarEventOrNull(string calendarid, string eventid)
        {
            try
            {
                // Any exception, not only a missing event, becomes null.
                return this.GetCalendarEvent(calendarid, eventid);
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "Error when running GetCalendarEvent: " + ex.Message);
                return null;
            }
        }

        public Event GetCalendarEvent(string calendarid, string eventid)
        {
            var request = GetCalendarService().Events.Get(calendarid, eventid);
            // API errors throw from here, and callers that need null use GetCalendarEventOrNull.
            var result = request.Execute();

            if (result != null)
            {
                _logger.JalviviaInformation("GetCalendarEvent: Found");
            }

            return result;
        }

        /// <summary>
        /// Subscribe for calendar updates, append notifications to the given address
        /// </summary>
        public async Task<Channel> SubscribeToCalendar(string subscriptionId, string calendarid, string address, TimeSpan timeToLive)
        {
            var watchRequest = GetWatchRequest(subscriptionId, calendarid, address, timeToLive);
            return await watchRequest.ExecuteAsync();
        }

        /// <summary>
        /// Subscribe for calendar updates for the given calendars, append notifications for all calendars to the given address
        /// </summary>
        /// <param name="calendars">Item1 is the subscription ID, Item2 is the calendar ID</param>
        /// <returns>One CalendarSubscriptionResult per input pair. If a subscription request gets throttled, then
        /// it it added to remainingrequests and retried until success or too many retries. Check channel to verify
        /// if the subscription succeeded, check IsThrottled and ErrorCode/ErrorMessage if not</returns>
        /// <remarks>
        /// https://googleapis.dev/dotnet/Google.Apis.Calendar.v3/latest/api/Google.Apis.Calendar.v3.CalendarService.html
        ///
        /// The calendars.update, calendars.delete, acl.insert, acl.update, and acl.delete methods are non-idempotent, 
        /// unless they are used with the ETag header field. 
        /// Please see the ETags documentation for further information.
        /// 
        /// If you are using service accounts, you need to rely on domain delegation. This is simply telling Google that the service account is delegated to access the calendar data on behalf of your end user.
        /// To allow service accounts to create channels, I had to add the domain of the service accounnt
        /// because then-otherwise the error is misleading (authError). The webhook server requires https.
        /// </remarks>
        public async Task<List<CalendarSubscriptionResult>> SubscribeToCalendarsBatchAsync(List<(string subscriptionId, string calendarId)> calendars, string address, TimeSpan timeToLive, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(calendars);

            if (calendars.Count > _maxBatchSize)
            {
                throw new ArgumentException($"Can handle at most {_maxBatchSize} calendars in one batch", nameof(calendars));
            }

            // The subscription ID becomes the channel Id, so duplicates are rejected before
            // anything is sent, using ordinal comparison.
            if (calendars.Any(x => string.IsNullOrWhiteSpace(x.calendarId) || string.IsNullOrWhiteSpace(x.subscriptionId)) ||
                    calendars.Select(x => x.subscriptionId).Distinct(StringComparer.Ordinal).Count() != calendars.Count)
            {
                throw new ArgumentException("Each calendar must have a calendar ID and a unique, nonempty subscription ID", nameof(calendars));
            }

            // Results keep the input order. remainingRequests holds these same objects, so the
            // callbacks update the returned list directly.
            List<CalendarSubscriptionResult> results = calendars.Select(x => new CalendarSubscriptionResult
            {
                SubscriptionId = x.subscriptionId,
                CalendarId = x.calendarId
            }).ToList();

            List<CalendarSubscriptionResult> remainingRequests = results.ToList();

            TimeSpan initialRetryDelay = TimeSpan.FromSeconds(10);
            int retryIndex = 0;

            // There is at most one first batch plus five retries. Waits are 10, 20, 40, 80 and 160
            // seconds, each raised to the longest Retry-After seen in that round.
            while (remainingRequests.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();

                BatchRequest batchRequest = new BatchRequest(GetCalendarService());
                // The list is copied and cleared before executing, so throttled callbacks can add
                // to remainingRequests for the next round.
                List<CalendarSubscriptionResult> currentRequests = remainingRequests.ToList();
                remainingRequests.Clear();

                TimeSpan retryAfter = TimeSpan.Zero;

                foreach (CalendarSubscriptionResult result in currentRequests)
                {
                    var watchRequest = GetWatchRequest(result.SubscriptionId, result.CalendarId, address, timeToLive);

                    batchRequest.Queue<Channel>(watchRequest, (content, error, i, message) =>
                    {
                        // Result objects are reused across rounds, so earlier errors are cleared
                        // before this response is recorded.
                        result.ErrorMessage = null;
                        result.ErrorCode = null;
                        result.IsThrottled = false;

                        // A subscription counts as made only when the status, the error and the
                        // content all say so. Only then is Channel set.
                        if (message.IsSuccessStatusCode && error == null && content != null)
                        {
                            result.Channel = content;
                            return;
                        }

                        result.ErrorCode = message.StatusCode.ToString();
                        result.ErrorMessage = error?.Message ?? $"Response from server was {message.StatusCode} ({(int)message.StatusCode})";
                        result.IsThrottled = IsSubscriptionThrottled(message.StatusCode, error);

                        if (result.IsThrottled)
                        {
                            remainingRequests.Add(result);

                            // Retry-After may be a delta or an absolute date. A date becomes its
                            // distance from now, and neither form gives zero. For example, a
                            // 30-second Retry-After at retryIndex 1 raises the 20-second wait to
                            // 30 seconds.
                            var requestedRetryAfter = message.Headers.RetryAfter?.Delta ?? (message.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow) ?? TimeSpan.Zero;
                            if (requestedRetryAfter > retryAfter)
                            {
                                retryAfter = requestedRetryAfter;
                            }
                        }
                    });
                }

                _logger.JalviviaDebug($"Subscribing to calendar updates in a batch for {currentRequests.Count} calendars");

                try
                {
                    await batchRequest.ExecuteAsync(cancellationToken);
                }
                catch (Google.GoogleApiException apiException) when (IsSubscriptionThrottled(apiException.HttpStatusCode, apiException.Error))
                {
                    // Some request errors from Google's batch handling may not call the success or error handler after a whole-batch fault.
                    // https://issuetracker.google.com/issues/36334143
                    // Do not throw on retryable throttling; keep the not-yet-subscribed calendars for the backoff retry loop.
                    foreach (var missingResult in currentRequests.Where(x => x.Channel == null && !remainingRequests.Contains(x)))
                    {
                        missingResult.ErrorCode = apiException.HttpStatusCode.ToString();
                        missingResult.ErrorMessage = apiException.Error?.Message ?? apiException.Message;
                        missingResult.IsThrottled = true;
                        remainingRequests.Add(missingResult);
                    }
                }

                if (remainingRequests.Count == 0)
                {
                    break;
                }

                // Checked after the batch, so _maxRetries is 5 waits and six batches in all.
                if (retryIndex >= _maxRetries)
                {
                    _logger.JalviviaWarning($"Exceeded max retries for {remainingRequests.Count} throttled calendar subscriptions");
                    break;
                }

                TimeSpan retryDelay = GetExponentialRetryDelay(initialRetryDelay, retryIndex);
                if (retryAfter > retryDelay)
                {
                    retryDelay = retryAfter;
                }

                _logger.JalviviaInformation($"Calendar subscriptions were throttled, waiting {retryDelay.TotalSeconds} seconds until retry");
                await Task.Delay(retryDelay, cancellationToken);
                retryIndex++;
            }

            return results;
        }

        private static bool IsSubscriptionThrottled(System.Net.HttpStatusCode statusCode, RequestError error)
        {
            // Every 403 counts as throttling, whatever its reason, so it is retried until the
            // retries run out.
            return statusCode == System.Net.HttpStatusCode.TooManyRequests ||
                    statusCode == System.Net.HttpStatusCode.Forbidden;
        }

        private EventsResource.WatchRequest GetWatchRequest(string subscriptionId, string calendarid, string address, TimeSpan timeToLive)
        {
            var requestBody = new Channel
            {
                Id = subscriptionId,
                Address = address,
                Type = "web_hook",
                Params__ = new Dictionary<string, string>
                {
                    { "ttl", timeToLive.TotalSeconds.ToString() }
                }
            };

            var request = GetCalendarService().Events.Watch(requestBody, calendarid);
            request.EventTypes = EventsResource.WatchRequest.EventTypesEnum.Default;

            return request;
        }
    }
}
