/*
 * Wraps Microsoft Graph calendar and user calls for a configured mailbox, turning app models into
 * Graph events and Graph users into GraphUserModel objects. The constructor builds one
 * GraphServiceClient, and every other method uses it through the calendarId path segment. Created
 * meetings and calendar views are fetched with one single-value extended property expanded.
 * GetCleanGlobalObjectId then reads that property's value from the returned events.
 */
using static DorviLia.EndpointLogistics.Helpers;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using DorviLia.Core.Integrations;
using DorviLia.EndpointLogistics.Models;
using DorviLia.EndpointLogistics.Models.Graph;

namespace DorviLia.EndpointLogistics.Graph
{
    public class GraphCalendarAPI : IGraphCalendarAPI
    {
        /// <summary>
        /// Settings that supply the Graph credentials, endpoints and proxy used when the client is
        /// built.
        /// </summary>
        private ConfigModel _config;
        /// <summary>
        /// Shared Graph client; it is null until CreateClient runs, and every API method
        /// dereferences it.
        /// </summary>
        private GraphServiceClient _client { get; set; }

        public GraphCalendarAPI(ConfigModel config)
        {
            _config = config;
            // The client is built only when booking credentials are configured; without them
            // _client stays null.
            if (_config.BookingGraphCredentials != null)
            {
                CreateClient();
            }
        }

        private void CreateClient()
        {
            // The null check means a client that already exists is kept rather than rebuilt.
            if (_client == null)
            {
                var proxy = CreateWebProxyForCalendarAPIs(_config);
                var graphApiClient = new MicrosoftGraphApiClient(_config.BookingGraphCredentials.GraphClientId, _config.BookingGraphCredentials.GraphTenantId, _config.BookingGraphCredentials.GraphClientSecret, proxy,_config.MicrosoftGraphApiUrl,_config.MicrosoftGraphAuthUrl);
                _client = graphApiClient.Client;
            }
        }

        /// <summary>
        /// Unpacks the meeting model into the full overload; IsOnlineMeeting is passed first.
        /// </summary>
        public Task<Event> CreateMeeting(string calendarId, GraphMeetingModel meetingInfo)
        {
            return CreateMeeting(meetingInfo.IsOnlineMeeting, calendarId, meetingInfo.Subject, meetingInfo.Body, meetingInfo.Location, meetingInfo.Start, meetingInfo.End, meetingInfo.Invitees, meetingInfo.Resources);
        }

        /// <summary>
        /// Posts a new event to the mailbox named by calendarId, then reads it back so the result
        /// carries the expanded extended property.
        /// </summary>
        public async Task<Event> CreateMeeting(bool isOnlineMeeting, string calendarId, string subject, ItemBody body, string location, DateTime start, DateTime end, List<string> attendees, List<string> resources)
        {
            string cleanGlobalObjectIdPropertyId = "Binary {6ED8DA90-450B-101B-98DA-00AA003F1305} Id 0x23";
            // Builds an $expand clause that returns only the extended property whose id equals the
            // string above, using the same id that GetCleanGlobalObjectId matches.
            string allRelevantExtendedPropertiesExpandString = "singleValueExtendedProperties($filter=id eq '" + cleanGlobalObjectIdPropertyId + "')";
            // Start and End are marked with the UTC time zone. Invitees become Required attendees
            // and resources become Resource attendees, merged into one list with Union.
            Event meetingCreationObject = new()
            {
                IsOnlineMeeting = isOnlineMeeting,
                Subject = subject,
                Body = body,
                Start = start.ToDateTimeTimeZone("UTC"),
                End = end.ToDateTimeTimeZone("UTC"),
                Location = new Location { DisplayName = location },
                Attendees = attendees.Select(x => new Attendee { EmailAddress = new EmailAddress { Address = x }, Type = AttendeeType.Required }).Union(resources.Select(x => new Attendee { EmailAddress = new EmailAddress { Address = x }, Type = AttendeeType.Resource })).ToList()
            };
            var newMeeting = await _client.Users[calendarId].Events.PostAsync(meetingCreationObject);

            // A null POST result ends the call with null, and no read-back is made.
            if (newMeeting == null)
            {
                return null;
            }

            // The POST request carries no $expand, so the event is fetched again by its new Id
            // with the expand clause applied.
            var createdMeeting = await _client.Users[calendarId].Events[newMeeting.Id].GetAsync(requestConfiguration => {
                // Single value property Id: derived from MAPI property id & type tag (converting it to int64 when type are
                // PtypBinary, PtypInteger16, ptypinteger32, ptypinteger64, ptypfloating32, ptypfloating64)
                // e.g 0x8506,PtypInteger32 would give: 0x00008506 =34054.
                requestConfiguration.QueryParameters.Expand = new string[] { allRelevantExtendedPropertiesExpandString };
            });

            return createdMeeting;
        }

        public Task DeleteMeeting(string calendarId, string eventId)
        {
            return _client.Users[calendarId].Events[eventId].DeleteAsync();
        }

        /// <summary>
        /// Forwards an existing event to the given recipients; the request body holds only
        /// ToRecipients.
        /// </summary>
        public Task ForwardMeeting(List<Recipient> recipients, string eventId, string calendarId)
        {
            var reqBody = new Microsoft.Graph.Users.Item.Events.Item.Forward.ForwardPostRequestBody
            {
                ToRecipients = recipients,
            };
            return _client.Users[calendarId].Events[eventId].Forward.PostAsync(reqBody);
        }

        /// <summary>
        /// Loads every user across all result pages and converts each one to GraphUserModel.
        /// </summary>
        public async Task<List<GraphUserModel>> GetAllUsers()
        {
            var users = await _client.Users.GetAsync();

            var userList = new List<GraphUserModel> { };

            // The iterator follows the collection's next-page links; the callback returns true so
            // iteration continues to the last page.
            var pageIterator = PageIterator<User, UserCollectionResponse>
                .CreatePageIterator(_client, users, (u) =>
                {
                    // A JSON round trip through Newtonsoft maps Graph User properties onto
                    // GraphUserModel by property name.
                    var test = Newtonsoft.Json.JsonConvert.SerializeObject(u);
                    userList.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<GraphUserModel>(test));
                    return true;
                });
            await pageIterator.IterateAsync();

            return userList;
        }

        /// <summary>
        /// Returns the events of a 24-hour window starting now, with the extended property
        /// expanded, or null when Graph returns no collection.
        /// </summary>
        public async Task<List<Event>> GetCalendarEvents(string calendarId)
        {
            string cleanGlobalObjectIdPropertyId = "Binary {6ED8DA90-450B-101B-98DA-00AA003F1305} Id 0x23";
            string allRelevantExtendedPropertiesExpandString = "singleValueExtendedProperties($filter=id eq '" + cleanGlobalObjectIdPropertyId + "')";
            var meetings = await _client.Users[calendarId].CalendarView.GetAsync(requestConfiguration =>
            {
                // The "s" format gives a sortable timestamp with no offset, for example 13:05:00
                // now and 13:05:00 on the following day for the end of the window.
                requestConfiguration.QueryParameters.StartDateTime = DateTime.UtcNow.ToString("s");
                requestConfiguration.QueryParameters.EndDateTime = (DateTime.UtcNow.AddDays(1)).ToString("s");
                requestConfiguration.QueryParameters.Expand = new string[] { $"{allRelevantExtendedPropertiesExpandString}" };
            });

            if (meetings == null || meetings.Value == null)
            {
                return null;
            }

            return meetings.Value;
        }

        /// <summary>
        /// Returns the value of the expanded extended property, or an empty string when the event
        /// has no such property or no extended properties at all.
        /// </summary>
        public string GetCleanGlobalObjectId(Event meeting)
        {
            string cleanGlobalObjectIdPropertyId = "Binary {6ED8DA90-450B-101B-98DA-00AA003F1305} Id 0x23";
            string value = string.Empty;

            //This locates the specific property and gets the "cleanGlobalObjectObject" value
            var tempObj = meeting.SingleValueExtendedProperties?.FirstOrDefault(x => string.Equals(x.Id, cleanGlobalObjectIdPropertyId, StringComparison.OrdinalIgnoreCase));
            if (tempObj != null)
            {
                value = tempObj.Value;
            }
            return value;
        }

        /// <summary>
        /// Fetches one user by the same identifier used for calendars and maps it to GraphUserModel
        /// through the same JSON round trip as GetAllUsers.
        /// </summary>
        public async Task<GraphUserModel> GetUser(string calendarId)
        {
            var user = await _client.Users[calendarId].GetAsync();
            var test = Newtonsoft.Json.JsonConvert.SerializeObject(user);
            return Newtonsoft.Json.JsonConvert.DeserializeObject<GraphUserModel>(test);
        }

        /// <summary>
        /// Patches subject, body, times, location and attendees on an existing event, building
        /// attendees the same way as CreateMeeting.
        /// </summary>
        public async Task UpdateMeeting(string calendarId, string eventId, GraphMeetingModel updatedMeetingInfo)
        {
            Event updatedMeeting = new()
            {
                Subject = updatedMeetingInfo.Subject,
                Body = updatedMeetingInfo.Body,
                Start = updatedMeetingInfo.Start.ToDateTimeTimeZone("UTC"),
                End = updatedMeetingInfo.End.ToDateTimeTimeZone("UTC"),
                Location = new Location { DisplayName = updatedMeetingInfo.Location },
                Attendees = updatedMeetingInfo.Invitees.Select(x => new Attendee { EmailAddress = new EmailAddress { Address = x }, Type = AttendeeType.Required }).Union(updatedMeetingInfo.Resources.Select(x => new Attendee { EmailAddress = new EmailAddress { Address = x }, Type = AttendeeType.Resource })).ToList()
            };

            var updatedObject = await _client.Users[calendarId].Events[eventId].PatchAsync(updatedMeeting);
        }

    }
}
