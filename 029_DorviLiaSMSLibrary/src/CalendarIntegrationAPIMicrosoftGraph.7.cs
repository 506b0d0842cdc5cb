/*
 * Holds two Microsoft Graph calendar operations. LoadExtendedProperties takes the live events from
 * the calendar updates that have no error and groups them by calendar origin. It fetches their
 * extended properties in batches, and when meetings are throttled it waits for the longest
 * requested delay and sends them again until none remain throttled.
 * VerifyAndUpdateCalendarWithDialInInfoAsync fetches one meeting from its organizer's calendar and
 * builds a patch: it may drop recently removed endpoints from the optional attendees and put
 * dial-in text into the body, either from a template inserter or as a block set off by
 * underscores. It sends the patch with retries, and any failure comes back as an invalid result,
 * not an exception.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.Calendars.Item.CalendarView.Delta;
using Microsoft.Graph.Users.Item.Calendars.Item.Events;
using Microsoft.Graph.Users.Item.MailFolders.Item.Messages.Delta;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Models.Join;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.CalendarIntegration;
using DorviLia.SMS.Library.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DorviLia.SMS.Library
{
    public partial class CalendarIntegrationAPIMicrosoftGraph : CalendarIntegrationAPIAbstract
    {
        /// <summary>
        /// The calendarUpdates list is both input and output: HandleExtendedPropertiesBatchResponse
        /// receives it after every request, and the ThrottledEvents collections it holds decide
        /// whether another round is sent.
        /// </summary>
        private async Task LoadExtendedProperties(List<CalendarUpdate<Event>> calendarUpdates)
        {
            // Maps each event id to the calendar it came from; a repeated id keeps the origin of
            // the last update that listed it.
            Dictionary<string, string> eventIdToCalendarOrigin = new Dictionary<string, string>();
            // Pending events per calendar origin; the batch loop below keeps running until this
            // dictionary is empty.
            var dictionary = new Dictionary<string, List<Event>>();
            int totalNumberOfMeetings = 0;
            foreach (CalendarUpdate<Event> calendarUpdate in calendarUpdates)
            {
                // Updates that failed contribute no events and are never batched.
                if (calendarUpdate.HasError)
                    continue;
                foreach (Event rawCalendarEvent in calendarUpdate.RawCalendarEvents)
                {
                    rawCalendarEvent.AdditionalData.TryGetValue("@odata.context", out object value1);
                    // An event is kept only if it has no @removed entry, is not cancelled, and its
                    // @odata.context does not end in $deletedEntity. With no context value the
                    // lifted negation yields null and the ?? turns it into true, so such events
                    // are kept.
                    if (!rawCalendarEvent.AdditionalData.ContainsKey("@removed") &&
                                        rawCalendarEvent.IsCancelled != true &&
                                        (!value1?.ToString()?.EndsWith("$deletedEntity") ?? !false))
                    {
                        if (!dictionary.ContainsKey(calendarUpdate.CalendarOrigin))
                            dictionary[calendarUpdate.CalendarOrigin] = new List<Event>();
                        dictionary[calendarUpdate.CalendarOrigin].Add(rawCalendarEvent);
                        eventIdToCalendarOrigin[rawCalendarEvent.Id] = calendarUpdate.CalendarOrigin;
                        ++totalNumberOfMeetings;
                    }
                }
            }
            // With no live events, no Graph request is made and nothing is logged.
            if (dictionary.Any())
            {
                _logger.JalviviaInformation($"Loading extended properties for {totalNumberOfMeetings} meetings");
                List<string> list = dictionary.Keys.ToList();
                int index = 0;
                // Only GetMeetingsForBatch receives the dictionary, so the do-while ends only once
                // that call has taken every entry out; index carries its position in the key list
                // from one batch to the next.
                do
                {
                    var meetingsForBatch = GetMeetingsForBatch(dictionary, list, ref index);
                    // A fresh map for each batch, shared by the first request and every throttled
                    // retry of that batch.
                    var dictionary1 = new Dictionary<string, string>();
                    await HandleExtendedPropertiesBatchResponse(await BatchGetExtendedProperties(meetingsForBatch.Select(x => x.Id), eventIdToCalendarOrigin, dictionary1), dictionary1, calendarUpdates, eventIdToCalendarOrigin);
                    // Throttling is checked across all calendar updates, not only the current
                    // batch, and the loop repeats for as long as any update still lists throttled
                    // events.
                    while (calendarUpdates.Any(x => x.ThrottledEvents.Count > 0))
                    {
                        // The query is deferred, so the Max, Count and Select below each read
                        // ThrottledEvents as it stands at that moment.
                        var throttledEvents = calendarUpdates.SelectMany(x => x.ThrottledEvents);
                        // One pause long enough for the slowest retry hint covers every throttled
                        // meeting; for hints of 5 and 12 seconds the loop sleeps 12 seconds.
                        int seconds = throttledEvents.Max(x => x.RetryAfterSeconds);
                        _logger.JalviviaWarning($"We are throttled, waiting {seconds} sec to retry {throttledEvents.Count()} meetings");
                        await Task.Delay(TimeSpan.FromSeconds(seconds));
                        await HandleExtendedPropertiesBatchResponse(await BatchGetExtendedProperties(throttledEvents.Select(x => x.MeetingId), eventIdToCalendarOrigin, dictionary1), dictionary1, calendarUpdates, eventIdToCalendarOrigin);
                        throttledEvents = null;
                    }
                    dictionary1 = null;
                }
                while (dictionary.Any());
            }
        }

        /// <summary>
        /// Returns IsValid false when the meeting cannot be found or any step throws; IsUpdated is
        /// true only after the patch has been sent. inviteMessage is used only on the fallback
        /// path, when no template applies.
        /// </summary>
        public async Task<ValidateAndUpdateCalendarResult> VerifyAndUpdateCalendarWithDialInInfoAsync(ScheduledMeeting scheduledMeeting, string inviteMessage = null)
        {
            try
            {
                Event meetingOnOrganizersCalendar = await GetMeetingOnOrganizersCalendar(scheduledMeeting);
                if (meetingOnOrganizersCalendar == null)
                {
                    return new ValidateAndUpdateCalendarResult() { IsValid = false };
                }
                string content = meetingOnOrganizersCalendar.Body?.Content ?? "";
                // Starts empty so that only the fields set below go into the PATCH; every other
                // event property stays as it is on the server.
                Event meetingPatch = new Event();
                if (RecentlyRemovedEndpoints.Any())
                {
                    var endpoints = GetCurrentConfiguration().endpoints.Select(x => x.Alias);
                    List<Attendee> attendees = meetingOnOrganizersCalendar.Attendees.ToList();
                    // Candidates are optional attendees whose address matches a configured
                    // endpoint alias, compared without regard to case.
                    List<Attendee> endpointsInOptionalAttendees = attendees.Where(x => x.Type == AttendeeType.Optional && endpoints.Contains(x.EmailAddress?.Address, StringComparer.OrdinalIgnoreCase)).ToList();
                    if (endpointsInOptionalAttendees.Any())
                    {
                        foreach (Attendee endpointInOptionalAttendee in endpointsInOptionalAttendees)
                        {
                            // An attendee is dropped only if it is also in
                            // RecentlyRemovedEndpoints. Attendees is set on the patch only when
                            // something was dropped, and the list then keeps every other attendee.
                            if (RecentlyRemovedEndpoints.Any(x => string.Equals(x.EndpointAlias, endpointInOptionalAttendee.EmailAddress.Address, StringComparison.OrdinalIgnoreCase)))
                            {
                                _logger.JalviviaInformation($"Found endpoint {endpointInOptionalAttendee.EmailAddress.Address} as optional attendee in meeting which was recently removed from its calendar. Removing it as optional attendee to avoid it getting added back to its calendar");
                                attendees.Remove(endpointInOptionalAttendee);
                                meetingPatch.Attendees = attendees;
                            }
                        }
                    }
                }
                TemplateInsertionOutput? templateInsertionOutput = new TemplateInsertionOutput?();

                // The Skype template is used whenever the meeting type and its configuration flag
                // allow it. The CONNECT template is tried only otherwise, and it also needs a
                // non-empty GatewayCommonDialUri.
                if (scheduledMeeting.BasicMeetingType == Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.SKYPEBUSINESS && GetCurrentConfiguration().InsertSkypeInviteTemplate)
                {
                    templateInsertionOutput = new TemplateInsertionOutput?(skypeTemplateInserter.CreateNewBodyText(meetingOnOrganizersCalendar.Body.Content, scheduledMeeting.URI, scheduledMeeting));
                }
                else
                {
                    TemplateInserter connectTemplateInserter;
                    if (ConnectMeetingTypeIdentifier.IsSupportedByConnect(scheduledMeeting.BasicMeetingType) && GetCurrentConfiguration().InsertCONNECTInviteTemplate && !string.IsNullOrEmpty(scheduledMeeting.GatewayCommonDialUri))
                    {
                        connectTemplateInserter = _templateInserterFactory.Create(scheduledMeeting.BasicMeetingType);
                        templateInsertionOutput = new TemplateInsertionOutput?(connectTemplateInserter.CreateNewBodyText(meetingOnOrganizersCalendar.Body.Content, scheduledMeeting.GatewayCommonDialUri, scheduledMeeting));
                    }
                }
                if (templateInsertionOutput.HasValue)
                {
                    content = templateInsertionOutput.Value.bodytext;
                    // When the inserter changed nothing, its verdict is returned at once and no
                    // patch is sent, even if attendees were dropped above.
                    if (!templateInsertionOutput.Value.bodyupdated)
                    {
                        return new ValidateAndUpdateCalendarResult()
                        {
                            IsUpdated = false,
                            IsValid = templateInsertionOutput.Value.verified
                        };
                    }
                    content = templateInsertionOutput.Value.bodytext;
                    Event event_1 = meetingPatch;
                    ItemBody itemBody1 = new ItemBody();
                    ItemBody itemBody2 = itemBody1;
                    BodyType? nullable = meetingOnOrganizersCalendar.Body?.ContentType;
                    // Keeps the original body's content type and falls back to HTML when the
                    // meeting has no body.
                    BodyType? bodyType = new BodyType?(nullable ?? BodyType.Html);
                    itemBody2.ContentType = bodyType;
                    itemBody1.Content = content;
                    event_1.Body = itemBody1;
                }
                else
                {
                    string newBodyText = content;
                    // Exactly 45 underscores, the minimum the regex below accepts, so a later call
                    // finds the block written here again.
                    string str = new string('_', 45);
                    // The greedy .* with Singleline runs from the first run of 45 or more
                    // underscores to the last one, so several blocks and any text between them
                    // count as one.
                    string substring = Regex.Match(content, "[_]{45,}.*[_]{45,}", RegexOptions.IgnoreCase | RegexOptions.Singleline).Value;
                    if (!string.IsNullOrEmpty(substring))
                    {
                        // Only the block text is lowered, so a URI containing capital letters
                        // never matches here. If either URI is found, the existing block is taken
                        // as current and nothing is patched.
                        if ((scheduledMeeting.URI != null && substring.ToLower().Contains(scheduledMeeting.URI) || scheduledMeeting.NumericVMRURI != null && substring.ToLower().Contains(scheduledMeeting.NumericVMRURI)))
                        {
                            _logger.JalviviaDebug("No major changes in dial-in info. Aborting body update");
                            return new ValidateAndUpdateCalendarResult()
                            {
                                IsUpdated = false,
                                IsValid = true
                            };
                        }
                        // The old block is removed before the new one is inserted, so the body
                        // never holds two.
                        newBodyText = Regex.Replace(content, "[_]{45,}.*[_]{45,}", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    }
                    
                    // Insert dial-in block after the opening <body> tag
                    Match bodyTagMatch = Regex.Match(newBodyText, ".*<body.*?>", RegexOptions.IgnoreCase);
                    // Without Singleline the match starts at the beginning of the line holding the
                    // tag. Replace then swaps every copy of that text, putting the new block right
                    // after it.
                    if (bodyTagMatch.Success)
                    {
                        string bodyTag = bodyTagMatch.Value;
                        newBodyText = newBodyText.Replace(bodyTag, $"{bodyTag}{str}<br/>{inviteMessage}<br/>{str}");
                    }
                    else
                    {
                        // No body tag found, prepend to the content
                        newBodyText = $"{str}<br/>{inviteMessage}<br/>{str}<br/>{newBodyText}";
                    }
                    _logger.JalviviaDebug($"Updating body with {newBodyText}");
                    Event @event = meetingPatch;
                    ItemBody itemBody = new ItemBody();
                    ItemBody itemBody3 = itemBody;
                    BodyType? nullable = meetingOnOrganizersCalendar.Body?.ContentType;
                    BodyType? bodyType2 = new BodyType?(nullable ?? BodyType.Html);
                    itemBody3.ContentType = bodyType2;
                    itemBody.Content = newBodyText;
                    @event.Body = itemBody;
                }

                // Up to 10 retries one second apart, eleven attempts in all; the exception from
                // the last attempt reaches the catch below.
                await Policy.Handle<Exception>()
                    .WaitAndRetryAsync(10, _ => TimeSpan.FromSeconds(1), (exception, timeSpan, retryCount, context) =>
                        _logger.JalviviaWarning($"Attempt {retryCount} to update the calendar of meeting {scheduledMeeting.Id} failed, retrying in {timeSpan.TotalSeconds} sec: {exception.Message}"))
                    .ExecuteAsync(async () =>
                    {
                        return await Client.Users[scheduledMeeting.CalendarAccountEmail].Events[meetingOnOrganizersCalendar.Id].PatchAsync(meetingPatch);
                    });

                _logger.JalviviaInformation("Meeting body updated with DorviLia Dial-in info");
                return new ValidateAndUpdateCalendarResult()
                {
                    IsUpdated = true,
                    IsValid = true
                };
            }
            catch (Exception ex)
            {
                // Every exception ends up here, including a failed fetch or a patch that used up
                // its retries. The admin is notified only when the invitation was not already sent
                // during the startup buffer, but the error is logged and IsValid false is returned
                // in every case.
                if (!scheduledMeeting.InvitationSentToParticipantsAtStartupBuffer)
                {
                    string message = $"The resource account {GetCurrentConfiguration().EWSServiceAccountUsername} does not seem to have access to the calendar of user {scheduledMeeting.meeting.organizer_email}.<br/>" +
                                     $"Or the meeting '{scheduledMeeting.MeetingTitle}' could not be found. <br/>" +
                                     $"The conference information has therefore been sent to the meeting organizer in a separate email. <br/>" +
                                     $"The error occurred when trying to find and update the meeting with title '{scheduledMeeting.MeetingTitle}' scheduled for '{scheduledMeeting.meeting.starttime.ToString()}'.<br/>" +
                                     $"<br/><br/>The error message is: {ex.Message}";
                    _notificationManager.notifyAdmin(NotificationTypes.CALENDAR_ERROR, message);
                }
                _logger.JalviviaError(ex, "verifyAndUpdateCalendarWithDialInInfo");
                return new ValidateAndUpdateCalendarResult()
                {
                    IsValid = false
                };
            }
        }
    }
}
