// Replacement of Google.Apis.Calendar.v3, which NuGet does not serve here: only what DorviLia calls. Requests go to
// the local store that stands in for Google's servers (LocalStore.cs).
using Google.Apis.LocalStore;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Google.Apis.Calendar.v3.Data;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : StoreClientService
    {
        public CalendarService(Initializer initializer) : base(initializer, "calendar", "calendar/v3/")
        {
            Events = new EventsResource(this);
        }

        public virtual EventsResource Events { get; }

        public class Scope
        {
            public const string Calendar = "https://www.googleapis.com/auth/calendar";
            public const string CalendarEvents = "https://www.googleapis.com/auth/calendar.events";
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }
    }

    public class EventsResource
    {
        private readonly IClientService _service;

        public EventsResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List(string calendarId) => new ListRequest(_service, calendarId);
        public virtual GetRequest Get(string calendarId, string eventId) => new GetRequest(_service, calendarId, eventId);
        public virtual UpdateRequest Update(Event body, string calendarId, string eventId) => new UpdateRequest(_service, body, calendarId, eventId);
        public virtual PatchRequest Patch(Event body, string calendarId, string eventId) => new PatchRequest(_service, body, calendarId, eventId);
        public virtual DeleteRequest Delete(string calendarId, string eventId) => new DeleteRequest(_service, calendarId, eventId);
        public virtual WatchRequest Watch(Channel body, string calendarId) => new WatchRequest(_service, body, calendarId);

        /// <summary>
        /// The real ListRequest derives from a Calendar base request that adds the standard
        /// parameters, such as Fields, Key, PrettyPrint and QuotaUser, as properties. Because this
        /// one derives from StoreRequest, it has none of them.
        /// </summary>
        public class ListRequest : StoreRequest<Events>
        {
            public ListRequest(IClientService service, string calendarId) : base(service, "list", "GET", "calendars/{calendarId}/events")
            {
                CalendarId = calendarId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)] public virtual string CalendarId { get; private set; }
            [RequestParameter("maxResults", RequestParameterType.Query)] public virtual int? MaxResults { get; set; }
            [RequestParameter("pageToken", RequestParameterType.Query)] public virtual string PageToken { get; set; }
            [RequestParameter("syncToken", RequestParameterType.Query)] public virtual string SyncToken { get; set; }
            [RequestParameter("showDeleted", RequestParameterType.Query)] public virtual bool? ShowDeleted { get; set; }
            [RequestParameter("singleEvents", RequestParameterType.Query)] public virtual bool? SingleEvents { get; set; }
            [RequestParameter("timeMin", RequestParameterType.Query)] public virtual string TimeMinRaw { get; private set; }
            [RequestParameter("timeMax", RequestParameterType.Query)] public virtual string TimeMaxRaw { get; private set; }

            public virtual DateTimeOffset? TimeMinDateTimeOffset
            {
                get => Utilities.GetDateTimeOffsetFromString(TimeMinRaw);
                set => TimeMinRaw = Utilities.GetStringFromDateTimeOffset(value);
            }

            public virtual DateTimeOffset? TimeMaxDateTimeOffset
            {
                get => Utilities.GetDateTimeOffsetFromString(TimeMaxRaw);
                set => TimeMaxRaw = Utilities.GetStringFromDateTimeOffset(value);
            }
        }

        public class GetRequest : StoreRequest<Event>
        {
            public GetRequest(IClientService service, string calendarId, string eventId) : base(service, "get", "GET", "calendars/{calendarId}/events/{eventId}")
            {
                CalendarId = calendarId;
                EventId = eventId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)] public virtual string CalendarId { get; private set; }
            [RequestParameter("eventId", RequestParameterType.Path)] public virtual string EventId { get; private set; }
        }

        public class UpdateRequest : StoreRequest<Event>
        {
            public UpdateRequest(IClientService service, Event body, string calendarId, string eventId) : base(service, "update", "PUT", "calendars/{calendarId}/events/{eventId}", body)
            {
                CalendarId = calendarId;
                EventId = eventId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)] public virtual string CalendarId { get; private set; }
            [RequestParameter("eventId", RequestParameterType.Path)] public virtual string EventId { get; private set; }
            [RequestParameter("sendUpdates", RequestParameterType.Query)] public virtual SendUpdatesEnum? SendUpdates { get; set; }

            public enum SendUpdatesEnum
            {
                [StringValue("all")] All = 0,
                [StringValue("externalOnly")] ExternalOnly = 1,
                [StringValue("none")] None = 2,
            }
        }

        public class PatchRequest : StoreRequest<Event>
        {
            public PatchRequest(IClientService service, Event body, string calendarId, string eventId) : base(service, "patch", "PATCH", "calendars/{calendarId}/events/{eventId}", body)
            {
                CalendarId = calendarId;
                EventId = eventId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)] public virtual string CalendarId { get; private set; }
            [RequestParameter("eventId", RequestParameterType.Path)] public virtual string EventId { get; private set; }
            [RequestParameter("sendUpdates", RequestParameterType.Query)] public virtual SendUpdatesEnum? SendUpdates { get; set; }

            public enum SendUpdatesEnum
            {
                [StringValue("all")] All = 0,
                [StringValue("externalOnly")] ExternalOnly = 1,
                [StringValue("none")] None = 2,
            }
        }

        public class DeleteRequest : StoreRequest<string>
        {
            public DeleteRequest(IClientService service, string calendarId, string eventId) : base(service, "delete", "DELETE", "calendars/{calendarId}/events/{eventId}")
            {
                CalendarId = calendarId;
                EventId = eventId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)] public virtual string CalendarId { get; private set; }
            [RequestParameter("eventId", RequestParameterType.Path)] public virtual string EventId { get; private set; }
        }

        public class WatchRequest : StoreRequest<Channel>
        {
            public WatchRequest(IClientService service, Channel body, string calendarId) : base(service, "watch", "POST", "calendars/{calendarId}/events/watch", body)
            {
                CalendarId = calendarId;
            }

            [RequestParameter("calendarId", RequestParameterType.Path)] public virtual string CalendarId { get; private set; }
            [RequestParameter("eventTypes", RequestParameterType.Query)] public virtual EventTypesEnum? EventTypes { get; set; }

            public enum EventTypesEnum
            {
                [StringValue("birthday")] Birthday = 0,
                [StringValue("default")] Default = 1,
                [StringValue("focusTime")] FocusTime = 2,
                [StringValue("fromGmail")] FromGmail = 3,
                [StringValue("outOfOffice")] OutOfOffice = 4,
                [StringValue("workingLocation")] WorkingLocation = 5,
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class Events : IDirectResponseSchema
    {
        [JsonProperty("items")] public virtual IList<Event> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
        [JsonProperty("nextSyncToken")] public virtual string NextSyncToken { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
    }

    public class Event : IDirectResponseSchema
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("iCalUID")] public virtual string ICalUID { get; set; }
        [JsonProperty("status")] public virtual string Status { get; set; }
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("description")] public virtual string Description { get; set; }
        [JsonProperty("start")] public virtual EventDateTime Start { get; set; }
        [JsonProperty("end")] public virtual EventDateTime End { get; set; }
        [JsonProperty("originalStartTime")] public virtual EventDateTime OriginalStartTime { get; set; }
        [JsonProperty("recurringEventId")] public virtual string RecurringEventId { get; set; }
        [JsonProperty("recurrence")] public virtual IList<string> Recurrence { get; set; }
        [JsonProperty("attendees")] public virtual IList<EventAttendee> Attendees { get; set; }
        [JsonProperty("organizer")] public virtual OrganizerData Organizer { get; set; }
        [JsonProperty("conferenceData")] public virtual ConferenceData ConferenceData { get; set; }
        [JsonProperty("hangoutLink")] public virtual string HangoutLink { get; set; }
        [JsonProperty("visibility")] public virtual string Visibility { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }

        public class OrganizerData
        {
            [JsonProperty("email")] public virtual string Email { get; set; }
            [JsonProperty("displayName")] public virtual string DisplayName { get; set; }
        }
    }

    public class EventDateTime : IDirectResponseSchema
    {
        [JsonProperty("date")] public virtual string Date { get; set; }
        [JsonProperty("dateTime")] public virtual string DateTimeRaw { get; set; }
        [JsonProperty("timeZone")] public virtual string TimeZone { get; set; }
        [JsonIgnore] public virtual string ETag { get; set; }

        [JsonIgnore]
        public virtual DateTimeOffset? DateTimeDateTimeOffset
        {
            get => Utilities.GetDateTimeOffsetFromString(DateTimeRaw);
            set => DateTimeRaw = Utilities.GetStringFromDateTimeOffset(value);
        }
    }

    public class EventAttendee
    {
        [JsonProperty("email")] public virtual string Email { get; set; }
        [JsonProperty("displayName")] public virtual string DisplayName { get; set; }
        [JsonProperty("responseStatus")] public virtual string ResponseStatus { get; set; }
        [JsonProperty("resource")] public virtual bool? Resource { get; set; }
        [JsonProperty("self")] public virtual bool? Self { get; set; }
        [JsonProperty("optional")] public virtual bool? Optional { get; set; }
    }

    public class ConferenceData
    {
        [JsonProperty("conferenceId")] public virtual string ConferenceId { get; set; }
        [JsonProperty("entryPoints")] public virtual IList<EntryPoint> EntryPoints { get; set; }
    }

    public class EntryPoint
    {
        [JsonProperty("entryPointType")] public virtual string EntryPointType { get; set; }
        [JsonProperty("uri")] public virtual string Uri { get; set; }
        [JsonProperty("meetingCode")] public virtual string MeetingCode { get; set; }
        [JsonProperty("passcode")] public virtual string Passcode { get; set; }
        [JsonProperty("password")] public virtual string Password { get; set; }
    }

    public class Channel : IDirectResponseSchema
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("address")] public virtual string Address { get; set; }
        [JsonProperty("type")] public virtual string Type { get; set; }
        [JsonProperty("params")] public virtual IDictionary<string, string> Params__ { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
    }
}
