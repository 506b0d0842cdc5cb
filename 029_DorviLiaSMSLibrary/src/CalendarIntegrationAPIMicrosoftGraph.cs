/*
 * Reads and changes Microsoft Graph calendars for the meeting sync and turns events into Meeting
 * objects. Calendars are cut into slices of batchMaxSize, and each slice's update request is
 * awaited in turn. The queue variants push each result into a shared ConcurrentQueue and add its
 * meeting count to _calendarUpdateMeetingsInQueue, and they pause while that count is at or above
 * the configured limit. A sync cookie is the next URL to request, and it is checked against the
 * experimental track-changes setting before it is reused. The synchronous overrides block on Graph
 * calls that run through AsyncRetryPolicy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Graph.Users.Item.CalendarView;
using Microsoft.Graph.Users.Item.CalendarView.Delta;
using Microsoft.Kiota.Abstractions;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Metrics;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Appliance.Core.Library.StatusUpdating;
using DorviLia.Core.Integrations;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.CalendarIntegration;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.Profiling;

// ReSharper disable once CheckNamespace
namespace DorviLia.SMS.Library
{
	public partial class CalendarIntegrationAPIMicrosoftGraph : CalendarIntegrationAPIAbstract
	{
		/// <summary>
		/// Default endpoint only: the constructor replaces it with settings.MicrosoftGraphApiUrl,
		/// and that value is what LogOutboundIp receives.
		/// </summary>
		private readonly string apiUrl = GraphUrlConfigs.GRAPH.ApiUrl;
		/// <summary>
		/// Replaced by MicrosoftGraphBatchSize in the constructor; it is both the number of
		/// calendars per slice and the number of events collected per extended-property batch.
		/// </summary>
		private int batchMaxSize = 20;
		/// <summary>
		/// Caps how many events one calendar gives to a single batch in GetMeetingsForBatch, so
		/// that a calendar with many events cannot fill the whole batch.
		/// </summary>
		private const int batchMaxPerCalendar = 4;
		private const int maxRetries = 5;
		private readonly SkypeTemplateInserter skypeTemplateInserter;
		private readonly TemplateInserterFactory _templateInserterFactory;
		private readonly ILogger<CalendarIntegrationAPIMicrosoftGraph> _logger;
		private readonly IHybridCalendarIntegration _hybridCalendarIntegration;
		private readonly IMeetingProfilers _meetingProfilers;
		private readonly IMiniProfiler _joinMiniProfiler;
		private readonly RequestRestartService requestRestartService;
		private readonly NotificationManager _notificationManager;
		private readonly CalendarSyncMetrics _calendarSyncMetrics;
		private readonly IGraphPolycomTokenUpdater _graphPolycomTokenUpdater;

		/// <summary>
		/// Number of meetings sitting in the update queue; it is raised with Interlocked.Add as
		/// updates are enqueued, and WaitIfQueueIsFull polls it.
		/// </summary>
		private int _calendarUpdateMeetingsInQueue = 0;
		/// <summary>
		/// From GraphMaxMeetingUpdateQueue; with a value of 0 the test 0 &gt;= 0 holds, so the wait
		/// lasts until a restart is requested.
		/// </summary>
		private readonly int _maxCalendarUpdateMeetingsInQueue;

		private GraphServiceClient? Client { get; }

		private string[] allEventProperties = new string[]{"id","createdDateTime","lastModifiedDateTime","changeKey","categories","transactionId","originalStartTimeZone","originalEndTimeZone","iCalUId","reminderMinutesBeforeStart","isReminderOn","hasAttachments","subject","bodyPreview","importance","sensitivity","isAllDay","isCancelled","isOrganizer","responseRequested","seriesMasterId","showAs","type","webLink","onlineMeetingUrl","isOnlineMeeting","onlineMeetingProvider","allowNewTimeProposals","occurrenceId","isDraft","hideAttendees","responseStatus","body","start","end","location","locations","recurrence","attendees","organizer","onlineMeeting"};

		/// <summary>
		/// Single-value extended property ids in Graph's type, GUID and id or name form. All seven
		/// are requested together by the expand string below, and events are matched on the first
		/// one.
		/// </summary>
		private const string cleanGlobalObjectIdPropertyId = "Binary {6ED8DA90-450B-101B-98DA-00AA003F1305} Id 0x23";
		private const string onlineMeetingConfLinkPropertyId = "String {00020329-0000-0000-C000-000000000046} Name OnlineMeetingConfLink";
		private const string onlineMeetingExternalLinkPropertyId = "String {00020329-0000-0000-C000-000000000046} Name OnlineMeetingExternalLink";
		private const string ucInbandPropertyId = "String {00020329-0000-0000-C000-000000000046} Name UCInband";
		private const string ucMeetingSettingPropertyId = "String {00020329-0000-0000-C000-000000000046} Name UCMeetingSetting";
		private const string teamsVtcConferenceIdPropertyId = "String {00020329-0000-0000-C000-000000000046} Name TeamsVtcConferenceId";
		private const string isRecurringPropertyId = "Boolean {6ED8DA90-450B-101B-98DA-00AA003F1305} Id 0x5";

		/// <summary>
		/// Constant interpolation that gives the same $expand text
		/// BuildSingleValueExtendedPropertyFilter would build from these seven ids in this order.
		/// </summary>
		private const string allRelevantExtendedPropertiesExpandString = $"singleValueExtendedProperties($filter=id eq '{cleanGlobalObjectIdPropertyId}' or id eq '{onlineMeetingConfLinkPropertyId}' or id eq '{onlineMeetingExternalLinkPropertyId}' or id eq '{ucInbandPropertyId}' or id eq '{ucMeetingSettingPropertyId}' or id eq '{isRecurringPropertyId}' or id eq '{teamsVtcConferenceIdPropertyId}')";

		public CalendarIntegrationAPIMicrosoftGraph(ILogger<CalendarIntegrationAPIMicrosoftGraph> logger, ILogger<GraphPolycomTokenUpdater> tokenUpdaterLogger, ApplicationSettings settings, IMCUIntegrationManager mcuManager, IDbConnectionFactory dbConnectionFactory, RecurringMeetingRepository recurringMeetingRepository, ScheduledMeetingRepository scheduledMeetingRepository, IUriReservationsRepository uriReservationsRepository, VMRPoolManager vmrPoolManager, EndpointRepository endpointRepository, UnbookRoomRepository unbookRoomRepository, SkypeTemplateInserter skypeTemplateInserter, TemplateInserterFactory templateInserterFactory, CoreMeetingRepository coremeetingrepository, Engine engine, JoinMatchingHelper matchinghelper, StatusDataManager statusDataManager, RequestRestartService requestRestartService, IProvisionedGatewayRepository provisionedGatewayRepository, IConnectivityPreferenceChecker connectivityPreferenceChecker, IHybridCalendarIntegration hybridCalendarIntegration, IMeetingProfilers meetingProfilers, IMiniProfiler joinMiniProfiler, MeetingParticipantEntrypointRepository meetingParticipantEntrypointRepository, IRequestAdapter? requestAdapter, IGraphPolycomTokenUpdater? graphPolycomTokenUpdater, NotificationManager notificationManager, CalendarSyncMetrics calendarSyncMetrics) : base(logger, settings, mcuManager, scheduledMeetingRepository, recurringMeetingRepository, uriReservationsRepository, vmrPoolManager, endpointRepository, unbookRoomRepository, dbConnectionFactory, coremeetingrepository, engine, matchinghelper, statusDataManager, provisionedGatewayRepository, connectivityPreferenceChecker, meetingProfilers, meetingParticipantEntrypointRepository)
		{
			_logger = logger;
			_hybridCalendarIntegration = hybridCalendarIntegration;
			_joinMiniProfiler = joinMiniProfiler;
			_notificationManager = notificationManager;
			_calendarSyncMetrics = calendarSyncMetrics;
			// The client secret is stored encrypted in settings and is decrypted here; calendar
			// traffic goes through the proxy that the factory builds.
			var graphClient = new MicrosoftGraphApiClient(settings.GraphClientId, settings.GraphTenantId, EncryptionHelper.tryDecrypt(settings.GraphClientSecret), WebProxyFactory.CreateWebProxyForCalendars(settings), settings.MicrosoftGraphApiUrl, settings.MicrosoftGraphAuthUrl);
			Client = graphClient.Client;

			// An injected adapter replaces the client's own adapter, so every later call through
			// Client, including those made by the token updater created below, goes through it.
			if (requestAdapter != null)
			{
				Client.RequestAdapter = requestAdapter;
			}

			if (graphPolycomTokenUpdater != null)
			{
				_graphPolycomTokenUpdater = graphPolycomTokenUpdater;
			}
			else
			{
				// Without an injected updater, one is built on the same Client and retry policy
				// that this class uses.
				_graphPolycomTokenUpdater = new GraphPolycomTokenUpdater(Client, AsyncRetryPolicy, tokenUpdaterLogger);
			}

			this.skypeTemplateInserter = skypeTemplateInserter;
			_templateInserterFactory = templateInserterFactory;
			this.requestRestartService = requestRestartService;
			this._meetingProfilers = meetingProfilers;
			apiUrl = settings.MicrosoftGraphApiUrl;
			_maxCalendarUpdateMeetingsInQueue = settings.AdvancedSettings.GraphMaxMeetingUpdateQueue;
			// Must be positive, because the slicing loops step by this value.
			batchMaxSize = settings.AdvancedSettings.MicrosoftGraphBatchSize;
			LogOutboundIp.Log(apiUrl);
		}

		/// <summary>
		/// Example: ("a", "b") gives singleValueExtendedProperties($filter=id eq 'a' or id eq 'b').
		/// The separator test compares each entry with Last() by value, so an entry equal to the
		/// last id gets no " or " after it; the ids should be distinct. No arguments give an empty
		/// $filter=.
		/// </summary>
		private string BuildSingleValueExtendedPropertyFilter(params string[] extendedProperties)
		{
			StringBuilder extendedPropertiesBuilder = new();
			extendedPropertiesBuilder.Append("singleValueExtendedProperties($filter=");

			foreach (var property in extendedProperties)
			{
				extendedPropertiesBuilder.Append($"id eq '{property}'");

				if (property != extendedProperties.Last())
				{
					extendedPropertiesBuilder.Append(" or ");
				}
			}

			extendedPropertiesBuilder.Append(")");

			return extendedPropertiesBuilder.ToString();
		}
		public override bool SupportsHybridCalendar { get { return true; } }
		/// <summary>
		/// A cookie is reused only if it is an https URL of the kind the current mode produces: a
		/// calendarView/delta link when experimental track-changes is off, any other link when it
		/// is on. Changing that setting therefore rejects every stored cookie, and the next request
		/// is a fresh full-window sync.
		/// </summary>
		private bool IsValidGraphSyncCookie(string syncCookie)
		{
			if (string.IsNullOrEmpty(syncCookie))
			{
				return false;
			}

			if (!syncCookie.StartsWith("https://"))
			{
				return false;
			}

			var isDeltaLink = syncCookie.Contains("calendarView/delta", StringComparison.OrdinalIgnoreCase);

			if (isDeltaLink && GetCurrentConfiguration().AdvancedSettings.MicrosoftGraphUseExperimentalTrackChangesHeaderAndExit)
			{
				return false;
			}

			if (!isDeltaLink && !GetCurrentConfiguration().AdvancedSettings.MicrosoftGraphUseExperimentalTrackChangesHeaderAndExit)
			{
				return false;
			}

			return true;
		}

		public bool ThrowExceptionOnGetUpdatesError {
			get;
			set;
		}

		/// <summary>
		/// Without an organizer email the method reports invalid and not updated without calling
		/// Graph; otherwise it blocks on the async check and unpacks its two flags.
		/// </summary>
		public override bool VerifyAndUpdateCalendarWithDialInInfo(ApplicationSettings appSettings, ScheduledMeeting scheduledMeeting, string inviteMessage, out bool bodyUpdated)
		{
			if (string.IsNullOrEmpty(scheduledMeeting.meeting.organizer_email))
			{
				bodyUpdated = false;
				return false;
			}

			var task = VerifyAndUpdateCalendarWithDialInInfoAsync(scheduledMeeting, inviteMessage);
			var result = task.GetAwaiter().GetResult();
			bodyUpdated = result.IsUpdated;
			return result.IsValid;
		}

		/// <summary>
		/// Picks the first event carrying the clean global object id property (id compared
		/// case-insensitively) whose value matches exactly; it returns null for a null or empty
		/// Value.
		/// </summary>
		Microsoft.Graph.Models.Event? FilterMeetingWithCleanGlobalObjectId(EventCollectionResponse response, string cleanGlobalObjectId)
		{
			return response.Value?.FirstOrDefault(x => x.SingleValueExtendedProperties?.FirstOrDefault(y => string.Equals(y.Id, cleanGlobalObjectIdPropertyId, StringComparison.OrdinalIgnoreCase) && y.Value == cleanGlobalObjectId) != null);
		}

		/// <summary>
		/// Slices are fetched one after another, and results keep slice order. Example: 45
		/// calendars with batchMaxSize 20 give slices 0–19, 20–39 and 40–44, so three blocking
		/// calls.
		/// </summary>
		internal List<CalendarUpdate<Microsoft.Graph.Models.Event>> GetUpdatesBatch(List<CalendarUpdateParameters> calendars)
		{
			List<CalendarUpdate<Microsoft.Graph.Models.Event>> calendarUpdates = new();

			for (int i = 0; i < calendars.Count; i += batchMaxSize)
			{
				calendarUpdates.AddRange(GetUpdatesBatchAsync(calendars.Skip(i).Take(batchMaxSize).ToList()).GetAwaiter().GetResult());
			}

			return calendarUpdates;
		}

		/// <summary>
		/// Polls once a second and logs once when waiting starts and once with the elapsed time at
		/// the end. A requested restart ends the wait even if the queue is still full.
		/// </summary>
		private void WaitIfQueueIsFull()
		{
			var stopWatch = Stopwatch.StartNew();
			var loggedWaiting = false;

			while (_calendarUpdateMeetingsInQueue >= _maxCalendarUpdateMeetingsInQueue)
			{
				if (requestRestartService is { IsRestartRequested: true })
					break;

				if (!loggedWaiting)
				{
					loggedWaiting = true;
					_logger.JalviviaDebug("Waiting before fetching more meetings because queue is full");
				}

				Thread.Sleep(TimeSpan.FromSeconds(1));
			}

			if (loggedWaiting)
			{
				_logger.JalviviaDebug($"Waited {stopWatch.Elapsed} before fetching more meetings because queue was full");
			}
		}

		/// <summary>
		/// Waits for queue room before each slice and then checks for a restart, because a restart
		/// also breaks out of the wait. Each update is enqueued before its meeting count is added
		/// to the counter.
		/// </summary>
		private void GetUpdatesBatchToQueue(List<CalendarUpdateParameters> calendars, ConcurrentQueue<CalendarUpdate<Microsoft.Graph.Models.Event>> calendarUpdatesQueue)
		{
			for (int i = 0; i < calendars.Count; i += batchMaxSize)
			{
				WaitIfQueueIsFull();
				if (requestRestartService is { IsRestartRequested: true })
				{
					this._logger.JalviviaInformation("Restart requested, aborting GetUpdatesBatchToQueue");
					break;
				}

				var calendarUpdates = GetUpdatesBatchAsync(calendars.Skip(i).Take(batchMaxSize).ToList()).GetAwaiter().GetResult();

				foreach (var calendarUpdate in calendarUpdates)
				{
					calendarUpdatesQueue.Enqueue(calendarUpdate);
					Interlocked.Add(ref _calendarUpdateMeetingsInQueue, calendarUpdate.Meetings.Count);
				}
			}
		}

		/// <summary>
		/// Deals whole slices round-robin, so each chunk holds complete batches. Example: 70
		/// calendars, batchMaxSize 20 and 3 chunks give slices of 20, 20, 20 and 10; chunk 0 gets
		/// calendars 0–19 and 60–69, chunk 1 gets 20–39 and chunk 2 gets 40–59.
		/// </summary>
		internal List<List<CalendarUpdateParameters>> SplitIntoBatchableChunks(List<CalendarUpdateParameters> calendars, int numChunks)
		{
			List<List<CalendarUpdateParameters>> chunks = new(numChunks);

			for (int i = 0; i < numChunks; i++)
			{
				chunks.Add(new List<CalendarUpdateParameters>());
			}

			var chunkIndex = 0;
			for (int i = 0; i < calendars.Count; i += batchMaxSize)
			{
				chunks[chunkIndex].AddRange(calendars.Skip(i).Take(batchMaxSize));
				chunkIndex = (chunkIndex + 1) % numChunks;
			}

			return chunks;
		}

		/// <summary>
		/// Each parallel worker runs the sequential queue loop on its own chunk, sharing the queue
		/// and the counter. Workers check the limit separately, so the count can pass the limit by
		/// what several slices in flight add.
		/// </summary>
		private void GetUpdatesBatchToQueueConcurrently(List<CalendarUpdateParameters> calendars, ConcurrentQueue<CalendarUpdate<Microsoft.Graph.Models.Event>> calendarUpdatesQueue)
		{
			var maxConcurrentBatches = GetCurrentConfiguration().AdvancedSettings.MicrosoftGraphMaxConcurrentBatches;
			// One worker, or calendars that fit into a single slice, gain nothing from splitting,
			// so the sequential path is used.
			if (maxConcurrentBatches <= 1 || calendars.Count <= batchMaxSize)
			{
				GetUpdatesBatchToQueue(calendars, calendarUpdatesQueue);
				return;
			}

			var calendarChunks = SplitIntoBatchableChunks(calendars, maxConcurrentBatches);
			// The parallel loop indexes chunks by worker number, so the list must have exactly
			// maxConcurrentBatches entries.
			if (calendarChunks.Count != maxConcurrentBatches)
			{
				throw new Exception("SplitListIntoChunks returned wrong number of chunks");
			}

			Parallel.For(0, maxConcurrentBatches, threadNumber =>
			{
				GetUpdatesBatchToQueue(calendarChunks[threadNumber], calendarUpdatesQueue);
			});
		}

		/// <summary>
		/// Takes events round-robin from the calendars, starting at calendarIndex, up to
		/// batchMaxPerCalendar per calendar and batchMaxSize in total. It stops early when it comes
		/// back to a calendar it already visited. Drained calendars are removed from both
		/// collections, and the ref index is left where the next call should resume. The list must
		/// be non-empty and the index in range.
		/// </summary>
		private List<Event> GetMeetingsForBatch(Dictionary<string, List<Event>> eventsToLoadFor, List<string> calendars, ref int calendarIndex)
		{
			var batchIds = new List<Event>();
			var calendarsHandled = new List<string>();

			do
			{
				var currentCalendar = calendars[calendarIndex];
				if (calendarsHandled.Contains(currentCalendar))
				{
					break;
				}

				calendarsHandled.Add(currentCalendar);

				var eventsForCalendar = eventsToLoadFor[currentCalendar];
				// Example with batchMaxSize 20: A has 10 events, B 2 and C 1. A gives 4, B gives 2
				// and is removed, C gives 1 and is removed, the index wraps to A, which was
				// already visited, so the batch holds 7.
				var addToBatch = Math.Min(Math.Min(batchMaxSize - batchIds.Count, batchMaxPerCalendar), eventsForCalendar.Count);

				batchIds.AddRange(eventsForCalendar.Take(addToBatch));
				eventsForCalendar.RemoveRange(0, addToBatch);

				if (eventsForCalendar.Count == 0)
				{
					eventsToLoadFor.Remove(currentCalendar);
					// After a removal the next calendar moves into this index, so the index is not
					// advanced.
					calendars.RemoveAt(calendarIndex);
				}
				else
				{
					calendarIndex++;
				}

				if (calendarIndex == calendars.Count)
				{
					calendarIndex = 0;
				}
			} while (batchIds.Count < batchMaxSize && calendars.Any());

			return batchIds;
		}

		/// <summary>
		/// Rebuilds batchRequestIdToMeetingId so the caller can map each batch response step back
		/// to its meeting. Every meeting id must be present in idToCalendarMap, because the indexer
		/// is used without a check.
		/// </summary>
		private async Task<BatchResponseContentCollection> BatchGetExtendedProperties(IEnumerable<string> meetingIds, Dictionary<string, string> idToCalendarMap, Dictionary<string, string> batchRequestIdToMeetingId)
		{
			batchRequestIdToMeetingId.Clear();
			// 20 is the most steps Graph accepts in one $batch request.
			var batchRequest = new BatchRequestContentCollection(Client, 20);

			foreach (var meetingId in meetingIds)
			{
				var request = ((BaseGraphServiceClient)Client).Users[idToCalendarMap[meetingId]].Events[meetingId]
					.ToGetRequestInformation(x =>
					{
						// Only the iCalUId and the filtered extended properties are fetched for
						// each event.
						x.QueryParameters.Select = new[] { "ICalUid", "SingleValueExtendedProperties" };
						x.QueryParameters.Expand = new[] { allRelevantExtendedPropertiesExpandString };
					});

				var requestId = await batchRequest.AddBatchRequestStepAsync(request);
				batchRequestIdToMeetingId.Add(requestId, meetingId);
			}

			_logger.JalviviaDebug($"Getting batch properties for {batchRequestIdToMeetingId.Count} meetings");

			var batchResponse = await AsyncRetryPolicy.ExecuteAsync(() => Client.Batch.PostAsync(batchRequest));
			// The status codes are read only to log how many step responses came back.
			var statusCodes = await batchResponse.GetResponsesStatusCodesAsync();

			_logger.JalviviaDebug($"Batch response had {statusCodes.Count} items");

			return batchResponse;
		}

		/// <summary>
		/// Only 503 responses are logged. A null error gives a null status code, which is not 503,
		/// so the method returns.
		/// </summary>
		private void Log503Headers(ODataError error)
		{
			if (error?.ResponseStatusCode != (int)HttpStatusCode.ServiceUnavailable)
			{
				return;
			}

			if (error.ResponseHeaders != null)
			{
				foreach (var kvp in error.ResponseHeaders)
				{
					_logger.JalviviaDebug(kvp.Key + " - " + string.Join(", ", kvp.Value));
				}
			}
		}

		/// <summary>
		/// Without a usable cookie a new delta query is started over now to now plus
		/// FullSyncWindow. Otherwise the cookie is used as the full request URL.
		/// </summary>
		private Microsoft.Kiota.Abstractions.RequestInformation GetCalendarViewDeltaRequest(CalendarUpdateParameters calendarParams)
		{
			if (!IsValidGraphSyncCookie(calendarParams.SyncCookie))
			{
				return ((BaseGraphServiceClient)Client).Users[calendarParams.CalendarOrigin].CalendarView.Delta
					.ToGetRequestInformation(x =>
					{
						x.QueryParameters.StartDateTime = DateTime.UtcNow.ToString("O");
						x.QueryParameters.EndDateTime = DateTime.UtcNow.Add(FullSyncWindow).ToString("O");
					});
			}

			return new DeltaRequestBuilder(calendarParams.SyncCookie, this.Client.RequestAdapter)
				.ToGetRequestInformation();
		}

		/// <summary>
		/// Same choice as the delta request, but a plain calendarView with the Prefer
		/// odata.track-changes header, which is also sent when the cookie URL is reused.
		/// </summary>
		private Microsoft.Kiota.Abstractions.RequestInformation GetCalendarViewTrackChangesRequest(CalendarUpdateParameters calendarParams)
		{
			if (!IsValidGraphSyncCookie(calendarParams.SyncCookie))
			{
				return ((BaseGraphServiceClient)Client).Users[calendarParams.CalendarOrigin].CalendarView
					.ToGetRequestInformation(x =>
					{
						x.Headers.Add("Prefer", "odata.track-changes");
						x.QueryParameters.StartDateTime = DateTime.UtcNow.ToString("O");
						x.QueryParameters.EndDateTime = DateTime.UtcNow.Add(FullSyncWindow).ToString("O");
					});
			}

			return new CalendarViewRequestBuilder(calendarParams.SyncCookie, this.Client.RequestAdapter)
				.ToGetRequestInformation(x =>
				{
					x.Headers.Add("Prefer", "odata.track-changes");
				});
		}
		/// <summary>
		/// Lists the calendar view from now to FullSyncWindow, page by page, with the extended
		/// properties expanded. The view expands series into occurrences, so only the first
		/// meeting per global id is kept. A failing page ends the listing and returns what was
		/// collected.
		/// </summary>
		public override List<Meeting> GetAllFutureMeeting(string alias)
		{
			var result = new List<Meeting>();
			try
			{
				var page = AsyncRetryPolicy.ExecuteAsync(() => Client.Users[alias].CalendarView.GetAsync(x =>
				{
					x.QueryParameters.StartDateTime = DateTime.UtcNow.ToString("O");
					x.QueryParameters.EndDateTime = DateTime.UtcNow.Add(FullSyncWindow).ToString("O");
					x.QueryParameters.Expand = new string[] { allRelevantExtendedPropertiesExpandString };
				})).GetAwaiter().GetResult();

				while (page != null)
				{
					foreach (Event ev in page.Value ?? new List<Event>())
					{
						try
						{
							Meeting meeting = AnalyzeMeeting(ev, alias);
							// Keeps the first occurrence per global id; the Any scan makes this
							// quadratic in the number of meetings.
							if (!result.Any(x => x.cleanGlobalObjectId == meeting.cleanGlobalObjectId))
							{
								result.Add(meeting);
							}
						}
						catch (Exception ex)
						{
							_logger.JalviviaError(ex, "getAllFutureMeeting");
						}
					}

					if (string.IsNullOrEmpty(page.OdataNextLink))
						break;
					// The link is copied into a local so the lambda, which may be retried, always
					// requests the same page.
					string nextLink = page.OdataNextLink;
					page = AsyncRetryPolicy.ExecuteAsync(() => new CalendarViewRequestBuilder(nextLink, Client.RequestAdapter).GetAsync()).GetAwaiter().GetResult();
				}
			}
			catch (Exception ex)
			{
				_logger.JalviviaError(ex, "getAllFutureMeetings_outer");
			}

			return result;
		}

		/// <summary>
		/// One calendar through the same batch as GetUpdatedMeetings. The batch follows every next
		/// link, so no more changes remain afterwards. On error the cookie is left as it was and
		/// no meetings are returned.
		/// </summary>
		public override List<Meeting> GetUpdates(string calendarorigin, ref string syncCookie, ref bool moreChangesAvailable, bool isInitialSync)
		{
			// Cleared up front, because a single batched call already follows every page.
			moreChangesAvailable = false;
			if (string.IsNullOrEmpty(syncCookie))
			{
				_logger.JalviviaInformation($"Initial sync for {calendarorigin}.");
			}

			// Single holds because exactly one calendar is passed, so exactly one update comes
			// back.
			CalendarUpdate<Event> update = GetUpdatesBatch(new List<CalendarUpdateParameters> { new CalendarUpdateParameters { CalendarOrigin = calendarorigin, SyncCookie = syncCookie } }).Single();
			if (update.HasError)
			{
				_logger.JalviviaError($"Error retrieving calendar updates for {calendarorigin}. Code: {update.ErrorCode}. Message: {update.ErrorMessage}");
				return new List<Meeting>();
			}

			// The cookie is moved forward only after a successful update.
			syncCookie = update.SyncCookie;
			return update.Meetings;
		}

		/// <summary>
		/// Looks the meeting up in the organizer's mailbox by its clean global object id, with the
		/// relevant extended properties expanded. Returns null when no event there carries that id.
		/// </summary>
		private async Task<Event?> GetMeetingOnOrganizersCalendar(ScheduledMeeting scheduledMeeting)
		{
			string cleanGlobalObjectId = scheduledMeeting.meeting.cleanGlobalObjectId;
			var response = await AsyncRetryPolicy.ExecuteAsync(() => Client.Users[scheduledMeeting.CalendarAccountEmail].Events.GetAsync(x =>
			{
				x.QueryParameters.Filter = $"singleValueExtendedProperties/Any(ep: ep/id eq '{cleanGlobalObjectIdPropertyId}' and ep/value eq '{cleanGlobalObjectId}')";
				x.QueryParameters.Expand = new string[] { allRelevantExtendedPropertiesExpandString };
			}));
			// The server-side filter is checked again locally for an exact value match.
			return response == null ? null : FilterMeetingWithCleanGlobalObjectId(response, cleanGlobalObjectId);
		}

		public override void DeleteMeetingFromCalendar(string calendarId, string uniqueId)
		{
			// Deleting an event as organizer sends cancellations to the attendees; exceptions
			// reach the caller.
			AsyncRetryPolicy.ExecuteAsync(() => Client.Users[calendarId].Events[uniqueId].DeleteAsync()).GetAwaiter().GetResult();
		}

		public override void DeclineMeetingInviteForCalendar(string calendarId, string uniqueId)
		{
			// SendResponse true means the decline is sent to the organizer as well as recorded.
			AsyncRetryPolicy.ExecuteAsync(() => Client.Users[calendarId].Events[uniqueId].Decline.PostAsync(new Microsoft.Graph.Users.Item.Events.Item.Decline.DeclinePostRequestBody { SendResponse = true })).GetAwaiter().GetResult();
		}

		/// <summary>
		/// Occurrences are identified by global id together with their occurrence index.
		/// </summary>
		protected override bool IsSameOccurrence(Meeting x, Meeting y)
		{
			return x.cleanGlobalObjectId == y.cleanGlobalObjectId && x.RecurringInstanceIndex == y.RecurringInstanceIndex;
		}

		/// <summary>
		/// Orphan occurrences match on global id and on their original start.
		/// </summary>
		protected override bool IsSameOrphanOccurrence(Meeting x, Meeting y)
		{
			return x.cleanGlobalObjectId == y.cleanGlobalObjectId && x.RecurringInfo.OriginalStart == y.RecurringInfo.OriginalStart;
		}

		public override bool HandleNonUCMeeting(ScheduledMeeting scheduledMeeting)
		{
			// Always reports that the meeting was not handled here.
			return false;
		}
	}
}
