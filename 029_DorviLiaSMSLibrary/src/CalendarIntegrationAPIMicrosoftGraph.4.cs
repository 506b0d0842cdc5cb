/*
 * Turns Microsoft Graph calendar events into Meeting models and runs each one through meeting
 * matching. AnalyzeMeeting first builds the base Meeting with EventToMeeting. It then reads the
 * online-meeting extended properties and packs them with the subject and body into EventMetaData,
 * sometimes with a prematch. That data goes to Joinmatchinghelper while the meeting profiler
 * records the step. AnalyzeOccurrence and AnalyzeException reuse AnalyzeMeeting for members of a
 * recurring series and then overwrite the identity, variant, times or recurrence data. Removed or
 * cancelled events stop early as deleted meetings, and the remaining helpers convert Graph date
 * strings to UTC, build RecurringInfo and map event types.
 */
using System.Globalization;
using Microsoft.Graph.Models;
using Newtonsoft.Json;
using DorviLia.SMS.Library.Profiling;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.Models.Core.Matching.Complexrules;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Models;
using DorviLia.Core.Library.Models.APIMeeting;
using MeetingStatusType = DorviLia.Core.Library.Models.MeetingStatusType;
using ChangeType = DorviLia.Core.Library.Models.ChangeType;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using Meeting = DorviLia.SMS.Library.Models.Meeting;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.SMS.Library.CalendarIntegration;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library;

/// <summary>
///  API module to talk to Microsoft Graph, get meetings and tell if we've found one.
/// </summary>
public partial class CalendarIntegrationAPIMicrosoftGraph : CalendarIntegrationAPIAbstract
{
    /// <summary>
    /// Builds a Meeting for one event and attaches a matching result. extendedProperties lets a
    /// caller supply properties taken from another event; when it is null the event's own
    /// properties are used. EventToMeeting runs outside the try, so its exceptions reach the
    /// caller, while failures during matching are only logged.
    /// </summary>
    private Meeting AnalyzeMeeting(Event ev, string calendarOrigin, List<SingleValueLegacyExtendedProperty>? extendedProperties = null)
    {
        var meeting = EventToMeeting(ev, calendarOrigin);
        if (meeting.Deleted)
            return meeting; // no need for further analysis

        string onlineMeetingInfo = "";
        string OnlineMeetingConfLink = "";
        string OnlineMeetingExternalLink = "";
        string OnlineMeetingUCInband = "";
        string OnlineMeetingUCMeetingSetting = "";
        string TeamsVtcConferenceId = "";
        extendedProperties ??= ev.SingleValueExtendedProperties;
        
        // Each lookup takes the first property whose id matches case-insensitively. A missing
        // property or list yields null rather than the empty initial value; string.IsNullOrEmpty
        // treats both the same.
        OnlineMeetingConfLink = extendedProperties?.FirstOrDefault(x => string.Equals(x.Id, onlineMeetingConfLinkPropertyId, StringComparison.OrdinalIgnoreCase))?.Value;
        if (!string.IsNullOrEmpty(OnlineMeetingConfLink))
        {
            _logger.JalviviaDebug("Found OnlineMeetingConfLink: " + OnlineMeetingConfLink);
        }

        OnlineMeetingExternalLink = extendedProperties?.FirstOrDefault(x => string.Equals(x.Id, onlineMeetingExternalLinkPropertyId, StringComparison.OrdinalIgnoreCase))?.Value;
        if (!string.IsNullOrEmpty(OnlineMeetingExternalLink))
        {
            _logger.JalviviaDebug("Found OnlineMeetingExternalLink: " + OnlineMeetingExternalLink);
        }

        OnlineMeetingUCInband = extendedProperties?.FirstOrDefault(x => string.Equals(x.Id, ucInbandPropertyId, StringComparison.OrdinalIgnoreCase))?.Value;
        if (!string.IsNullOrEmpty(OnlineMeetingUCInband))
        {
            _logger.JalviviaDebug("Found OnlineMeetingUCInband: " + OnlineMeetingUCInband);
        }

        OnlineMeetingUCMeetingSetting = extendedProperties?.FirstOrDefault(x => string.Equals(x.Id, ucMeetingSettingPropertyId, StringComparison.OrdinalIgnoreCase))?.Value;
        if (!string.IsNullOrEmpty(OnlineMeetingUCMeetingSetting))
        {
            _logger.JalviviaDebug("Found OnlineMeetingUCMeetingSetting: " + OnlineMeetingUCMeetingSetting);
        }

        TeamsVtcConferenceId = extendedProperties?.FirstOrDefault(x => string.Equals(x.Id, teamsVtcConferenceIdPropertyId, StringComparison.OrdinalIgnoreCase))?.Value;
        if (!string.IsNullOrEmpty(TeamsVtcConferenceId))
        {
            _logger.JalviviaDebug("Found TeamsVtcConferenceId: " + TeamsVtcConferenceId);
        }

        // Only the Pexip and CMS MCU types pick a link. With any other type onlineMeetingInfo
        // stays empty, so no OnlineMeetingInfo header is added below.
        if (GetCurrentConfiguration().MCUType == MCUType.Pexip)
        {
            onlineMeetingInfo = OnlineMeetingConfLink;
        }
        else if (GetCurrentConfiguration().MCUType == MCUType.CMS)
        {
            onlineMeetingInfo = OnlineMeetingExternalLink;
        }

        if (!string.IsNullOrEmpty(onlineMeetingInfo))
        {
            _logger.JalviviaDebug($"The onlineMeetingInfo for this meeting is: {onlineMeetingInfo}");
        }

        // Only text that bool.TryParse accepts, such as "true" or "False", overrides IsRecurring.
        // Otherwise the value set by EventToMeeting stays.
        string? isRecurring = extendedProperties?.FirstOrDefault(x => string.Equals(x.Id, isRecurringPropertyId, StringComparison.OrdinalIgnoreCase))?.Value;
        if (bool.TryParse(isRecurring, out bool isRecurringBool))
        {
            meeting.IsRecurring = isRecurringBool;
        }

        meeting.Location = ev.Location?.DisplayName; // for log purposes

        try
        {
            // This anonymous object is serialized as the raw calendar data for the matcher. Its
            // onlineMeetingProvider field also drives the prematch switch below.
            var json = new
            {
                nativeID = ev.Id,
                onlineMeetingInfo = ev.Subject,
                ev.IsOnlineMeeting,
                onlineMeetingConfLink = OnlineMeetingConfLink,
                onlineMeetingExternalLink = OnlineMeetingExternalLink,
                onlineMeetingProvider = ev.OnlineMeetingProvider,
                teamsVtcConferenceId = TeamsVtcConferenceId
            };
        
            var data = new EventMetaData(CalendarOriginEnum.MicrosoftExchange)
            {
                AppointmentuniqueId = ev.Id,
                AppointmentTitle = ev.Subject,
                AppointmentBody = ev.Body?.Content,
                DataFromCalendarAPI = JsonConvert.SerializeObject(json)
            };
            // Headers are added only for non-empty values, so the matcher sees no key at all when
            // a property is absent.
            if (!string.IsNullOrEmpty(OnlineMeetingUCInband))
            {
                data.headers.Add("OnlineMeetingUCInband", OnlineMeetingUCInband);
            }

            if (!string.IsNullOrEmpty(OnlineMeetingUCMeetingSetting))
            {
                data.headers.Add("OnlineMeetingUCMeetingSetting", OnlineMeetingUCMeetingSetting);
            }

            if (!string.IsNullOrEmpty(onlineMeetingInfo))
            {
                data.headers.Add("OnlineMeetingInfo", onlineMeetingInfo);
            }
            
            string? msTeamsUrl = null;
            // A null IsOnlineMeeting counts as false, so no join URL is read and no prematch is
            // set.
            if (ev.IsOnlineMeeting ?? false)
            {
                msTeamsUrl = ev.OnlineMeeting?.JoinUrl; // microsoft version
            }

            if (!string.IsNullOrWhiteSpace(msTeamsUrl))
            {
                // Providers other than these two leave Prematched unset, and matching then relies
                // on the headers and body alone.
                switch (json.onlineMeetingProvider)
                {
                    // An event reported as Skype for Business whose join URL is recognised as a
                    // Teams URL gets the same prematch as a Teams event, including the conference
                    // id. Otherwise it gets a separate prematch carrying only the URL.
                    case OnlineMeetingProviderType.SkypeForBusiness:
                        if (MicrosoftTeams.IsTeamsUrl(msTeamsUrl, _logger))
                        {
                            data.Prematched = new BasicmeetingtypePrematched("9634e3e7-3a50-4c11-9814-026e07e6f295")
                            {
                                PrematcheBy = "CalendarIntegrationAPIMicrosoftGraph.(onlineMeetingProvider=teamsforbusiness)",
                                Video_Id_finished = TeamsVtcConferenceId,
                                Video_URL_finished = msTeamsUrl
                            };
                        }
                        else
                        {
                            data.Prematched = new BasicmeetingtypePrematched("caa42156-30b2-4356-a6c3-d923dc05127e")
                            {
                                PrematcheBy = "CalendarIntegrationAPIMicrosoftGraph.(onlineMeetingProvider=skypeforbusiness)",
                                Video_URL_finished = msTeamsUrl
                            };
                        }

                        break;
                    case OnlineMeetingProviderType.TeamsForBusiness:
                        data.Prematched = new BasicmeetingtypePrematched("9634e3e7-3a50-4c11-9814-026e07e6f295")
                        {
                            PrematcheBy = "CalendarIntegrationAPIMicrosoftGraph.(onlineMeetingProvider=teamsforbusiness)",
                            Video_Id_finished = TeamsVtcConferenceId,
                            Video_URL_finished = msTeamsUrl
                        };
                        break;
                }
            }

            TimeSpan? meetingFoundDelay = null;
            // The delay is the time between the event's last modification and now. It stays null
            // when LastModifiedDateTime is missing or the profiler setting is off.
            if (GetCurrentConfiguration().AdvancedSettings.IsProfilerMeetingFoundTimeOn == true)
            {
                var now = DateTimeOffset.UtcNow;
                meetingFoundDelay = now - ev.LastModifiedDateTime;
            }

            // Profiler entries are keyed by meeting.NativeID. AnalyzeOccurrence replaces the id
            // only after this method returns, so an occurrence is profiled under the series
            // master's id. The using block times only the matching call.
            _meetingProfilers.Start(meeting.NativeID, meetingFoundDelay);
            _meetingProfilers.EmptyStep(meeting.NativeID, $"Found '{ev.Subject}' in calendar {calendarOrigin}");
            using (_meetingProfilers.Step(meeting.NativeID, "Joinmatchinghelper.MatchCalendarmeeting"))
            {
                meeting.Matchingresult = Joinmatchinghelper.MatchCalendarmeeting(data);
            }
        }
        catch (Exception ex)
        {
            // The event id, subject and at most the first 3000 characters of the body are attached
            // to the exception before logging. The meeting is still returned without a
            // Matchingresult.
            ex.AddData_withUniqueKey("Event.Id", ev.Id);
            ex.AddData_withUniqueKey("Event.Subject", ev.Subject);
            ex.AddData_withUniqueKey("Event.Body.Content (max first 3000)", (ev.Body?.Content).GetFirstX(3000));
            _logger.JalviviaError(ex, $"Failed with '{ex.Message}' when analyzing Graph meeting data.");
            // ignored, the meeting had not enough information attache to match perfectly, will use calendar info instead
        }

        return meeting;
    }

    /// <summary>
    /// Matching runs on the series master, but with the occurrence's extended properties, so the
    /// occurrence's own online-meeting data is used. Times, id, variant and iCalUid are then taken
    /// from the occurrence. RecurringInfo comes from the master's recurrence via EventToMeeting.
    /// </summary>
    Meeting AnalyzeOccurrence(Event occurrence, Event seriesMaster, string calendarOrigin, int numberOfOccurrences)
    {
        var meeting = AnalyzeMeeting(seriesMaster, calendarOrigin, occurrence.SingleValueExtendedProperties);
        if (meeting.Deleted)
            return meeting; // no need for further analysis
        meeting.starttime = GraphDateTimeToDateTime(occurrence.Start.DateTime);
        meeting.endtime = GraphDateTimeToDateTime(occurrence.End.DateTime);
        meeting.NativeID = occurrence.Id;
        meeting.MeetingVariant = MeetingVariantType.Occurrence;
        meeting.iCalUid = occurrence.ICalUId;
        meeting.RecurringInfo.NumberOfOccurrences = numberOfOccurrences;
        return meeting;
    }

    /// <summary>
    /// The exception instance is matched on its own data. Its RecurringInfo is then replaced by the
    /// series master's, and NumberOfOccurrences must be set after that assignment or it would be
    /// lost with the replaced object.
    /// </summary>
    Meeting AnalyzeException(Event exception, Event seriesMaster, string calendarOrigin, int numberOfOccurrences)
    {
        var meeting = AnalyzeMeeting(exception, calendarOrigin);
        if (meeting.Deleted)
            return meeting; // no need for further analysis
        meeting.RecurringInfo = EventToRecurringInfo(seriesMaster);
        meeting.RecurringInfo.NumberOfOccurrences = numberOfOccurrences;
        meeting.NativeID = exception.Id;
        meeting.MeetingVariant = MeetingVariantType.Exception;
        meeting.iCalUid = exception.ICalUId;
        return meeting;
    }

    internal Meeting EventToMeeting(Event ev, string calendarOrigin)
    {
        try
        {
            if (ev.AdditionalData.ContainsKey("@removed") || ev.IsCancelled == true)
            {
                return new Meeting(calendarOrigin, true, ev.Id);
            }

            var recurringInfo = (ev.Recurrence != null) ? EventToRecurringInfo(ev) : new RecurringInfo();

            if (string.IsNullOrEmpty(ev.Organizer?.EmailAddress?.Address))
            {
                _logger.JalviviaDebug($"Meeting '{ev.Subject}' on calendar '{calendarOrigin}' has unknown organizer, certain features will be disabled for this meeting");
            }

            // Busy maps to WillStart and Free to Tentative. Every other ShowAs value, including
            // Tentative and null, maps to Unknown.
            var meetingStatus = ev.ShowAs == FreeBusyStatus.Busy ? MeetingStatusType.WillStart :
                                ev.ShowAs == FreeBusyStatus.Free ? MeetingStatusType.Tentative :
                                MeetingStatusType.Unknown;
            string organizerFirstname = string.Empty;
            string organizerLastname = string.Empty;
            if (!string.IsNullOrEmpty(ev.Organizer?.EmailAddress?.Name)) // it might look like Firstname Lastname, but how many middle names, lastnames? Who knows. Try to guess to dissassemble
            {
                // The first space-separated word becomes the first name and the rest the last
                // name. For example, "Jane Q Doe" gives "Jane" and "Q Doe", and a single word
                // gives an empty last name.
                var fullname = ev.Organizer.EmailAddress.Name.Split(' ');
                organizerFirstname = fullname[0];
                organizerLastname = string.Join(" ", fullname.Skip(1));
            }

            var cleanGlobalObjectIdProperty = ev.SingleValueExtendedProperties?.FirstOrDefault(x => string.Equals(x.Id, cleanGlobalObjectIdPropertyId, StringComparison.OrdinalIgnoreCase));
            string iCalUid = string.Empty;
            if (cleanGlobalObjectIdProperty != null)
            {
                iCalUid = cleanGlobalObjectIdProperty.Value;
            }

            // An organizer without an address counts as internal. Otherwise the domain of the
            // address must appear in the configured EmailDomains, compared case-insensitively, and
            // the negation is passed as the external flag.
            var isInternal = true;
            if (!string.IsNullOrEmpty(ev.Organizer?.EmailAddress?.Address))
            {
                isInternal = GetCurrentConfiguration().EmailDomains.Contains(Utility.GetDomainFromEmailAddress(ev.Organizer!.EmailAddress!.Address), StringComparer.OrdinalIgnoreCase);
            }

            // The final argument marks the meeting as recurring when the event has its own
            // recurrence or belongs to a series through SeriesMasterId.
            var meeting = new Meeting(CalendarOriginType.MicrosoftGraph, ev.Id, ev.ICalUId, GraphDateTimeToDateTime(ev.Start.DateTime), GraphDateTimeToDateTime(ev.End.DateTime), ev.Subject, ev.Body?.Content, organizerFirstname, organizerLastname, ev.Organizer?.EmailAddress?.Address, !isInternal, ev.Sensitivity == Sensitivity.Private, recurringInfo, EventTypeToMeetingVariantType(ev.Type), calendarOrigin, iCalUid, ev.Recurrence != null || !string.IsNullOrEmpty(ev.SeriesMasterId))
                                        {
                                            AppointmentSequenceNumber = ev.LastModifiedDateTime?.Ticks ?? 0,
                                            MeetingStatus = meetingStatus,
                                            Invitees = ev.Attendees?.Where(x => x.Type == AttendeeType.Required || x.Type == AttendeeType.Optional).Where(x => !string.IsNullOrEmpty(x.EmailAddress.Address)).Select(x => x.EmailAddress.Address).ToList() ?? [],
                                            ScheduledInvitees = ev.Attendees?.Where(x => !string.IsNullOrEmpty(x.EmailAddress.Address)).Select(x => new ScheduledInvitee
                                            {
                                                Name = x.EmailAddress.Name,
                                                Address = x.EmailAddress.Address,
                                                Type = x.Type.ToString().ToLower(),
                                                IsConfiguredRoom = GetCurrentConfiguration().endpoints.Any(y => y.Alias.EqualsIgnoreCase(x.EmailAddress.Address)),
                                                IsOrganizer = x.EmailAddress.Address == ev.Organizer?.EmailAddress?.Address
                                            }).ToList() ?? []
                                        };
            // AppointmentSequenceNumber uses LastModifiedDateTime ticks, so a later edit gives a
            // larger number, with 0 when the time is missing. Invitees keeps only required and
            // optional attendees, while ScheduledInvitees keeps every attendee with an address.
            // IsConfiguredRoom compares configured endpoint aliases case-insensitively, but
            // IsOrganizer compares addresses exactly.
            meeting.LastChange = ChangeType.New;
            return meeting;
        }
        catch (NullReferenceException)
        {
            // The whole event is serialized into the log before rethrowing, so the caller still
            // receives the original exception.
            _logger.JalviviaError("NullReferenceException with event " + JsonConvert.SerializeObject(ev));
            throw;
        }
    }

    private DateTime GraphDateTimeToDateTime(string datetime)
    {
        // A string without an offset is read as UTC and one with an offset is converted, giving a
        // UTC Kind. Parsing uses the current culture, and null input throws.
        return DateTime.Parse(datetime, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).ToUniversalTime();
    }

    private RecurringInfo EventToRecurringInfo(Event ev)
    {
        var recurringInfo = new RecurringInfo();
        recurringInfo.Id = ev.Id;
        recurringInfo.OriginalStart = GraphDateTimeToDateTime(ev.Start.DateTime);
        recurringInfo.Start = GraphDateTimeToDateTime(ev.Start.DateTime);
        recurringInfo.End = GraphDateTimeToDateTime(ev.End.DateTime);
        // The duration is truncated to whole minutes, so 90 minutes 30 seconds gives 90.
        recurringInfo.DurationMinutes = (int)(recurringInfo.End - recurringInfo.Start).TotalMinutes;
        // Start, end and both recurrence dates come from this one event, and HasEnd is always
        // true. The actual recurrence rule is carried only as JSON in RecurrencePattern.
        recurringInfo.RecurrenceEndDate = recurringInfo.End.Date;
        recurringInfo.RecurrenceStartDate = recurringInfo.Start.Date;
        recurringInfo.HasEnd = true;
        if (ev.Recurrence != null)
        {
            recurringInfo.RecurrencePattern = JsonConvert.SerializeObject(ev.Recurrence);
        }

        return recurringInfo;
    }

    /// <summary>
    /// A null type throws a plain Exception, and any type not listed here throws
    /// ArgumentOutOfRangeException. Callers of EventToMeeting therefore see a failure instead of a
    /// default variant.
    /// </summary>
    private MeetingVariantType EventTypeToMeetingVariantType(EventType? eventType)
    {
        if (eventType is null)
            throw new Exception("Missing event type?");
        if (eventType is EventType.SeriesMaster)
            return MeetingVariantType.SeriesMaster;

        if (eventType is EventType.SingleInstance)
            return MeetingVariantType.SingleInstance;
        if (eventType is EventType.Occurrence)
            return MeetingVariantType.Occurrence;
        if (eventType is EventType.Exception)
            return MeetingVariantType.Exception;

        throw new ArgumentOutOfRangeException(nameof(eventType), eventType, null);
    }
}
