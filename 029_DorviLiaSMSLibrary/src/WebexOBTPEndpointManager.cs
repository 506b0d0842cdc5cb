/*
 * Implements IOBTPEndpointManager for RoomOS devices through the Webex cloud rather than the codec
 * itself. updateOBTP turns scheduled meetings into booking DTOs with CreateBookings and sends them
 * in one BookingsPut call for the endpoint's WebexDeviceId. verifyOBTP reads the device's bookings
 * through ReadBookings and compares their ids and titles with what CreateBookings would send now,
 * so both methods must get the same addOrganizerToSubject and deleteSubject flags.
 * canReadDataFromCodec runs the same read to check connectivity. The Webex calls are asynchronous
 * but are blocked on with GetAwaiter().GetResult(), so every public method here is synchronous.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Integrations.Webex;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// OBTP for Webex-registered RoomOS devices: the bookings the Cisco manager puts on a codec
    /// over HTTP go through the Webex cloud xAPI (Bookings.Put / Bookings.List) instead.
    /// </summary>
    public class WebexOBTPEndpointManager : IOBTPEndpointManager
    {
        private readonly ILogger<WebexOBTPEndpointManager> _logger;
        private readonly ApplicationSettings _appSettings;
        private readonly WebexCommandWrapper _webexCommandWrapper;
        private readonly IConnectivityPreferenceChecker _connectivityPreferenceChecker;
        private readonly DialInUriResolver _dialInUriResolver;

        public WebexOBTPEndpointManager(ILogger<WebexOBTPEndpointManager> logger,
            ApplicationSettings appSettings,
            WebexCommandWrapper webexCommandWrapper,
            IConnectivityPreferenceChecker connectivityPreferenceChecker,
            DialInUriResolver dialInUriResolver)
        {
            _logger = logger;
            _appSettings = appSettings;
            _webexCommandWrapper = webexCommandWrapper;
            _connectivityPreferenceChecker = connectivityPreferenceChecker;
            _dialInUriResolver = dialInUriResolver;
        }

        public List<EndpointType> GetSupportedEndpointTypes()
        {
            // Only RoomOs devices are reported as handled by this manager.
            return new List<EndpointType> { EndpointType.RoomOs };
        }

        public bool updateOBTP(EndpointHardware endpoint, List<ScheduledMeeting> endPointMeetings, string alias, bool addOrganizerToSubject, bool deleteSubject, CancellationToken cancellationToken = default)
        {
            // When Webex is unavailable, the method logs and returns false without building
            // bookings or throwing.
            if (!_webexCommandWrapper.IsWebexAvailable)
            {
                _logger.JalviviaError("Webex is not configured. Endpoint " + alias + " could not be updated");
                return false;
            }

            _logger.JalviviaDebug($"Updating endpoint {alias} / {endpoint.WebexDeviceId} with OBTP information");
            var bookings = CreateBookings(endpoint, endPointMeetings, alias, addOrganizerToSubject, deleteSubject);
            // GetResult blocks the calling thread and rethrows a task exception unwrapped, not as
            // an AggregateException. The cancellation token reaches only this put.
            if (_webexCommandWrapper.webexCommands.BookingsPut(endpoint.WebexDeviceId, bookings, cancellationToken).GetAwaiter().GetResult())
            {
                _logger.JalviviaDebug($"Updated endpoint {alias} / {endpoint.WebexDeviceId} with OBTP information");
                return true;
            }

            _logger.JalviviaError("SendOBTP error. Endpoint " + alias + " could not be updated");
            return false;
        }

        /// <summary>
        /// Bookings.List gives only ids and titles, so a meeting counts as on the device when a
        /// booking carries its id and the title that updateOBTP would put. As for Cisco, a missing
        /// meeting that ends within 5 minutes does not fail the check.
        /// </summary>
        public bool verifyOBTP(EndpointHardware endpoint, List<ScheduledMeeting> meetingsInJOINForThisEndpoint, string alias, bool addOrganizerToSubject, bool deleteSubject, CancellationToken cancellationToken = default)
        {
            // RemoveAll changes the caller's list: meetings that have already ended, or that have
            // neither URI nor URL, are dropped from it.
            meetingsInJOINForThisEndpoint.RemoveAll(x => x.meeting.endtime < DateTime.UtcNow || (string.IsNullOrWhiteSpace(x.URI) && string.IsNullOrWhiteSpace(x.URL)));
            // When nothing remains, the check passes without reading the device.
            if (!meetingsInJOINForThisEndpoint.Any()) return true;

            var bookings = ReadBookings(endpoint, alias, out _);
            // A null list comes from an unavailable Webex or a failed read, and it makes the check
            // fail rather than pass.
            if (bookings == null) return false;

            // The filter above has already removed meetings without URI and URL, so the
            // ExcludeNonVideoMeetings skip in CreateBookings does not drop any of these.
            var expectedBookings = CreateBookings(endpoint, meetingsInJOINForThisEndpoint, alias, addOrganizerToSubject, deleteSubject);
            var anyMeetingWasMissingFromEndpoint = false;
            foreach (var scheduledMeeting in meetingsInJOINForThisEndpoint)
            {
                // Both ids are tried because CreateBookings uses ExternalId as the booking id when
                // it is set, and Id otherwise.
                var booking = bookings.Find(x => x.Id == scheduledMeeting.Id.ToString() || x.Id == scheduledMeeting.ExternalId);
                if (booking == null)
                {
                    // There is a 5-minute grace period. A missing meeting that ends 3 minutes from
                    // now is ignored, while one that ends 10 minutes from now fails the check.
                    if (scheduledMeeting.meeting.endtime > DateTime.UtcNow.AddMinutes(5))
                    {
                        _logger.JalviviaWarning($"The meeting with title: {scheduledMeeting.MeetingTitle}, starttime: {OBTPdateFormatFormatter(scheduledMeeting.meeting.starttime)} was not found on endpoint {alias}");
                        anyMeetingWasMissingFromEndpoint = true;
                    }
                    continue;
                }

                // If the booking was found by Id.ToString() but the meeting has an ExternalId, the
                // expected booking carries the ExternalId. The lookup then gives null, and the
                // title is not compared.
                var expected = expectedBookings.Find(x => x.Id == booking.Id);
                // Null titles count as empty. A title mismatch sets the same flag as a missing
                // meeting, so either one fails the whole check.
                if (expected != null && (booking.Title ?? "") != (expected.Title ?? ""))
                {
                    _logger.JalviviaWarning($"The meeting with title: {scheduledMeeting.MeetingTitle} has the title {booking.Title} on endpoint {alias}, expected {expected.Title}");
                    anyMeetingWasMissingFromEndpoint = true;
                }
            }

            return !anyMeetingWasMissingFromEndpoint;
        }

        public string OBTPdateFormatFormatter(DateTime time, bool addZ = true)
        {
            //eg 2019-06-11T07:30:00
            var theTime = time.ToUniversalTime().ToString("yyyy-MM-dd") + "T" + time.ToUniversalTime().ToString("HH:mm:ss");
            if (addZ)
            {
                theTime += "Z";
            }

            return theTime;
        }

        public bool canReadDataFromCodec(EndpointHardware endpoint, string alias, out string errorMessage)
        {
            // The bookings are discarded. Success means only that no error message was set, so a
            // device with no bookings still passes.
            ReadBookings(endpoint, alias, out errorMessage);
            return string.IsNullOrEmpty(errorMessage);
        }

        private List<WebexBooking> ReadBookings(EndpointHardware endpoint, string alias, out string errorMessage)
        {
            // errorMessage starts as an empty string, so a successful read reports an empty
            // message.
            errorMessage = "";
            if (!_webexCommandWrapper.IsWebexAvailable)
            {
                errorMessage = "Webex is not configured";
                return null;
            }

            // No cancellation token is passed here, so a read cannot be cancelled.
            var bookings = _webexCommandWrapper.webexCommands.BookingList(endpoint.WebexDeviceId).GetAwaiter().GetResult();
            if (bookings == null)
            {
                errorMessage = $"Could not read the bookings of endpoint {alias} / {endpoint.WebexDeviceId}";
            }
            return bookings;
        }

        /// <summary>
        /// The same bookings the Cisco manager puts on a codec, in start order, sent as JSON and
        /// therefore without XML escaping.
        /// </summary>
        internal List<WebexBookingDTO> CreateBookings(EndpointHardware endpoint, List<ScheduledMeeting> endPointMeetings, string alias, bool addOrganizerToSubject, bool deleteSubject)
        {
            // Both buffer settings are multiplied by 60 before they are sent. For example, a
            // StartBuffer of 10 is sent as a StartTimeBuffer of 600.
            var startBuffer = _appSettings.StartBuffer * 60;
            var endBuffer = _appSettings.EndBuffer * 60;
            var bookings = new List<WebexBookingDTO>();
            // Bookings are ordered by the meeting's start time, even when a participant's own
            // start time is used for the booking below.
            foreach (var x in endPointMeetings.OrderBy(x => x.meeting.starttime))
            {
                if (_appSettings.ExcludeNonVideoMeetings && string.IsNullOrWhiteSpace(x.URI) && string.IsNullOrWhiteSpace(x.URL))
                    continue;
                // The connectivity type chosen for this endpoint and meeting decides two things:
                // whether the number is the meeting URL or the resolved URI, and whether the
                // protocol is WebRTC or SIP.
                var connectivityType = _connectivityPreferenceChecker.GetFirstAvailablePreference(endpoint, x);
                // The participant is matched by an email equal to the alias, ignoring case. When
                // none matches, the meeting-level times and title are used.
                var participant = x.participants.FirstOrDefault(p => p.EmailAddress.EqualsIgnoreCase(alias));
                var uri = connectivityType == ConnectivityType.WebRTC ? x.URL : x.URI;
                if (connectivityType != ConnectivityType.WebRTC)
                    uri = _dialInUriResolver.Resolve(uri, connectivityType, endpoint, participant, x);

                var startTime = participant?.StartTime ?? x.meeting.starttime;
                var endTime = participant?.EndTime ?? x.meeting.endtime;
                var meetingTitle = participant?.MeetingTitle ?? x.MeetingTitle;
                // Private takes precedence over deleteSubject, but the organizer prefix below
                // still applies. A private meeting with addOrganizerToSubject becomes the
                // organizer's name followed by " Private".
                if (x.meeting.isPrivate)
                {
                    meetingTitle = "Private";
                }
                else if (deleteSubject)
                {
                    meetingTitle = "";
                }

                var organizerFullname = x.meeting.organizer_firstname + " " + x.meeting.organizer_lastname;
                // The prefix is skipped when the title already equals the organizer's name. With
                // deleteSubject, the empty title is prefixed, which leaves the name with a
                // trailing space.
                if (addOrganizerToSubject && meetingTitle != organizerFullname)
                {
                    meetingTitle = organizerFullname + " " + meetingTitle;
                }

                // The id rule here must stay in step with the two-id lookup in verifyOBTP.
                bookings.Add(new WebexBookingDTO()
                {
                    Id = x.ExternalId == null ? x.Id.ToString() : x.ExternalId,
                    Title = meetingTitle,
                    Privacy = x.meeting.isPrivate ? "Private" : "Public",
                    Protocol = connectivityType == ConnectivityType.WebRTC ? "WebRTC" : "SIP",
                    MeetingPlatform = MeetingPlatformHelper.GetMeetingPlatform(x.BasicMeetingType),
                    Time = new WebexBookingDTO.TimeDTO()
                    {
                        StartTime = OBTPdateFormatFormatter(startTime),
                        Duration = (int)(endTime - startTime).TotalMinutes,
                        StartTimeBuffer = startBuffer,
                        EndTimeBuffer = endBuffer,
                    },
                    Organizer = new WebexBookingDTO.OrganizerDTO()
                    {
                        Name = organizerFullname,
                        Email = x.meeting.organizer_email,
                    },
                    Number = uri ?? "",
                });
            }

            return bookings;
        }
    }
}
