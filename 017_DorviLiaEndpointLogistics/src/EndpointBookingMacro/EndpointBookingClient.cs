/*
 * Lets a room endpoint, identified by its serial number, book its own room ad hoc and later add
 * people to that booking. Both public methods first map the serial number to a room address
 * through the configured video systems and rooms; an empty address stops them before any Graph
 * call. BookMeeting reads the room calendar, fits the requested duration before the first event
 * returned and creates the meeting in the configured delegate mailbox. AddParticipants picks the
 * delegate-organized meeting whose subject matches the configured booking subject and, if it is
 * running now, adds invitees. When bot credentials are enabled and the meeting is online, each
 * path also hands the meeting to the bot client.
 */
using Microsoft.Graph.Models;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.EndpointLogistics.BotManagement;
using DorviLia.EndpointLogistics.Graph;
using DorviLia.EndpointLogistics.Models;
using DorviLia.EndpointLogistics.Models.Graph;
using Event = Microsoft.Graph.Models.Event;

namespace DorviLia.EndpointLogistics.EndpointBookingMacro
{
    public class EndpointBookingClient
    {
        /// <summary>
        /// Injected once in the constructor; the class keeps no other state between calls.
        /// </summary>
        private readonly ILogger<EndpointBookingClient> _logger;
        private IGraphCalendarAPI _graphClient;
        private ConfigModel _config;
        private IBotClient _botClient;


        // request_method_identity: kiosk_api_booking_macro
        public EndpointBookingClient(
                ILogger<EndpointBookingClient> logger,
                IGraphCalendarAPI graphClient,
                IBotClient botClient,
                ConfigModel config)
        {
            _logger = logger;
            _config = config;
            _graphClient = graphClient;
            _botClient = botClient;
            
        }

        // request_method_identity: kiosk_api_macro_booking_resource_meeting
        public async Task<BookingInfo> BookMeeting(string serialNumber, int bookingDuration)
        {
            // An empty address means the endpoint or its room is unknown or disabled; an empty
            // BookingInfo is returned and no Graph call is made.
            var roomCalendarId = GetRoomAddressFromEndpointSerialNumber(serialNumber);
            if (string.IsNullOrEmpty(roomCalendarId))
            {
                return new BookingInfo();
            }

            var resourceCalendar = await _graphClient.GetCalendarEvents(roomCalendarId);
            // Only the first event returned is checked for conflicts, so which event that is
            // depends on the order GetCalendarEvents returns.
            var firstCalendarEvent = resourceCalendar.FirstOrDefault();

            // May shorten the requested window or mark it unbookable; a failed result ends the
            // method before anything is created.
            var booking = DetermineRoomBookingPossibilities(bookingDuration, firstCalendarEvent, serialNumber);
            if (!booking.BookingSuccessful)
            {
                return new BookingInfo();
            }

            // The room address is the only invitee, and the time window is the one left after
            // conflict checking.
            var meetingInfo = new GraphMeetingModel()
            {
                Body = new ItemBody()
                {
                    ContentType = BodyType.Text
                },
                Start = booking.StartTime,
                End = booking.EndTime,
                Invitees = new List<string> { roomCalendarId },
                Subject = "Ad-hoc Booking",
                Resources = new List<string>()
            };

            // Must run before CreateMeeting, because it sets Location and the IsOnlineMeeting flag
            // the new meeting is created with.
            InsertVideoInfoToMeeting(meetingInfo);

            // The meeting is created in the configured delegate mailbox, so the delegate becomes
            // its organizer; AddParticipants later relies on this to find the booking.
            var bookingEvent = await _graphClient.CreateMeeting(
                    _config.MacroActOnBehalfOfEmail,
                    meetingInfo);

            // The id taken from the created event is stored on the result and also passed to the
            // bot below.
            booking.MeetingId = _graphClient.GetCleanGlobalObjectId(bookingEvent);

            if (_config.BotGraphCredentials != null && _config.BotGraphCredentials.Enabled)
            {
                // The bot joins only when the created event reports itself as an online meeting,
                // which InsertVideoInfoToMeeting sets only for the Teams preference.
                if (bookingEvent.IsOnlineMeeting == true)
                {
                    await _botClient.JoinMeetingIfNotInCall(bookingEvent, booking.MeetingId);
                }
            }

            // A missing event or event id turns the result into a failure, while the computed
            // start and end times stay on it.
            if (bookingEvent == null || string.IsNullOrEmpty(bookingEvent.Id))
            {
                _logger.JalviviaWarning($"Could not book meeting from endpoint with serial number {serialNumber}");
                booking.BookingSuccessful = false;
            }

            return booking;
        }

        // request_method_identity: kiosk_api_macro_booking_resource_meeting_2
        public async Task<bool> AddParticipants(string serialNumber, List<EmailAddress> participants)
        {
            // Stays false on every early exit; it becomes true only once InviteParticipants has
            // finished for an ongoing meeting.
            var participantsInvited = false;

            var roomCalendarId = GetRoomAddressFromEndpointSerialNumber(serialNumber);
            if (string.IsNullOrEmpty(roomCalendarId))
            {
                return participantsInvited;
            }

            var resourceCalendar = await _graphClient.GetCalendarEvents(roomCalendarId);
            // Only find ad-hoc bookings
            var adhocMeetings = resourceCalendar.Where(meeting =>
                                    meeting.Subject == _config.BookingSubject
                                    && meeting.Organizer?.EmailAddress?.Address == _config.MacroActOnBehalfOfEmail).ToList();
            if (!adhocMeetings.Any())
            {
                _logger.JalviviaError($"Did not find any ad-hoc booking for meeting room with address {roomCalendarId}");
                return false;
            }

            // Among the matching ad-hoc meetings, the one ordered first by Start is the only one
            // considered.
            var firstCalendarEvent = adhocMeetings.OrderBy(meeting => meeting.Start).First();

            // Graph's time strings are read as UTC so that they can be compared with
            // DateTime.UtcNow below.
            var startTime = DateTime.Parse(firstCalendarEvent.Start.DateTime, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal).ToUniversalTime();
            var endTime = DateTime.Parse(firstCalendarEvent.End.DateTime, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal).ToUniversalTime();
            // Both ends are inclusive, so a meeting whose start or end equals the current instant
            // counts as ongoing.
            var ongoingMeeting = startTime <= DateTime.UtcNow && endTime >= DateTime.UtcNow;

            if (ongoingMeeting)
            {
                await InviteParticipants(participants, firstCalendarEvent, roomCalendarId, serialNumber);
                participantsInvited = true;
            }
            else
            {
                _logger.JalviviaWarning($"There is no ongoing meeting in the room calendar with address {roomCalendarId}");
            }

            return participantsInvited;
        }

        /// <summary>
        /// Runs two independent steps: updating the meeting's invitee list when the delegate
        /// organizes it, then, if the bot is enabled and the meeting is online, having the bot call
        /// the participants.
        /// </summary>
        private async Task InviteParticipants(
                    List<EmailAddress> participants,
                    Event firstCalendarEvent,
                    string calendarId,
                    string serialNumber)
        {
             // When called from AddParticipants this always holds, because that method already
             // filtered on the same organizer address.
             var graphDelegateIsOrganizer = firstCalendarEvent.Organizer?.EmailAddress?.Address == _config.MacroActOnBehalfOfEmail;


            if (graphDelegateIsOrganizer)
            {
                _logger.JalviviaDebug("Updating meeting with participants from endpoint with serial number {0}", new object[] { serialNumber });
                await UpdateMeetingWithParticipants(participants, calendarId, _config.MacroActOnBehalfOfEmail,
                firstCalendarEvent);
            }

            if (_config.BotGraphCredentials != null && _config.BotGraphCredentials.Enabled)
            {
                if (firstCalendarEvent.IsOnlineMeeting == true)
                {
                    var participantIds = await GetUserIds(participants);
                    var meetingId = _graphClient.GetCleanGlobalObjectId(firstCalendarEvent);
                    await _botClient.JoinMeetingAndCallParticipants(participantIds, firstCalendarEvent, meetingId);
                }
            }
        }

        /// <summary>
        /// Resolves each address with a separate, sequential GetUser call, so the ids come back in
        /// the same order as the participants.
        /// </summary>
        private async Task<List<string>> GetUserIds(List<EmailAddress> participants)
        {
            var participantAddresses = participants.Select(x => x.Address).ToList();
            var participantIds = new List<string>();
            foreach (var address in participantAddresses)
            {
                participantIds.Add((await _graphClient.GetUser(address)).Id);
            }
            return participantIds;
        }

        /// <summary>
        /// Starts from the default window for the requested duration and checks it against one
        /// event. If the event starts before the window does, the room counts as taken and the
        /// booking fails. If it starts inside the window, the end is pulled back to that start.
        /// Example: a window of 10:00 to 10:30 with an event at 10:20 gives a booking ending at
        /// 10:20 with ResourceAvailableForEntireDuration false. An event at 09:50 fails the
        /// booking, and an event at 10:45 leaves the window unchanged.
        /// </summary>
        private BookingInfo DetermineRoomBookingPossibilities(int bookingDuration, Event? firstCalendarEvent, string serialNumber)
        {
            var bookingTime = BookingInfo.DefaultFactoryMethod(bookingDuration);

            if (firstCalendarEvent is not null)
            {
                var calendarEventStartTime = DateTime.Parse(firstCalendarEvent.Start.DateTime, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal).ToUniversalTime();

                //if calendar event start is less than current calendar start we cannot book any part of the meeting in the room since the room is already booked
                if (calendarEventStartTime < bookingTime.StartTime)
                {
                    bookingTime.ResourceAvailableNow = false;
                    bookingTime.ResourceAvailableForEntireDuration = false;
                    bookingTime.BookingSuccessful = false;
                    _logger.JalviviaWarning($"Cannot book meeting since the resource is already booked. Endpoint serial number: {serialNumber}");
                    return bookingTime;
                }

                //If the calendar events start is less than the requested booking duration we can only book the meeting partly
                if (calendarEventStartTime < bookingTime.EndTime)
                {
                    bookingTime.ResourceAvailableForEntireDuration = false;
                    bookingTime.EndTime = calendarEventStartTime;
                    _logger.JalviviaWarning($"Cannot book meeting for the entire duration from endpoint with serial number {serialNumber}. Meeting booked until {calendarEventStartTime}");
                }
            }
            return bookingTime;
        }

        /// <summary>
        /// Returns the room's address, or an empty string when no match is found. The lookup needs
        /// an enabled video system with this serial number, a room with its RoomID, and that room
        /// enabled.
        /// </summary>
        private string GetRoomAddressFromEndpointSerialNumber(string serialNumber)
        {
            // The lookup already requires Enabled, so the check further down can only reject a
            // disabled room.
            var videoSystem = _config.VideoSystems.FirstOrDefault(x => x.SerialNumber == serialNumber && x.Enabled);
            if (videoSystem is null)
            {
                _logger.JalviviaWarning($"Could not find endpoint with serial number {serialNumber}");
                return string.Empty;
            }

            var room = _config.Rooms.FirstOrDefault(y => y.UniqueId == videoSystem.RoomID);
            if (room == null)
            {
                _logger.JalviviaWarning($"Could not find room with id {videoSystem.RoomID}");
                return string.Empty;
            }

            if (!room.Enabled || !videoSystem.Enabled)
            {
                _logger.JalviviaWarning($"Endpoint enabled: {videoSystem.Enabled}, Room enabled: {room.Enabled}");
                return string.Empty;
            }

            return room.Address;
        }

        /// <summary>
        /// Teams is marked as an online meeting with an empty location, while the two
        /// location-based types put their keyword into Location. None and any unlisted value clear
        /// both.
        /// </summary>
        private void InsertVideoInfoToMeeting(GraphMeetingModel meeting)
        {
            var location = string.Empty;
            var teams = false;


            switch (_config.PreferedMeetingType)
            {
                case VideoMeetingType.AtMeet:
                    location = "@meet";
                    break;
                case VideoMeetingType.AtWebex:
                    location = "@webex";
                    break;
                case VideoMeetingType.Teams:
                    teams = true;
                    break;
                case VideoMeetingType.None:
                default:
                    break;

            }

            meeting.Location = location;
            meeting.IsOnlineMeeting = teams;
        }

        /// <summary>
        /// Rewrites the meeting with the new participants, the room and the existing attendees, and
        /// keeps its body, subject and times.
        /// </summary>
        private async Task UpdateMeetingWithParticipants(
                    List<EmailAddress> participants,
                    string roomCalendarId,
                    string actOnBehalfOfEmail,
                    Event firstEvent)
        {
            var participantAddresses = participants.Select(x => x.Address).ToList();
            // The room is added again so the rewritten invitee list still contains it.
            participantAddresses.Add(roomCalendarId);
            var oldInviteesAddresses = firstEvent.Attendees.Select(x => x.EmailAddress.Address).ToList();

            var updatedMeetingInfo = new GraphMeetingModel()
            {
                Body = firstEvent.Body,
                Start = DateTime.Parse(firstEvent.Start.DateTime, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal),
                End = DateTime.Parse(firstEvent.End.DateTime, null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal),
                Invitees = participantAddresses.Union(oldInviteesAddresses).ToList(),
                Subject = firstEvent.Subject,
                Resources = new List<string>(),
            };

            var delegateCalendar = await _graphClient.GetCalendarEvents(actOnBehalfOfEmail);
            // The room calendar holds its own copy of the event, so the delegate's copy is found
            // by ICalUId, and the update is sent through the delegate's id for it.
            var delegateVersionOfEvent = delegateCalendar.FirstOrDefault(x => x.ICalUId == firstEvent.ICalUId);

            await _graphClient.UpdateMeeting(actOnBehalfOfEmail, delegateVersionOfEvent.Id, updatedMeetingInfo);
        }

        /// <summary>
        /// Copies each participant's address and name into new Recipient objects and forwards the
        /// event, identified by its id in the room calendar.
        /// </summary>
        private async Task ForwardMeetingToParticipants(List<EmailAddress> participants, Event firstEvent, string roomCalendarId)
        {
            var recipients = participants.Select(x => new Recipient()
            {
                EmailAddress = new EmailAddress()
                {
                    Address = x.Address,
                    Name = x.Name
                }
            }).ToList();

            await _graphClient.ForwardMeeting(recipients, firstEvent.Id, roomCalendarId);
        }

    }
}
