/*
 * Applies one calendar's Microsoft Graph changes to the local meeting database, and patches event
 * bodies and extended properties back through Graph. HandleCalendarUpdate finds the configured
 * endpoint for the batch and records any fetch error. Otherwise it processes single meetings, then
 * recurring series grouped by clean global object id, and merges every result into the shared
 * UpdatedMeetingResponse before advancing the sync cookie. The check-and-update methods read an
 * event through the retry policy and send a PATCH only when a change is needed.
 * checkAndUpdateBodywithPolycomToken strips conference headers first when configured, then calls
 * the token updater.
 */
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Helpers.Collections;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Polly.Retry;
using Polly;
using Microsoft.Graph.Users.Item.Events;
using Microsoft.Graph.Users.Item.Events.Item;
using Microsoft.Graph.Users.Item.Events.Item.Attachments;
using Microsoft.Kiota.Abstractions;
using Event = Microsoft.Graph.Models.Event;
using Endpoint = DorviLia.SMS.Library.Models.Endpoint;
using Microsoft.Identity.Client;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.Calendars.Item.CalendarView.Delta;
using DorviLia.Appliance.Core.Library.Security;

namespace DorviLia.SMS.Library;

public partial class CalendarIntegrationAPIMicrosoftGraph : CalendarIntegrationAPIAbstract
{
    /// <summary>
    /// rval and totalNumberOfProcessedMeetings carry state across calls, so a caller looping over
    /// several calendars gets one merged response and a running count against
    /// totalNumberOfMeetings.
    /// </summary>
    private void HandleCalendarUpdate(IDbConnection db, CalendarUpdate<Event> calendarUpdate, int syncGeneration, UpdatedMeetingResponse rval, int totalNumberOfMeetings, ref int totalNumberOfProcessedMeetings)
    {

        if (calendarUpdate.Meetings.Count > 0)
        {
            _logger.JalviviaInformation($"Processing {calendarUpdate.Meetings.Count} events from calendar {calendarUpdate.CalendarOrigin}");
        }
        // Single throws unless exactly one endpoint alias matches case-insensitively, and this
        // runs before the error check, so even a failed update needs a configured endpoint.
        Endpoint endpoint = GetCurrentConfiguration().endpoints.Single(x => x.Alias.EqualsIgnoreCase(calendarUpdate.CalendarOrigin));
        int cntr;

        if (calendarUpdate.HasError)
        {
            // An expired cookie is cleared both on the in-memory endpoint and in the repository,
            // so later syncs do not reuse it.
            if (calendarUpdate.SyncCookieExpired)
            {
                endpoint.syncCookie = String.Empty;
                EndpointRepository.SaveSyncCookie(endpoint.syncCookie, endpoint.Alias);
            }
            string errorMessage = $"Error retrieving calendar updates for {calendarUpdate.CalendarOrigin}. Code: {calendarUpdate.ErrorCode}. Message: {calendarUpdate.ErrorMessage}";
            _logger.JalviviaError(errorMessage);
            UpdateCalendarStatus(endpoint.Alias, false, errorMessage);
            // The failed status is recorded before the optional throw; either way the method
            // leaves before the sync cookie is saved.
            if(ThrowExceptionOnGetUpdatesError)
            {
                throw new Exception(errorMessage);
            }
            return;
        }
        cntr = 0;
        // Runs on the whole batch before it is split into single and recurring meetings.
        HandleNotAcceptedMeetings(calendarUpdate.CalendarOrigin, calendarUpdate.Meetings);
        List<Meeting> singleMeetings = calendarUpdate.Meetings.Where(x => x.IsRecurring == false).ToList();
        // Grouping by cleanGlobalObjectId lets all occurrences of one series go to
        // HandleRecurringMeeting in a single call.
        var recurringMeetings = calendarUpdate.Meetings.Where(x => x.IsRecurring == true).GroupBy(x => x.cleanGlobalObjectId);
        foreach (Meeting meeting in singleMeetings)
        {
            cntr++;
            totalNumberOfProcessedMeetings++;

            _logger.JalviviaDebug($"Processing meeting {cntr} of {calendarUpdate.Meetings.Count} for {calendarUpdate.CalendarOrigin}, total {totalNumberOfProcessedMeetings} of {totalNumberOfMeetings}");

            // A single meeting whose id still matches a stored recurring series means the series
            // became a one-off; its stored occurrences are removed before HandleMeeting recreates
            // the meeting.
            RecurringMeeting existingRecurringEvent = RecurringMeetingRepository.GetRecurringMeetingByUniqueGlobalMeetingId(db, meeting.cleanGlobalObjectId);
            List<ScheduledMeeting> existingScheduledEvents = new List<ScheduledMeeting>();
            
            if (existingRecurringEvent != null)
            {
                existingScheduledEvents = ScheduledMeetingRepository.FindByCleanGlobalObjectId(db, existingRecurringEvent.UniqueGlobalMeetingId.ToString());
            }
            if (existingScheduledEvents != null && existingScheduledEvents.Count > 0)
            {
                _logger.JalviviaInformation($"Meeting changed from recurring to single. Found {existingScheduledEvents.Count} existing occurences for recurring meeting '{(meeting.subject != null ? meeting.subject : meeting.organizer_firstname + " " + meeting.organizer_lastname)}'. Deleting them and recalculating...");
                foreach (ScheduledMeeting existingMeeting in existingScheduledEvents)
                {
                    UriReservationsRepository.RemoveReservation(db, existingMeeting.Id.ToString(), existingMeeting.VMRURI);
                    // The delete is told whether the occurrence had already started, judged
                    // against the current UTC time.
                    bool wasStartedAlready = existingMeeting.meeting.starttime < DateTime.UtcNow;
                    ScheduledMeetingRepository.Delete(db, existingMeeting.Id.ToString(), wasStartedAlready);
                    _logger.JalviviaInformation($"The '{existingMeeting.MeetingTitle}' meeting was removed from database.");

                    // Contains uses Endpoint equality here, while the merges below use
                    // Endpoint.AliasComparer.
                    if (!rval.forceUpdateEndpoints.Contains(endpoint))
                    {
                        rval.forceUpdateEndpoints.Add(endpoint);
                    }
                    // Removed occurrences are reported as cancelled, merged by
                    // ScheduledMeeting.IdComparer.
                    rval.cancelledMeetings.AddOrReplace(existingMeeting, ScheduledMeeting.IdComparer);

                }

            }
            // HandleMeeting's lists are merged into rval by id or alias, as for recurring series
            // below.
            var updatedMeeting = HandleMeeting(db, syncGeneration, meeting, endpoint);
            foreach (var x in updatedMeeting.updatedMeetings)
            {
                rval.updatedMeetings.AddOrReplace(x, ScheduledMeeting.IdComparer);
            }
            foreach (var x in updatedMeeting.cancelledMeetings)
            {
                rval.cancelledMeetings.AddOrReplace(x, ScheduledMeeting.IdComparer);
            }
            foreach (var x in updatedMeeting.forceUpdateEndpoints)
            {
                rval.forceUpdateEndpoints.AddOrReplace(x, Endpoint.AliasComparer);
            }


        }
        foreach (var recurringMeeting in recurringMeetings)
        {
            // Counters advance by the whole group. For example, with cntr at 3 and a 4-occurrence
            // series, cntr becomes 7 and the log shows "4-7".
            totalNumberOfProcessedMeetings += recurringMeeting.Count();
            cntr += recurringMeeting.Count();
            _logger.JalviviaDebug($"Processing meeting {cntr - recurringMeeting.Count()+1}-{cntr} of {calendarUpdate.Meetings.Count} for {calendarUpdate.CalendarOrigin}, total {totalNumberOfProcessedMeetings - recurringMeeting.Count() + 1}-{totalNumberOfProcessedMeetings} of {totalNumberOfMeetings}");
            UpdatedMeetingResponse updatedMeeting = new UpdatedMeetingResponse();
            // A fresh response collects the out lists for this series only, before they are merged
            // into rval.
            HandleRecurringMeeting(db, syncGeneration, recurringMeeting.ToList(), endpoint, out updatedMeeting.updatedMeetings, out updatedMeeting.nonSupportedMeetings,out updatedMeeting.forceUpdateEndpoints, out updatedMeeting.cancelledMeetings);
            foreach (var x in updatedMeeting.updatedMeetings)
            {
                rval.updatedMeetings.AddOrReplace(x, ScheduledMeeting.IdComparer);
            }
            foreach (var x in updatedMeeting.cancelledMeetings)
            {
                rval.cancelledMeetings.AddOrReplace(x, ScheduledMeeting.IdComparer);
            }
            foreach (Meeting tmpMeeting in updatedMeeting.nonSupportedMeetings)
            {
                // Looks up an existing entry for the same occurrence with IsSameOccurrence and
                // passes it to AddOrReplace together with the new one.
                Meeting targetMeeting = rval.nonSupportedMeetings.Find(x => IsSameOccurrence(x, tmpMeeting));
                rval.nonSupportedMeetings.AddOrReplace(targetMeeting, tmpMeeting);
            }
            foreach (var x in updatedMeeting.forceUpdateEndpoints)
            {
                rval.forceUpdateEndpoints.AddOrReplace(x, Endpoint.AliasComparer);

            }
        }
        // Any deleted meeting forces an endpoint update, even if no handler above asked for one,
        // checked by alias.
        if (calendarUpdate.Meetings.Any(x => x.Deleted == true))
        {
            if (!rval.forceUpdateEndpoints.Any(x => x.Alias.EqualsIgnoreCase(endpoint.Alias)))
            {
                _logger.JalviviaDebug($"Meeting deleted for endpoint {endpoint.Alias}");
                rval.forceUpdateEndpoints.Add(endpoint);
            }
        }
        // The cookie advances only when the batch held meetings, so an empty batch keeps the
        // previous one. With the experimental track-changes setting, the cookie is kept in memory
        // but not persisted.
        if (calendarUpdate.Meetings.Any())
        {
            if (GetCurrentConfiguration().AdvancedSettings.MicrosoftGraphUseExperimentalTrackChangesHeaderAndExit == false)
            {
                EndpointRepository.SaveSyncCookie(calendarUpdate.SyncCookie, endpoint.Alias);
            }
            endpoint.syncCookie = calendarUpdate.SyncCookie;
        }


        // Reached only on the non-error path, after all meetings have been merged.
        UpdateCalendarStatus(endpoint.Alias, true);
    }
    public override string GetIntegrationVersion()
    {
        // The version is the text after the last slash of the client's base URL; a base URL ending
        // in /v1.0 yields "Microsoft Graph API v1.0".
        string full = Client.RequestAdapter.BaseUrl;
        string version = full.Substring(full.LastIndexOf('/') + 1);

        string result = "Microsoft Graph API " + version;
        return result;
    }

    public override void checkAndUpdateHybridCalendarInsert(string alias, string uniqueId, string uri)
    {
        //This is incompatible with UseExperimentalTrackChangesHeaderAndExit as with that it only fetches
        //the meetings with the extended properties.
        //However since this is an expensive call we only wanted to call the patch if the
        //body doesn't already contain the URI.
        //Since we can't tell we always need to make the GET call for every meeting in order to know.
        try
        {

            // Blocks on the async Graph call, wrapped in the shared retry policy.
            var myEvent = ((AsyncPolicy)AsyncRetryPolicy).ExecuteAsync(
                () => Client.Users[alias].Events[uniqueId].GetAsync()
            ).GetAwaiter().GetResult();
            string existingBody = myEvent.Body?.Content;
            // An event with no body content is left unpatched.
            if (existingBody != null)
            {
                if (!_hybridCalendarIntegration.DoesBodyContainUri(existingBody, uri))
                {
                    // The new content is built from the URI alone, so the PATCH carries only the
                    // Body and keeps the event's original content type.
                    string newBodyContent = _hybridCalendarIntegration.AddTokenCapsule(uri);
                    Microsoft.Graph.Models.Event mybody = new Microsoft.Graph.Models.Event
                    {
                        Body = new Microsoft.Graph.Models.ItemBody
                        {
                            Content = newBodyContent,
                            ContentType = myEvent.Body.ContentType
                        }
                    };
                    ((AsyncPolicy)AsyncRetryPolicy).ExecuteAsync(
                        () => Client.Users[alias].Events[uniqueId].PatchAsync(mybody)
                    ).GetAwaiter().GetResult();
                    _logger.JalviviaInformation("Meeting body updated with Hybrid Calendar Token");
                }
            }
        }
        catch (Exception e)
        {
            // Any failure, from the GET or the PATCH, is logged and swallowed, so the caller is
            // never interrupted.
            _logger.JalviviaError(e);
        }
    }

    public override void checkAndUpdateBodywithPolycomToken(string alias, string uniqueId, string uri)
    {
        // Headers are stripped before the token update, so the updater always runs afterwards,
        // whether or not stripping happened.
        if (GetCurrentConfiguration().StripMeetingHeadersForPolycomEndpoints == true)
        {
            checkAndStripHeadersAsync(alias, uniqueId, uri).GetAwaiter().GetResult();
        }
        _graphPolycomTokenUpdater.CheckAndUpdateBodyWithPolycomToken(alias, uniqueId, uri).GetAwaiter().GetResult();
    }
    /// <summary>
    /// Blanks selected Teams/online-meeting extended properties on one event. Exceptions are
    /// logged, not rethrown.
    /// </summary>
    private async Task checkAndStripHeadersAsync(string alias, string uniqueId, string uri)
    {
        try
        {

            // Requests only ICalUid and the expanded single-value extended properties, enough to
            // decide what to blank.
            var myEvent = await ((AsyncPolicy)AsyncRetryPolicy).ExecuteAsync(
                   () => Client.Users[alias].Events[uniqueId].GetAsync(x=>
                   { 
                       x.QueryParameters.Select = new string[] { "ICalUid", "SingleValueExtendedProperties" }; 
                       x.QueryParameters.Expand = new string[] { allRelevantExtendedPropertiesExpandString };
                   })
               );
            Microsoft.Graph.Models.Event patch = new Microsoft.Graph.Models.Event();

            patch.SingleValueExtendedProperties = new List<SingleValueLegacyExtendedProperty>();
            // The patch holds only matching properties and sends none of the others.
            foreach (var t in myEvent.SingleValueExtendedProperties)
            {
                
                // Properties are matched by substring of their id against five names.
                if(t.Id.Contains("OnlineMeetingConfLink")
                    //String {00020329-0000-0000-C000-000000000046} Name OnlineMeetingExternalLink
                    || t.Id.Contains("OnlineMeetingExternalLink")
                    //String {00020329-0000-0000-C000-000000000046} Name UCInband
                    || t.Id.Contains("UCInband")
                    //String {00020329-0000-0000-C000-000000000046} Name UCMeetingSetting
                    || t.Id.Contains("UCMeetingSetting")
                    || t.Id.Contains("TeamsVtcConferenceId"))//String {00020329-0000-0000-C000-000000000046} Name TeamsVtcConferenceId
                {
                    // Values that are null, empty or already a single space are skipped. Others
                    // are overwritten with a single space, so a repeat run finds nothing to patch.
                    if (!string.IsNullOrEmpty(t.Value) && t.Value != " ")
                    {
                        var tmp = new SingleValueLegacyExtendedProperty();
                        tmp.Id = t.Id;
                        tmp.Value = " ";
                        patch.SingleValueExtendedProperties.Add(tmp);
                    }
                }
            }
            // No PATCH is sent when no property needed blanking.
            if(patch.SingleValueExtendedProperties.Count > 0)
            {
            await ((AsyncPolicy)AsyncRetryPolicy).ExecuteAsync(
                    () => Client.Users[alias].Events[uniqueId].PatchAsync(patch)
                );


            }

        }
        catch (Exception e)
        {
            _logger.JalviviaError(e);
        }
    }

}
