/*
 * Pushes scheduled meetings to Cisco video endpoints as calendar bookings over HTTP, and later
 * reads the bookings back to confirm the codec holds what was sent. updateOBTP retries SendOBTP,
 * which picks one of three payloads: a JSON bookings list wrapped in a putxml Bookings Put command
 * when the endpoint reports Webex registration, a Cisco Bookings XML document for C-series, or a
 * SOAP sendCalendarDisplay envelope for IX. verifyOBTP posts a Bookings List command through
 * ReadDataFromCodec and deserializes the reply into Booking objects. It then compares each
 * meeting's title, start, end and dial number against values rebuilt with the same participant
 * overrides, connectivity preference and URI resolution the generators use. Timestamps are sent
 * and compared through OBTPdateFormatFormatter, so both sides share one UTC string format.
 * Exceptions in the network and generation steps are caught, logged and returned as false, null or
 * an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Polly;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using DorviLia.Core.Integrations.Webex;
using System.Net.Http;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Implements IOBTPEndpointManager for the types listed in GetSupportedEndpointTypes; its own
    /// fields are readonly and set once in the constructor, so calls share no mutable state of this
    /// class.
    /// </summary>
    public class CiscoOBTPEndpointManager : IOBTPEndpointManager
    {
        private readonly ILogger<CiscoOBTPEndpointManager> _logger;
        private readonly ApplicationSettings _appSettings;
        /// <summary>
        /// Resolves the IP address used to build every non-emulated request URL.
        /// </summary>
        private readonly EndpointRepository _endpointRepository;
        /// <summary>
        /// Supplies the status manager whose WebexRegistration value decides, in SendOBTP, between
        /// the putxml JSON path and the bookings XML path.
        /// </summary>
        private readonly IEndpointStatusManagerFactory _endpointStatusManagerFactory;
        private readonly IProvisionedGatewayRepository _provisionedGatewayRepository;
        /// <summary>
        /// Chooses per meeting whether the endpoint dials the meeting URL (WebRTC) or a resolved
        /// URI; the generators and verifyOBTP both ask it, so the check expects the same choice
        /// that was pushed.
        /// </summary>
        private readonly IConnectivityPreferenceChecker _connectivityPreferenceChecker;
        /// <summary>
        /// Turns a meeting URI into the dial string for this endpoint, participant and connectivity
        /// type; used by verifyOBTP, generatePutXmlDoc and generateXMLDocCseries, but not by the IX
        /// generator.
        /// </summary>
        private readonly DialInUriResolver _dialInUriResolver;
        /// <summary>
        /// Carries every HTTP POST to the codec, with credentials and timeout, both for reading
        /// bookings and for pushing them.
        /// </summary>
        private readonly EndpointHttpClientHelper _endpointHttpClientHelper;

        public CiscoOBTPEndpointManager(ILogger<CiscoOBTPEndpointManager> logger,
            ApplicationSettings appSettings,
            EndpointRepository endpointRepository,
            IEndpointStatusManagerFactory endpointStatusManagerFactory,
            IProvisionedGatewayRepository provisionedGatewayRepository,
            IConnectivityPreferenceChecker connectivityPreferenceChecker,
            DialInUriResolver dialInUriResolver,
            EndpointHttpClientHelper endpointHttpClientHelper)
        {
            // Only stores the injected services; nothing is validated or called here.
            _logger = logger;
            _appSettings = appSettings;
            _endpointRepository = endpointRepository;
            _endpointStatusManagerFactory = endpointStatusManagerFactory;
            _provisionedGatewayRepository = provisionedGatewayRepository;
            _connectivityPreferenceChecker = connectivityPreferenceChecker;
            _dialInUriResolver = dialInUriResolver;
            _endpointHttpClientHelper = endpointHttpClientHelper;
        }
        /// <summary>
        /// Returns a list of supported EndpointTypes
        /// </summary>
        /// <returns></returns>
        public List<EndpointType> GetSupportedEndpointTypes()
        {
            // SendOBTP also sends C-series XML to endpoints whose type is NotSet, a type this list
            // leaves out.
            return new List<EndpointType> { EndpointType.C_series, EndpointType.IX };
        }
        /// <summary>
        /// Updates the OBTP information on the endpoint
        /// </summary>
        /// <param name="endpoint"></param>
        /// <param name="endPointMeetings"></param>
        /// <param name="alias"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public bool updateOBTP(EndpointHardware endpoint, List<ScheduledMeeting> endPointMeetings, string alias, bool addOrganizerToSubject, bool deleteSubject, CancellationToken cancellationToken = default)
        {
            // sendCount runs 1, 2, 3, so SendOBTP gets at most three tries; the existing note
            // gives the reason for retrying.
            int sendCount = 1; //sometimes we get xml errors the first time.
            while (sendCount < 4)
            {
                _logger.JalviviaDebug($"Updating endpoint {alias} / {endpoint.SystemIPAddress} with OBTP information; attempt {sendCount}");
                // SendOBTP catches its own exceptions, so a thrown error also counts as a failed
                // try rather than ending the loop.
                if (SendOBTP(endpoint, endPointMeetings, alias, addOrganizerToSubject, deleteSubject))
                {
                    _logger.JalviviaDebug($"Updated endpoint {alias} / {endpoint.SystemIPAddress} with OBTP information");
                    return true;
                }
                sendCount++;
                // Blocks the calling thread one second after every failed try, including the
                // third, before the loop ends and the error is logged.
                Thread.Sleep(1000);
            }

            _logger.JalviviaError("SendOBTP error. Endpoint " + alias + " could not be updated");
            return false;
        }

        public bool verifyOBTP(EndpointHardware endpoint, List<ScheduledMeeting> meetingsInJOINForThisEndpoint, string alias, bool addOrganizerToSubject, bool deleteSubject, CancellationToken cancellationToken = default)
        {
            // Edits the caller's list in place: meetings that have already ended, and meetings
            // with neither URI nor URL, are removed, so they are neither read back nor reported.
            meetingsInJOINForThisEndpoint.RemoveAll(x => x.meeting.endtime < DateTime.UtcNow || (string.IsNullOrWhiteSpace(x.URI) && string.IsNullOrWhiteSpace(x.URL)));
            // An empty remaining list counts as verified, without contacting the endpoint.
            if (!meetingsInJOINForThisEndpoint.Any()) return true;

            // IX endpoints are not read back; once the list is non-empty they pass without any
            // comparison.
            if (endpoint.EndpointType == EndpointType.IX)
            {
                return true;
            }

            try
            {
                // A null result (empty reply, missing User access, or any exception during the
                // read) fails the whole check; the errors text is not used here.
                var readData = ReadDataFromCodec(endpoint, alias, out string errors);
                if (readData == null) return false;
                // Set by any missing or mismatched meeting; checking goes on after a mismatch so
                // every difference is logged before the single false return.
                var anyMeetingWasMissingFromEndpoint = false;
                foreach (var scheduledMeeting in meetingsInJOINForThisEndpoint)
                {
                    // A codec booking matches by the internal Id as a string or by ExternalId,
                    // mirroring the generators, which send ExternalId when set and Id otherwise.
                    var databooking = readData.Find(x => x.Id.Text == scheduledMeeting.Id.ToString() || x.Id.Text == scheduledMeeting.ExternalId);
                    if (databooking == null)
                    {
                        // A meeting absent from the codec counts only if it ends more than five
                        // minutes from now; for example, one ending three minutes ahead is skipped
                        // without a warning.
                        if (scheduledMeeting.meeting.endtime > DateTime.UtcNow.AddMinutes(5))
                            anyMeetingWasMissingFromEndpoint = true;
                        continue;
                    }

                    // The participant entry whose email equals the alias, ignoring case, supplies
                    // the title and times that override the meeting's own, as in the generators.
                    var participant = scheduledMeeting.participants.FirstOrDefault(x => x.EmailAddress.EqualsIgnoreCase(alias));
                    var connectivityType = _connectivityPreferenceChecker.GetFirstAvailablePreference(endpoint, scheduledMeeting);
                    var expectedUri = connectivityType == ConnectivityType.WebRTC ? scheduledMeeting.URL : scheduledMeeting.URI;
                    var endpointProperty = connectivityType == ConnectivityType.WebRTC ? "URL" : "URI";
                    // Escaped the same way the generators escape the dial string, so it equals
                    // what was sent once NumberIsSame escapes the codec text.
                    if (connectivityType != ConnectivityType.WebRTC)
                        expectedUri = SecurityElement.Escape(_dialInUriResolver.Resolve(expectedUri, connectivityType, endpoint, participant, scheduledMeeting));
               
                    // A null URI becomes empty so NumberIsSame treats a missing number on both
                    // sides as equal.
                    if (expectedUri == null) expectedUri = "";
                    // Titles are checked only when neither flag rewrote them before sending; with
                    // addOrganizerToSubject or deleteSubject the codec holds a rewritten title.
                    if (!addOrganizerToSubject && !deleteSubject)
                    {
                        // Private meetings were sent with the title Private, so any other codec
                        // title is a mismatch.
                        if (scheduledMeeting.meeting.isPrivate && databooking.Title.Text != "Private")
                        {
                            _logger.JalviviaWarning(string.Format(
                                "The meeting with title: {0}, organizer: {1}, starttime: {2}, endtime: {3}, {4}: {5} did not match the following values on the codec. The {6} value is {7} in JOIN and {8} on the codec.",
                                scheduledMeeting.MeetingTitle,
                                scheduledMeeting.meeting.organizer_firstname + " " + scheduledMeeting.meeting.organizer_lastname,
                                OBTPdateFormatFormatter(scheduledMeeting.meeting.starttime),
                                OBTPdateFormatFormatter(scheduledMeeting.meeting.endtime), endpointProperty.ToLower(),
                                expectedUri, "Title", "Private", SecurityElement.Escape(databooking.Title.Text)));
                            anyMeetingWasMissingFromEndpoint = true;
                        }

                        // Non-private meetings expect the participant's title when one is set,
                        // else the meeting title.
                        var expectedTitle = participant?.MeetingTitle ?? scheduledMeeting.MeetingTitle;

                        // Both sides are XML-escaped, with nulls treated as empty, before
                        // comparing; a stored title A & B and codec text A & B both become A &amp;
                        // B and match.
                        if (!scheduledMeeting.meeting.isPrivate && SecurityElement.Escape(databooking.Title.Text  ?? "") !=  SecurityElement.Escape(expectedTitle ?? ""))
                        {
                            _logger.JalviviaWarning(string.Format(
                                "The meeting with title: {0}, organizer: {1}, starttime: {2}, endtime: {3}, uri: {4} did not match the following values on the codec. The {5} value is {6} in JOIN and {7} on the codec.",
                                scheduledMeeting.MeetingTitle,
                                scheduledMeeting.meeting.organizer_firstname + " " + scheduledMeeting.meeting.organizer_lastname,
                                OBTPdateFormatFormatter(scheduledMeeting.meeting.starttime),
                                OBTPdateFormatFormatter(scheduledMeeting.meeting.endtime),
                                expectedUri, "Title", SecurityElement.Escape(expectedTitle), SecurityElement.Escape(databooking.Title.Text)));
                            anyMeetingWasMissingFromEndpoint = true;
                        }
                    }

                    // Expected start and end use the participant's times when present, matching
                    // what the generators sent.
                    var expectedStartTime = participant?.StartTime ?? scheduledMeeting.meeting.starttime;
                    // Times compare as formatted UTC strings with a trailing Z, so 14:00 UTC on 1
                    // March 2021 must read 2021-03-01T14:00:00Z on the codec, character for
                    // character.
                    if (OBTPdateFormatFormatter(expectedStartTime) != databooking.Time.StartTime.Text)
                    {
                        _logger.JalviviaWarning(string.Format(
                            "The meeting with title: {0}, organizer: {1}, starttime: {2}, endtime: {3}, {4}: {5} did not match the following values on the codec. The {6} value is {7} in JOIN and {8} on the codec.",
                            scheduledMeeting.MeetingTitle,
                            scheduledMeeting.meeting.organizer_firstname + " " + scheduledMeeting.meeting.organizer_lastname,
                            OBTPdateFormatFormatter(scheduledMeeting.meeting.starttime),
                            OBTPdateFormatFormatter(scheduledMeeting.meeting.endtime), endpointProperty.ToLower(), scheduledMeeting.URI, "starttime",
                            expectedStartTime.ToString(),
                            databooking.Time.StartTime.Text));
                        anyMeetingWasMissingFromEndpoint = true;
                    }

                    var expectedEndTime = participant?.EndTime ?? scheduledMeeting.meeting.endtime;
                    if (OBTPdateFormatFormatter(expectedEndTime) != databooking.Time.EndTime.Text)
                    {
                        _logger.JalviviaWarning(string.Format(
                            "The meeting with title: {0}, organizer: {1}, starttime: {2}, endtime: {3}, {4}: {5} did not match the following values on the codec. The {6} value is {7} in JOIN and {8} on the codec.",
                            scheduledMeeting.MeetingTitle,
                            scheduledMeeting.meeting.organizer_firstname + " " + scheduledMeeting.meeting.organizer_lastname,
                            OBTPdateFormatFormatter(scheduledMeeting.meeting.starttime),
                            OBTPdateFormatFormatter(scheduledMeeting.meeting.endtime), endpointProperty.ToLower(), scheduledMeeting.URI, "endtime",
                            expectedEndTime.ToString(),
                            databooking.Time.EndTime.Text));
                        anyMeetingWasMissingFromEndpoint = true;
                    }

                    // Compares the escaped expected dial string with the codec's Call Number;
                    // NumberIsSame holds the escaping and empty rules.
                    if (!NumberIsSame(expectedUri, databooking.DialInfo.Calls.Call.Number.Text))
                    {
                        _logger.JalviviaWarning(string.Format(
                            "The meeting with title: {0}, organizer: {1}, starttime: {2}, endtime: {3}, {4}: {5} did not match the following values on the codec. The {6} value is {7} in JOIN and {8} on the codec.",
                            scheduledMeeting.MeetingTitle,
                            scheduledMeeting.meeting.organizer_firstname + " " + scheduledMeeting.meeting.organizer_lastname,
                            OBTPdateFormatFormatter(scheduledMeeting.meeting.starttime),
                            OBTPdateFormatFormatter(scheduledMeeting.meeting.endtime), endpointProperty.ToLower(),
                            expectedUri, endpointProperty,
                            expectedUri,
                            databooking.DialInfo.Calls.Call.Number.Text));
                        anyMeetingWasMissingFromEndpoint = true;
                    }

                }
                if (anyMeetingWasMissingFromEndpoint)
                {
                    // Logs which meetings were not found at all and lists every codec booking,
                    // alongside the mismatch warnings above.
                    logMissingMeetingsFromCodec(meetingsInJOINForThisEndpoint, readData, alias);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, such as a null reference from a codec booking lacking one of the
                // nested elements read above, fails the check instead of propagating.
                _logger.JalviviaError(ex);
                return false;
            }
        }

        /// <summary>
        /// Two null or empty numbers count as equal; otherwise number1, already escaped by the
        /// caller, must equal number2 after escaping, so codec text a&amp;b matches an expected
        /// a&amp;amp;b.
        /// </summary>
        private bool NumberIsSame(string number1, string number2)
        {
            if (string.IsNullOrEmpty(number1) && string.IsNullOrEmpty(number2))
            {
                return true;
            }

            return number1 == SecurityElement.Escape(number2);
        }

        /// <summary>
        /// Builds the date and time parts separately from the UTC value; Kind Utc is kept, while
        /// Local and Unspecified are treated as local time and converted. The ':' in a .NET custom
        /// format is the culture's time separator, so the Replace turns a '.' separator back into
        /// ':'. For example, 08:05:00 UTC on 3 February 2020 gives 2020-02-03T08:05:00Z, or the
        /// same without Z when addZ is false.
        /// </summary>
        public string OBTPdateFormatFormatter(DateTime time, bool addZ = true)
        {
            //eg 2019-06-11T07:30:00
            var theTime = time.ToUniversalTime().ToString("yyyy-MM-dd") + "T" + time.ToUniversalTime().ToString("HH:mm:ss").Replace(".", ":");
            if (addZ)
            {
                theTime += "Z";
            }

            return theTime;
        }

        public bool canReadDataFromCodec(EndpointHardware endpoint, string alias, out string errorMessage)
        {
            // The bookings read are discarded; the result depends only on errorMessage, which
            // ReadDataFromCodec sets only for a reply of <Command/>.
            ReadDataFromCodec(endpoint, alias, out errorMessage);
            return string.IsNullOrEmpty(errorMessage);
        }

        private void logMissingMeetingsFromCodec(List<ScheduledMeeting> meetingsInJOINForThisEndpoint, List<Booking> bookingsFoundInEndpoint, string ExchangeAlias)
        {
            try
            {
                if (meetingsInJOINForThisEndpoint.Count == 0)
                {
                    _logger.JalviviaError(new Exception(string.Format("JOIN found 0 meetings in endpoint {0}, but expected to find {1}", ExchangeAlias, bookingsFoundInEndpoint.Count)));
                }
                foreach (var scheduledMeeting in meetingsInJOINForThisEndpoint)
                {
                    // Uses the same Id or ExternalId match as verifyOBTP; only meetings with no
                    // codec booking at all get an error here, since field mismatches were already
                    // warned about.
                    if (bookingsFoundInEndpoint == null ||
                        !bookingsFoundInEndpoint.Exists(x => x.Id.Text == scheduledMeeting.Id.ToString() || x.Id.Text == scheduledMeeting.ExternalId))
                    {
                        _logger.JalviviaError($"Could not find the meeting with title: {scheduledMeeting.MeetingTitle}, " +
                                             $"organizer: {scheduledMeeting.meeting.organizer_firstname} {scheduledMeeting.meeting.organizer_lastname}, " +
                                             $"starttime: {OBTPdateFormatFormatter(scheduledMeeting.meeting.starttime)}, endtime: {OBTPdateFormatFormatter(scheduledMeeting.meeting.endtime)}, " +
                                             $"uri: {scheduledMeeting.URI} on the codec {ExchangeAlias}. It could be because of invalid characters in the title or URI."
                        );
                    }
                }
                _logger.JalviviaDebug("Meetings found on codec " + ExchangeAlias + ":");
                // Lists every booking read from the codec at debug level, one multi-line entry
                // each.
                foreach (var databooking in bookingsFoundInEndpoint)
                    _logger.JalviviaDebug(string.Format("Id: {0}\r\nTitle: {1}\r\nuri: {2}\r\nOrganizer: {3} {4} - {5}\r\nTime:{6} - {7}", databooking.Id.Text,
                        databooking.Title.Text,
                        databooking.DialInfo.Calls.Call.Number.Text,
                        databooking.Organizer.FirstName.Text,
                        databooking.Organizer.LastName.Text,
                        databooking.Organizer.Email.Text,
                        databooking.Time.StartTime.Text,
                        databooking.Time.EndTime.Text));
            }
            catch (Exception ex)
            {
                // Errors while logging, such as a booking lacking a nested element, are swallowed
                // so verifyOBTP still returns its false result normally.
                _logger.JalviviaError(ex);
            }
        }

        /// <summary>
        /// Asks the codec for its bookings by posting a Bookings List command with the endpoint's
        /// credentials and configured timeout, then deserializes the reply into Booking objects.
        /// </summary>
        private List<Booking> ReadDataFromCodec(EndpointHardware endpoint, string alias, out string errorMessage)
        {
            errorMessage = "";
            try
            {
                var bookings = new List<Booking>();
                var body =
                    "<Command><Bookings xmlns=\"http://www.tandberg.com/XML/CUIL/2.0\"><List command=\"True\" responseName=\"Bookings\" role=\"User\"></List></Bookings></Command> ";


                var xmlSerializer = new XmlSerializer(typeof(Command));

                var strRequest = "";
                // Emulate mode posts to the configured emulation URL, with the alias as id,
                // instead of to the codec.
                if (_appSettings.emulateMode)
                {
                    strRequest = string.Format("{0}/putxml?id={1}", _appSettings.emulationModeURL, alias);
                }
                else
                {
                    var endpointIP = _endpointRepository.GetVideoSystemIpAddress(endpoint);
                    // The scheme follows the endpoint's https flag; the path is always /putxml.
                    strRequest = endpoint.https ? "https://" + endpointIP + "/putxml" : "http://" + endpointIP + "/putxml";

                }

                // Blocks on the asynchronous read of the response body; an exception from the post
                // or the read lands in the catch and yields null.
                var resultXML = _endpointHttpClientHelper.ExecutePost(
                    strRequest,
                    endpoint.SystemUsername,
                    endpoint.GetSystemPasswordCleartext(),
                    body,
                    "text/xml",
                    timeoutMs: (int)_appSettings.AdvancedSettings.VideosystemHttpTimeoutMillseconds.TotalMilliseconds)
                    .Content.ReadAsStringAsync().GetAwaiter().GetResult();

                // An empty body gives null and leaves errorMessage empty.
                if (string.IsNullOrEmpty(resultXML))
                {
                    return null;
                }
                // An empty Command element is taken to mean the account lacks the User role; the
                // message reaches the caller through errorMessage as well as the log.
                if (resultXML.Contains("<Command/>"))
                {
                    errorMessage = "The user does not have \"User\" access to the endpoint. Both \"Admin\" and \"User\" access is required.";
                    _logger.JalviviaError(errorMessage);
                    return null;
                }
                //when specifying the reponseName, the response element is change to include the reponsename so change it back.
                resultXML = resultXML.Replace("BookingsListResult", "Bookings");
                // Deserializes into Command, whose Bookings element holds the list; reading
                // through XmlTextReader lets the resolver be switched off before parsing starts.
                using (TextReader textReader = new StringReader(resultXML))
                {
                    using (var reader = new XmlTextReader(textReader))
                    {
                        reader.XmlResolver = null;    // turn off DTDs retrieval from unknown location
                        var xmlResult = (Command)xmlSerializer.Deserialize(reader);
                        bookings = xmlResult.Bookings.bookings;
                    }
                }

                return bookings;
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex);
                return null;
            }
        }

        private bool SendOBTP(EndpointHardware endpoint, List<ScheduledMeeting> endPointMeetings, string alias, bool addOrganizerToSubject, bool deleteSubject)
        {
            try
            {
                // Blocks on the asynchronous status query; the endpoint counts as Webex-registered
                // only if a WebexRegistration entry has the exact value True.
                bool isWebexRegistered = _endpointStatusManagerFactory.GetEndpointStatusManager(endpoint).GetEndpointStatusValues(endpoint).Result.Any(s => s.Key == EndpointStatusKeys.WebexRegistration && s.Value == "True");

                string strXML;                
                // The IP is looked up once and reused for every URL form below.
                var ipaddress = _endpointRepository.GetVideoSystemIpAddress(endpoint);
                string strRequest = string.Empty;
                // Webex-registered endpoints of any type, IX included, get the JSON bookings Put
                // on /putxml unless the DisablePutXmlWebexDirect setting turns that path off.
                if (isWebexRegistered && !_appSettings.AdvancedSettings.DisablePutXmlWebexDirect)
                {

                    strRequest = endpoint.https ? "https://" + ipaddress + "/putxml" : "http://" + ipaddress + "/putxml";
                    strXML = generatePutXmlDoc(endpoint, endPointMeetings, alias, addOrganizerToSubject, deleteSubject);
                }
                else
                {

                    // Otherwise the document depends on the type: C-series and NotSet post
                    // Bookings XML to /bookingsputxml, and IX posts SOAP to its CalendarService on
                    // port 8081, or 9501 with https. Any other type keeps an empty URL.
                    strXML = generateBookingsPutXMLDoc(endpoint, endPointMeetings, alias, addOrganizerToSubject, deleteSubject);
                    if (endpoint.EndpointType == EndpointType.C_series || endpoint.EndpointType == EndpointType.NotSet)
                    {
                        strRequest = endpoint.https ? "https://" + ipaddress + "/bookingsputxml" : "http://" + ipaddress + "/bookingsputxml";
                    }
                    else if (endpoint.EndpointType == EndpointType.IX)
                    {
                        strRequest = "http://" + ipaddress + ":8081/cgi-bin/tbcss/CalendarService";
                        if (endpoint.https)
                        {
                            strRequest = "https://" + ipaddress + ":9501/cgi-bin/tbcss/CalendarService";

                        }
                    }
                }

                // Emulate mode overrides whichever URL was chosen above, on every path.
                if (_appSettings.emulateMode)
                {
                    strRequest = string.Format("{0}/bookingsputxml?id={1}", _appSettings.emulationModeURL, alias);
                }
                var headerKVs = new Dictionary<string, string>();

                // IX needs the SOAPAction header and a UTF-8 charset in the content type; other
                // types send plain text/xml with no extra headers.
                if (endpoint.EndpointType == EndpointType.IX)
                {
                    headerKVs.Add("SOAPAction", "\"sendCalendarDisplay\"");
                }
                var contentType = string.Empty;
                if (endpoint.EndpointType == EndpointType.IX)
                {
                    contentType = "text/xml; charset=utf-8";
                }
                else
                {
                    contentType = "text/xml";
                }

                // The timeout comes from AdvancedSettings; the send succeeds only when the post
                // returns HTTP 200.
                return SendOBTPPayload(strRequest, endpoint.SystemUsername, endpoint.GetSystemPasswordCleartext(),
                    strXML, contentType,headerKVs, (int)_appSettings.AdvancedSettings.VideosystemHttpTimeoutMillseconds.TotalMilliseconds);
            }
            catch (Exception ex)
            {
                // Exceptions, such as from the status query or the IP lookup, become false so
                // updateOBTP tries again.
                _logger.JalviviaError(ex);
                return false;
            }
        }

        /// <summary>
        /// Virtual so a subclass can replace the network post; any status other than 200 OK counts
        /// as failure.
        /// </summary>
        virtual internal bool SendOBTPPayload(string url, string userName, string password, string data, string contentType = "application/x-www-form-urlencoded", Dictionary<string, string> headerKeyValues = null, int? timeoutMs=30000)
        {
            return _endpointHttpClientHelper.ExecutePost(url, userName, password, data, contentType,headerKeyValues,timeoutMs).StatusCode == HttpStatusCode.OK;
        }
        private string generateBookingsPutXMLDoc(EndpointHardware endpoint, List<ScheduledMeeting> endPointMeetings, string alias, bool addOrganizerToSubject, bool deleteSubject)
        {
            var outputDoc = "";
            // IX gets the SOAP envelope; every other type, NotSet included, gets the C-series
            // Bookings XML.
            if (endpoint.EndpointType == EndpointType.IX)
            {
                outputDoc = generateXMLDocIX(endpoint, endPointMeetings, alias, addOrganizerToSubject, deleteSubject);
            }
            else
            {
                outputDoc = generateXMLDocCseries(endpoint, endPointMeetings, alias, addOrganizerToSubject, deleteSubject);
            }

            return outputDoc;
        }
        /// <summary>
        /// Returns the UTF-8 bytes of plainText as Base64; used for the password in the IX SOAP
        /// header.
        /// </summary>
        static string Base64Encode(string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }
        private string generateXMLDocIX(EndpointHardware endpoint, List<ScheduledMeeting> endPointMeetings, string alias, bool addOrganizerToSubject, bool deleteSubject)
        {
            try
            {
                // StartBuffer multiplied by 60, so 10 becomes 600, sent as SetUpBuffer on every
                // item.
                var setupBuffer = (_appSettings.StartBuffer * 60).ToString(); ;
                // The username goes into the SOAP header as it is, while the password is sent
                // Base64-encoded.
                var PWBase64 = Base64Encode(endpoint.GetSystemPasswordCleartext());
                var soapStart =
                    $@"<?xml version=""1.0"" encoding=""utf-8""?>
<soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:xsd=""http://www.w3.org/2001/XMLSchema"">
    <soap:Header>
        <Authentication xmlns=""http://calendarservice.soap.cdm.ts.cisco.com"">
            <userName>{endpoint.SystemUsername}</userName>
            <passWord>{PWBase64}</passWord>
        </Authentication>
    </soap:Header>
    <soap:Body>
        <sendCalendarDisplay xmlns=""http://calendarservice.soap.cdm.ts.cisco.com"">
            <parameters>";
                var soapEnd = @"</parameters>
        </sendCalendarDisplay>
    </soap:Body>
</soap:Envelope>";


                var sb = new StringBuilder();
                // Items are ordered by the meeting's own start, not by a participant's overridden
                // start.
                endPointMeetings = endPointMeetings.OrderBy(x => x.meeting.starttime).ToList();
                foreach (var x in endPointMeetings)
                {

                    var participant = x.participants.FirstOrDefault(x => x.EmailAddress.EqualsIgnoreCase(alias));
                    var startTime = participant?.StartTime ?? x.meeting.starttime;
                    var endTime = participant?.EndTime ?? x.meeting.endtime;
                    var meetingTitle = participant?.MeetingTitle ?? x.MeetingTitle;
                    // The stored URI is used unchanged unless this endpoint's participant names a
                    // gateway; the IX path consults neither the dial resolver nor the connectivity
                    // preference.
                    var uri = x.URI;
                    if (!string.IsNullOrEmpty(participant?.GatewayId))
                    {
                        // The gateway's URI gets the dual-screen and SIP B2BUA domain changes that
                        // the endpoint's macro settings enable, and is then escaped.
                        var provisionedGateway = _provisionedGatewayRepository.Get(participant.GatewayId);
                        uri = SecurityElement.Escape(
                            UriHelper.ReplaceDomainInUriIfSipB2BUAEnabled(
                                UriHelper.AddDualScreenToUriIfEnabled(
                                    provisionedGateway.Uri, endpoint.VideosystemMacros.ConnectDualScreenFeature, endpoint.VideosystemMacros.ConnectAlwaysDualScreenFeature),
                                _appSettings.AdvancedSettings.SipB2BUserAgentDomain, _appSettings.AdvancedSettings.IsSipB2BUserAgentEnabled(endpoint.RoomAddress,endpoint.VideosystemMacros.SipB2BUserAgent)));
                    }
                    // Private takes precedence over deleteSubject; addOrganizerToSubject then
                    // prefixes the organizer's first and last name to whatever title is left,
                    // including Private or an empty subject.
                    if (x.meeting.isPrivate)
                    {
                        meetingTitle = "Private";
                    }
                    else if (deleteSubject)
                    {
                        meetingTitle = "";
                    }

                    if (addOrganizerToSubject)
                    {
                        meetingTitle = x.meeting.organizer_firstname + " " + x.meeting.organizer_lastname + " " + meetingTitle;
                    }

                    // Each item carries the ID, title, organizer, UTC start and end, dial number
                    // and setup buffer; MeetingID is ExternalId when set, else Id. The remaining
                    // fields are fixed values, the same for every meeting.
                    var xmlString =
$@"<item>
                    <MeetingID>{SecurityElement.Escape(x.ExternalId == null ? x.Id.ToString() : x.ExternalId)}</MeetingID>
                    <Subject>{SecurityElement.Escape(meetingTitle)}</Subject>
                    <Coordinator>{SecurityElement.Escape(x.meeting.organizer_firstname + " " + x.meeting.organizer_lastname)}</Coordinator>
                    <Private>{x.meeting.isPrivate.ToString().ToLower()}</Private>
                    <ScheduledStartTime>{OBTPdateFormatFormatter(startTime)}</ScheduledStartTime>
                    <ScheduledEndTime>{OBTPdateFormatFormatter(endTime)}</ScheduledEndTime>
                    <DialNumber>{SecurityElement.Escape(uri)}</DialNumber>
                    <AutoCallLaunchReady>false</AutoCallLaunchReady>
                    <ConferenceID xsi:nil=""true"" />
                    <ConferenceTerminationEnabled>false</ConferenceTerminationEnabled>
                    <ConferenceEndTimeExtensionMinutes>0</ConferenceEndTimeExtensionMinutes>
                    <ConferenceEndTimeNotificationMinutes>1</ConferenceEndTimeNotificationMinutes>
                    <Recorded>0</Recorded>
                    <CoordinatorEmailID>{SecurityElement.Escape(x.meeting.organizer_email)}</CoordinatorEmailID>
                    <SetUpBuffer>{setupBuffer}</SetUpBuffer>
                    <Security>3</Security>
                    <ConferenceType>InterCompany</ConferenceType>
                    <ConfExtendType>0</ConfExtendType>
                    <ValidationState>0</ValidationState>
                </item>";
                    sb.AppendLine(xmlString);
                }

                var combined = sb.ToString();
                // An empty meeting list still gives a complete envelope with empty parameters.
                return soapStart + combined + soapEnd;
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex);
                // On any exception an empty string is returned, and SendOBTP posts it as the body.
                return "";
            }
        }

        /// <summary>
        /// XML-escapes a value bound for the JSON body but turns &amp;quot; back into a plain
        /// quote, which the JSON serializer escapes on its own; "x" &amp; y becomes "x" &amp;amp; y
        /// before serialization.
        /// </summary>
        internal string encodeJsonValueForXmlDocument(string jsonValue)
        {
            string encodedValue = SecurityElement.Escape(jsonValue);
            encodedValue = encodedValue.Replace("&quot;", "\"");
            return encodedValue;
        }

        internal string generatePutXmlDoc(EndpointHardware endpoint, List<ScheduledMeeting> endPointMeetings, string alias, bool addOrganizerToSubject, bool deleteSubject)
        {
            // An empty list sends a Clear command instead of putting an empty list.
            if (endPointMeetings.Count == 0)
            {
                return @"<Command><Bookings><Clear></Clear></Bookings></Command>";
            }

            try
            {
                // The JSON bookings array becomes the text of body inside a Bookings Put command.
                var xmlStart = @"<Command><Bookings><Put><body>";
                var xmlEnd = @"</body></Put></Bookings></Command>";
                // Both buffers are sent multiplied by 60, so a StartBuffer of 5 becomes 300.
                var startBuffer = _appSettings.StartBuffer * 60;
                var endBuffer = _appSettings.EndBuffer * 60;
                var postData = new List<WebexBookingDTO>();
                foreach (var x in endPointMeetings.OrderBy(x => x.meeting.starttime))
                {

                    // With ExcludeNonVideoMeetings set, meetings lacking both URI and URL are
                    // skipped; if every meeting is skipped, the Put still goes out with an empty
                    // bookings array rather than the Clear command.
                    if (_appSettings.ExcludeNonVideoMeetings && string.IsNullOrWhiteSpace(x.URI) && string.IsNullOrWhiteSpace(x.URL))
                        continue;
                    var connectivityType = _connectivityPreferenceChecker.GetFirstAvailablePreference(endpoint, x);
                    var meetingPlatform = MeetingPlatformHelper.GetMeetingPlatform(x.BasicMeetingType);
                    var participant = x.participants.FirstOrDefault(x => x.EmailAddress.EqualsIgnoreCase(alias));
                    // WebRTC sends the meeting URL unresolved; any other connectivity type
                    // resolves the URI for this endpoint and participant and escapes it, and a
                    // null result becomes empty.
                    var uri = connectivityType == ConnectivityType.WebRTC ? x.URL : x.URI;
                    if (connectivityType != ConnectivityType.WebRTC)
                    uri = SecurityElement.Escape(_dialInUriResolver.Resolve(uri, connectivityType, endpoint, participant, x));
                    if (uri == null) uri = "";
                    
                    var startTime = participant?.StartTime ?? x.meeting.starttime;
                    var endTime = participant?.EndTime ?? x.meeting.endtime;
                    var meetingTitle = participant?.MeetingTitle ?? x.MeetingTitle;

                    // Whole minutes between the possibly overridden start and end, truncated;
                    // 09:00 to 09:44:50 gives 44.
                    var meetingDurationTotalInMinutes = (int)(endTime - startTime).TotalMinutes;
                    if (x.meeting.isPrivate)
                    {
                        meetingTitle = "Private";
                    }
                    else if (deleteSubject)
                    {
                        meetingTitle = "";
                    }

                    var organizerFullname = x.meeting.organizer_firstname + " " + x.meeting.organizer_lastname;
                    // The organizer's name is prefixed unless the title already equals it, so a
                    // title that is just that name is not doubled.
                    if (addOrganizerToSubject && meetingTitle != organizerFullname)
                    {
                        meetingTitle = organizerFullname + " " + meetingTitle;
                    }

                    // Id uses ExternalId when set, else Id; Privacy and Protocol are chosen from
                    // flags, and the email is escaped without restoring quotes.
                    postData.Add(new WebexBookingDTO()
                    {
                        Id = encodeJsonValueForXmlDocument(x.ExternalId == null ? x.Id.ToString() : x.ExternalId),
                        Title = encodeJsonValueForXmlDocument(meetingTitle),
                        Privacy = x.meeting.isPrivate ? "Private" : "Public",
                        Protocol = connectivityType == ConnectivityType.WebRTC ? "WebRTC" : "SIP",
                        MeetingPlatform = meetingPlatform,
                        Time = new WebexBookingDTO.TimeDTO()
                        {
                            StartTime = OBTPdateFormatFormatter(startTime),
                            Duration = meetingDurationTotalInMinutes,
                            StartTimeBuffer = startBuffer,
                            EndTimeBuffer = endBuffer,

                        },
                        Organizer = new WebexBookingDTO.OrganizerDTO()
                        {

                            Name = encodeJsonValueForXmlDocument(x.meeting.organizer_firstname + " " + x.meeting.organizer_lastname),
                            Email = SecurityElement.Escape(x.meeting.organizer_email),
                        },
                        Number = uri,
                    });

                }

                // Serialized with Newtonsoft defaults under a top-level bookings property, then
                // placed into the XML command unchanged.
                var postBodyJson = JsonConvert.SerializeObject(new { bookings = postData });

                var resultDoc = xmlStart + postBodyJson + xmlEnd;
                // The whole document is logged at debug level before it is returned.
                _logger.JalviviaDebug(resultDoc);
                return resultDoc;
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex);
                return "";
            }
        }

        internal string generateXMLDocCseries(EndpointHardware endpoint, List<ScheduledMeeting> endPointMeetings, string alias, bool addOrganizerToSubject, bool deleteSubject)
        {
            try
            {
                // Builds a Cisco Bookings 1.0 XML document by string concatenation, one Booking
                // element per kept meeting, in order of the meeting's start.
                var xmlStart = @"<Bookings xmlns=""http://www.cisco.com/TelePresence/Bookings/1.0"">";
                var xmlEnd = @"</Bookings>";

                var xmlBody = "";

                var setupBuffer = (_appSettings.StartBuffer * 60).ToString();
                // For EndTimeBuffer, endpoints whose SoftwareType upper-cases to TC get EndBuffer
                // unchanged, and all others get it multiplied by 60; an EndBuffer of 10 gives 10
                // or 600. A null SoftwareType takes the multiplied branch.
                var tookdownBuffer = "";
                if (endpoint.SoftwareType?.ToUpper() == "TC")
                {
                    tookdownBuffer = _appSettings.EndBuffer.ToString();
                }
                else
                {
                    tookdownBuffer = (_appSettings.EndBuffer * 60).ToString();
                }

                foreach (var x in endPointMeetings.OrderBy(x => x.meeting.starttime))
                {
                    if (_appSettings.ExcludeNonVideoMeetings && string.IsNullOrWhiteSpace(x.URI) && string.IsNullOrWhiteSpace(x.URL))
                        continue;
                    var participant = x.participants.FirstOrDefault(x => x.EmailAddress.EqualsIgnoreCase(alias));
                    var startTime = participant?.StartTime ?? x.meeting.starttime;
                    var endTime = participant?.EndTime ?? x.meeting.endtime;
                    var meetingTitle = participant?.MeetingTitle ?? x.MeetingTitle;

                    // Same choice between the URL and the resolved URI as generatePutXmlDoc; here
                    // a null uri stays null and concatenates as empty.
                    var connectivityPreference = _connectivityPreferenceChecker.GetFirstAvailablePreference(endpoint, x);
                    var uri = connectivityPreference == ConnectivityType.WebRTC ? x.URL : x.URI;
                    if (connectivityPreference != ConnectivityType.WebRTC)
                        uri = SecurityElement.Escape(_dialInUriResolver.Resolve(uri, connectivityPreference, endpoint, participant, x));

                    // Unlike generatePutXmlDoc, the organizer's name is prefixed below even when
                    // the title already equals it.
                    if (x.meeting.isPrivate)
                    {
                        meetingTitle = "Private";
                    }
                    else if (deleteSubject)
                    {
                        meetingTitle = "";
                    }

                    if (addOrganizerToSubject)
                    {
                        meetingTitle = x.meeting.organizer_firstname + " " + x.meeting.organizer_lastname + " " + meetingTitle;
                    }

                    var meetingPlatform = MeetingPlatformHelper.GetMeetingPlatform(x.BasicMeetingType);
                    // Privacy is always Public here, so a private meeting shows only through its
                    // Private title; the placeholder marks where the DialInfo element is filled in
                    // below.
                    xmlBody = xmlBody + "<Booking>" +
                        "<Id>" + SecurityElement.Escape(x.ExternalId == null ? x.Id.ToString() : x.ExternalId) + "</Id>" +
                        "<Title>" + SecurityElement.Escape(meetingTitle) + "</Title>" +
                        "<Agenda/>" +
                        "<Privacy>Public</Privacy>" +
                        "<Organizer>" +
                        "<FirstName>" + SecurityElement.Escape(x.meeting.organizer_firstname) + "</FirstName>" +
                        "<LastName>" + SecurityElement.Escape(x.meeting.organizer_lastname) + "</LastName>" +
                        "<Email>" + SecurityElement.Escape(x.meeting.organizer_email) + "</Email>" +
                        "</Organizer>" +
                        "<Time>" +
                        "<StartTime>" + OBTPdateFormatFormatter(startTime) + "</StartTime>" +
                        "<StartTimeBuffer>" + setupBuffer + "</StartTimeBuffer>" +
                        "<EndTime>" + OBTPdateFormatFormatter(endTime) + "</EndTime>" +
                        "<EndTimeBuffer>" + tookdownBuffer + "</EndTimeBuffer>" +
                        "</Time>" +
                        "<MaximumMeetingExtension>0</MaximumMeetingExtension>" +
                        "<BookingStatus>OK</BookingStatus>" +
                        "<BookingStatusMessage />" +
                        "<MeetingPlatform>" + meetingPlatform + "</MeetingPlatform>" +
                        "<Webex>" +
                        "<Enabled>False</Enabled>" +
                        "<Url/>" +
                        "<MeetingNumber />" +
                        "<Password />" +
                        "</Webex>" +
                        "<Encryption>BestEffort</Encryption>" +
                        "<Role>Master</Role>" +
                        "<Recording>Disabled</Recording>PlaceHolderForDialInfo</Booking>";

                    // Replace scans the whole accumulated body, but earlier bookings already had
                    // their placeholder replaced, so it fills in only the booking just appended.
                    if (!string.IsNullOrWhiteSpace(x.URL) || !string.IsNullOrWhiteSpace(x.URI))
                    {
                        // A meeting with a URL or URI gets one call: WebRTC omits CallType and
                        // sets ConnectMode to WebRTC, while any other type sets CallType Video and
                        // ConnectMode OBTP.
                        xmlBody = xmlBody.Replace("PlaceHolderForDialInfo", "<DialInfo>" +
                            "<Calls>" +
                            "<Call><Number>" + uri + "</Number>" + (connectivityPreference == ConnectivityType.WebRTC ? string.Empty : "<CallType>Video</CallType>") + "</Call>" +
                            "</Calls>" +
                            "<ConnectMode>" + (connectivityPreference == ConnectivityType.WebRTC ? "WebRTC" : "OBTP") + "</ConnectMode>" +
                            "</DialInfo>");
                    }
                    else
                    {
                        // A meeting with neither URI nor URL, kept because ExcludeNonVideoMeetings
                        // is off, gets only ConnectMode Manual and no number.
                        xmlBody = xmlBody.Replace("PlaceHolderForDialInfo", "<DialInfo>" +
                            "<ConnectMode>Manual</ConnectMode>" +
                            "</DialInfo>");
                    }

                }

                // An empty meeting list yields a Bookings element with no children.
                var combined = xmlStart + xmlBody + xmlEnd;
                _logger.JalviviaDebug(combined);
                return combined;

            }
            catch (Exception ex)
            {
                // On failure an empty string is returned, and SendOBTP posts it as it is.
                _logger.JalviviaError(ex);
                return "";
            }
        }
    }

}
