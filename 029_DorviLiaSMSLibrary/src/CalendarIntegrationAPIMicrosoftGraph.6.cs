/*
 * Applies the results of Microsoft Graph batch calls for calendar sync to CalendarUpdate objects.
 * One handler applies per-event extended-property loads and the other applies per-calendar event
 * pages or delta pages. Both walk the status code of each response in the batch and map its batch
 * request id back to a meeting or resource through dictionaries supplied by the caller. Failures
 * are caught per response, so one bad response does not stop the rest of the batch. A
 * ServiceException body is parsed as an OData error into ErrorCode and ErrorMessage, and
 * diagnostic headers are appended to the message.
 */
#nullable enable
#nullable disable warnings

using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Newtonsoft.Json;
using Polly;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log.ModernLog;
using System.Collections.Concurrent;
using System.Net;

namespace DorviLia.SMS.Library
{
	public partial class CalendarIntegrationAPIMicrosoftGraph : CalendarIntegrationAPIAbstract
	{
		/// <summary>
		/// Before the try, the dictionaries must contain every batch request id and mapped meeting
		/// id, and exactly one CalendarUpdate must match the calendar, or the exception escapes the
		/// whole loop.
		/// </summary>
		private async Task HandleExtendedPropertiesBatchResponse(
				BatchResponseContentCollection batchResponse,
				Dictionary<string, string> batchRequestIdToMeetingId,
				List<CalendarUpdate<Event>> calendarUpdates,
				Dictionary<string, string> idToCalendarMap
			)
		{
			var statusCodes = await batchResponse.GetResponsesStatusCodesAsync();

			foreach (var requestIdStatus in statusCodes)
			{
				var batchRequestId = requestIdStatus.Key;
				var responseStatusCode = requestIdStatus.Value;
				var meetingId = batchRequestIdToMeetingId[batchRequestId];
				var calendar = idToCalendarMap[meetingId];
				var calendarUpdate = calendarUpdates.Single(cu => cu.CalendarOrigin == calendar);

				var throttledEvent = calendarUpdate
					.ThrottledEvents
					.FirstOrDefault(c => c.MeetingId == meetingId);

				try
				{

					// An error response surfaces here as an exception and is handled by the catch
					// blocks below.
					var eventResponsePageData = await batchResponse.GetResponseByIdAsync<Event>(batchRequestId);

					// A success removes this event's throttle entry. Error fields are reset only
					// once no throttled events remain, because other events in the same calendar
					// may still be throttled.
					if (throttledEvent is not null)
					{
						calendarUpdate.ThrottledEvents.Remove(throttledEvent);
						if (calendarUpdate.ThrottledEvents.Count == 0)
						{
							_logger.JalviviaDebug("Throttling cleared");
							calendarUpdate.ErrorCode = null;
							calendarUpdate.ErrorMessage = null;
						}
					}

					// Merges the loaded extended properties and ICalUId into the event already
					// collected for this meeting id.
					var rawCalendarEvent = calendarUpdate.RawCalendarEvents.FirstOrDefault(e => e.Id == meetingId);
					rawCalendarEvent.SingleValueExtendedProperties = eventResponsePageData.SingleValueExtendedProperties;
					rawCalendarEvent.ICalUId = eventResponsePageData.ICalUId;
				}
				catch (ServiceException ex)
				{
					try
					{
						var parsedCode = JsonConvert.DeserializeObject<ODataError>(ex.RawResponseBody);
						calendarUpdate.ErrorCode = parsedCode?.Error?.Code;
						// Uses the error message first, then the top-level message, then the
						// exception message. Empty strings count as missing.
						calendarUpdate.ErrorMessage = parsedCode?.Error?.Message
							?.NullIfEmpty()
							?? parsedCode?.Message?.NullIfEmpty()
							?? ex.Message;

						Log503Headers(parsedCode);
						var diagnosticInfo = GetDiagnosticHeaders(batchResponse, batchRequestId);
						if (!string.IsNullOrEmpty(diagnosticInfo))
						{
							calendarUpdate.ErrorMessage += $" Headers: {diagnosticInfo}";
						}

						if (ex.ResponseStatusCode == (int)HttpStatusCode.TooManyRequests)
						{
							_logger.JalviviaWarning($"Throttling detected when loading extended properties for {calendar} {meetingId}. {calendarUpdate.ErrorMessage}");

							// The first 429 for a meeting creates its throttle entry, and later
							// 429s reuse the same entry.
							if (throttledEvent is null)
							{
								throttledEvent = new ThrottledEvent()
								{
									MeetingId = meetingId,
								};

								calendarUpdate.ThrottledEvents.Add(throttledEvent);
							}

							// Five retries are allowed. For example, RetryCount 4 becomes 5 with a
							// new delay, and the next 429 at count 5 drops the entry. The delay
							// comes from the Retry-After delta in seconds, or 2 if that header is
							// absent.
							if (throttledEvent.RetryCount < 5)
							{
								throttledEvent.RetryAfterSeconds = (int?)ex.ResponseHeaders?.RetryAfter?.Delta?.TotalSeconds ?? 2;
								throttledEvent.RetryCount++;
							}
							else
							{
								_logger.JalviviaError($"Have retried {throttledEvent.RetryCount} times, giving up");
								calendarUpdate.ThrottledEvents.Remove(throttledEvent);
							}
						}
						else
						{
							_logger.JalviviaError($"Error while loading extended properties for {calendar} {meetingId}. {calendarUpdate.ErrorMessage}");
							// Any other error also drops the throttle entry, so the event is no
							// longer marked as waiting for a retry.
							if (throttledEvent is not null)
							{
								calendarUpdate.ThrottledEvents.Remove(throttledEvent);
							}
						}

						_logger.JalviviaError($"Request failed for {calendar}. {calendarUpdate.ErrorCode} {calendarUpdate.ErrorMessage}");
					}
					catch (Exception ex2)
					{
						// If reading the error body itself fails, only the exception message is
						// kept.
						calendarUpdate.ErrorMessage = ex.Message;
						_logger.JalviviaError(ex2, $"Error when handling ServiceException for {calendar}. {ex.Message}");
					}
				}
				catch (Exception ex)
				{
					calendarUpdate.ErrorMessage = ex.Message;
					_logger.JalviviaError(ex, $"Error when handling response for {calendar}. {ex.Message}");
				}
			}
		}

		/// <summary>
		/// Creates a CalendarUpdate for each resource the first time it is seen, so events from
		/// several responses accumulate in the same update.
		/// </summary>
		private async Task HandleGetUpdatesBatchResponse(
			BatchResponseContentCollection batchResponse,
			Dictionary<string, string> requestIds,
			Dictionary<string, CalendarUpdate<Event>> calendarUpdates,
			Dictionary<string, string> nextPageLinks
		)
		{
			var statusCodes = await batchResponse.GetResponsesStatusCodesAsync();

			foreach (var requestIdStatus in statusCodes)
			{
				var batchRequestId = requestIdStatus.Key;
				var responseStatusCode = requestIdStatus.Value;

				var resourceId = requestIds[batchRequestId];
				if (!calendarUpdates.ContainsKey(resourceId))
				{
					calendarUpdates.Add(resourceId, new CalendarUpdate<Event>(resourceId));
				}
				var calendarUpdate = calendarUpdates[resourceId];

				try
				{
					// A 410 Gone response means the stored delta cookie has expired. The body is
					// not read and the update is only flagged.
					if (responseStatusCode == HttpStatusCode.Gone)
					{
						_logger.JalviviaWarning("Expired sync cookie for " + resourceId);
						calendarUpdate.SyncCookieExpired = true;
					}
					else
					{

						var eventResponsePageData = await batchResponse.GetResponseByIdAsync<EventCollectionResponse>(batchRequestId);

						if (eventResponsePageData.Value is not null)
						{
							calendarUpdate.RawCalendarEvents.AddRange(eventResponsePageData.Value);
						}

						eventResponsePageData.AdditionalData.TryGetValue("@odata.deltaLink", out var updatedSyncCookie);

						// A nextLink means more pages follow. It is stored per resource, and any
						// delta link is ignored until the final page, which becomes the new
						// SyncCookie. nextPageLinks.Add throws if the resource already has an
						// entry, and the generic catch then records that error.
						if (!string.IsNullOrEmpty(eventResponsePageData.OdataNextLink))
						{
							nextPageLinks.Add(resourceId, eventResponsePageData.OdataNextLink);
							// Full URLs are logged only when the MicrosoftGraphLogUrls setting is
							// on.
							if (GetCurrentConfiguration().AdvancedSettings.MicrosoftGraphLogUrls)
							{
								_logger.JalviviaDebug($"nextLink from graph api with length {eventResponsePageData.OdataNextLink.Length}: {eventResponsePageData.OdataNextLink}");
							}
						}
						else if (!string.IsNullOrEmpty(updatedSyncCookie?.ToString()))
						{
							calendarUpdate.SyncCookie = updatedSyncCookie.ToString();
							if (GetCurrentConfiguration().AdvancedSettings.MicrosoftGraphLogUrls)
							{
								_logger.JalviviaDebug($"deltaLink from graph api with length {calendarUpdate.SyncCookie.Length}: {calendarUpdate.SyncCookie}");
							}
						}
					}
				}
				catch (ServiceException ex)
				{
					try
					{
						var parsedCode = JsonConvert.DeserializeObject<ODataError>(ex.RawResponseBody);
						calendarUpdate.ErrorCode = parsedCode?.Error?.Code;
						calendarUpdate.ErrorMessage = parsedCode?.Error?.Message
							?.NullIfEmpty()
							?? parsedCode?.Message?.NullIfEmpty()
							?? ex.Message;

						Log503Headers(parsedCode);
						var diagnosticInfo = GetDiagnosticHeaders(batchResponse, batchRequestId);
						if (!string.IsNullOrEmpty(diagnosticInfo))
						{
							calendarUpdate.ErrorMessage += $" Headers: {diagnosticInfo}";
						}

						_logger.JalviviaError($"Request failed for {resourceId}. {calendarUpdate.ErrorCode} {calendarUpdate.ErrorMessage}");
					}
					catch (Exception ex2)
					{
						// If parsing the error body fails, the plain exception message is recorded
						// instead.
						calendarUpdate.ErrorMessage = ex.Message;
						_logger.JalviviaError(ex2, $"Error when handling ServiceException for {resourceId}. {ex.Message}");
					}
				}
				catch (Exception ex)
				{
					calendarUpdate.ErrorMessage = ex.Message;
					_logger.JalviviaError(ex, $"Error when handling response for {resourceId}. {ex.Message}");
				}
			}
		}
	}
}
