/*
 * Emulates a subset of Exchange Web Services over one SOAP POST endpoint: Post takes the local
 * name of the first child of the SOAP Body and dispatches to the FindItem, GetItem, Subscribe,
 * Unsubscribe or GetEvents handler, and GenerateResponse wraps the resulting XML with headers and
 * a session-backed cookie. Each data handler works out a room address from the authenticated
 * identity, the request XML, a base64 subscription ID or a per-IP lookup. It checks that address
 * with EnsureCorrectUser, queries JOIN through _joinConnection and renders the reply with
 * EWSSOAPXMLBuilder. When basic auth is off, a FindItem from a client IP must come before its
 * GetItem, because GetItem reads the room that FindItem stored for that IP. Trio GetItem calls
 * read meeting states that GetEvents wrote into TrioEventCacheHandler.
 */
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Keys;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.EWSEmulator;
using DorviLia.SMS.Library.Models;

namespace DorviLia.JOIN.Webserver.Controllers;

/// <summary>
/// Every EWS SOAP request arrives at this one path; AuthTest's route begins with "/", so it is
/// absolute and is served at /authtest rather than under this prefix.
/// </summary>
[Route("/EWS/Exchange.asmx")]
[ApiController]
public class EWSEmulatorController : ControllerBase
{
    private ILogger<EWSEmulatorController> _logger;
    /// <summary>
    /// Base64 of the UTC time, formatted as a string when the type is first initialized; every
    /// Subscribe and GetEvents reply in the process returns this same value.
    /// </summary>
    private static string _watermark = Convert.ToBase64String(Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString())); //static, so that a later caller using a later watermark does not break subscriptions from other earlier running subscribers
    private readonly ApplicationSettings _applicationSettings;

    private readonly IEndpointStatusRepository _endpointStatusRepository;
    private readonly JOINConnection _joinConnection;
    private readonly EWSSOAPXMLBuilder _ewsSoapMessageBuilder;
    /// <summary>
    /// Maps the raw X-Forwarded-For value to the room address from the latest FindItem sent from
    /// that address with basic auth off; a newer FindItem from the same IP replaces the room, and
    /// clients without the header all share the key "".
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _endpointLookupForNoAuthTracking = new();

    public EWSEmulatorController(
        ApplicationSettings applicationSettings,
        IEndpointStatusRepository endpointStatusRepository,
        JOINConnection joinConnection,
        EWSSOAPXMLBuilder ewsSoapMessageBuilder,
        ILogger<EWSEmulatorController> logger
        )
    {
        _logger = logger;
        _applicationSettings = applicationSettings;
        _endpointStatusRepository = endpointStatusRepository;
        _joinConnection = joinConnection;
        _ewsSoapMessageBuilder = ewsSoapMessageBuilder;
    }
    
    [HttpGet]
    [Route("/authtest")]
    [Authorize(Policy = "ews")]
    public string AuthTest()
    {
        // Null-conditional access means an unauthenticated or identity-less request still gets a
        // reply, with empty values in place of the flag and name.
        return $"Authenticated: {HttpContext.User?.Identity?.IsAuthenticated}! You are {HttpContext.User?.Identity?.Name}";
    }
    
    [HttpPost]
    [Authorize(Policy = "ews")]
    public async Task<IActionResult> Post([FromBody] XElement doc)
    {
        try
        {
            // SOAP 1.1 envelope namespace; if Body is missing or empty, action is null and falls
            // to the default case, which throws.
            var body = doc.Element(XName.Get("Body", "http://schemas.xmlsoap.org/soap/envelope/"));
            var action = body?.Elements().FirstOrDefault()?.Name.LocalName;
            string responseContent;
            switch (action)
            {
                case "FindItem":
                    responseContent = await HandleFindItemRequest(doc);
                    break;
                case "GetItem":
                    responseContent = await HandleGetItemRequest(doc);
                    break;
                case "Subscribe":
                    responseContent = HandleSubscribeRequest(doc);
                    return GenerateResponse(responseContent);
                case "Unsubscribe":
                    responseContent = HandleUnsubscribeRequest(doc);
                    break;
                case "GetEvents":
                    responseContent = await HandleGetEventsRequest(doc);
                    break;
                default:
                    throw new NotSupportedException("Unsupported EWS action: " + action);
            }
            return GenerateResponse(responseContent);
        }
        catch (Exception ex)
        {
            // The exception is logged and rethrown unchanged, so the framework's error handling
            // decides what the client receives.
            _logger.JalviviaError(ex, $"Error when handling message in EWS Emulator: {ex.Message}");
            throw;
        }
    }
    
    IActionResult GenerateResponse(string body)
    {
        string exchangeCookieValue;
        // Reusing the value stored in the session keeps the exchangecookie stable for one client
        // across requests; a new one is 32 hex characters (a GUID without dashes). Session must be
        // enabled for these requests.
        if (HttpContext.Session.TryGetValue("exchangecookie", out var exchangecookieBytes))
        {
            exchangeCookieValue = Encoding.UTF8.GetString(exchangecookieBytes);
        }
        else
        {
            exchangeCookieValue = Guid.NewGuid().ToString().Replace("-", "");
            HttpContext.Session.SetString("exchangecookie", exchangeCookieValue);
        }

        Response.Headers.Append("request-id", Guid.NewGuid().ToString());
        // Expiry uses a fixed day and time with the year set one ahead of the current UTC year, so
        // a reply sent during year N expires in April of N+1.
        Response.Headers.Append("Set-Cookie", $"exchangecookie={exchangeCookieValue}; expires=Fri, 12-Apr-{DateTime.UtcNow.AddYears(1).Year} 08:10:21 GMT; path=/; HttpOnly");
        Response.Headers.Append("Server", "DorviLia_JOIN");
        Response.Headers.Append("X-BackEndHttpStatus", "200");

        return new ContentResult
        {
            ContentType = "text/xml; charset=utf-8",
            StatusCode = 200,
            Content = body
        };
    }

    /// <summary>
    /// Returns the header as a single string, so several forwarded values come back comma-joined; a
    /// missing header gives "", which callers then use as a lookup key.
    /// </summary>
    string GetClientIp() {
        if(Request.Headers.TryGetValue("X-Forwarded-For", out var clientIp)) {
            return clientIp!;
        }
        else {
            return "";
        }
    }

    /// <summary>
    /// A case-insensitive "trio" anywhere in User-Agent chooses the branches where the room address
    /// is the authenticated identity itself.
    /// </summary>
    bool IsTrioRequest() {
        if(Request.Headers.TryGetValue("User-Agent", out var userAgents)
            && userAgents.ToString().Contains("trio", StringComparison.OrdinalIgnoreCase)) {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A null Identity raises NullReferenceException, and a null or empty name raises an explicit
    /// exception; either way the catch logs the basic-auth hint and rethrows.
    /// </summary>
    string GetAuthenticatedUseremail() {
        var username = string.Empty;
        try {
            username = HttpContext.User.Identity!.Name;
            if(string.IsNullOrEmpty(username)) {
                throw new Exception("username: " + username);
            }
        } catch(Exception) {
            _logger.JalviviaError("Trio systems must use basic authentication in order to be used in JOIN. Remember to enable EWS emulator authentication.");
            throw;
        }
        return username;
    }

    private async Task LogUsage(string roomAddress) {
        // Only the first endpoint whose alias matches case-insensitively is updated; an empty or
        // unknown room writes nothing.
        if(!string.IsNullOrEmpty(roomAddress) && _applicationSettings.endpoints.Any(e => e.Alias.EqualsIgnoreCase(roomAddress))) {
            var endpoint = _applicationSettings.endpoints.First(e => e.Alias.EqualsIgnoreCase(roomAddress));
            foreach(var system in endpoint.VideoSystems) {
                // Each video system of that endpoint gets the current UTC time under
                // EwsEmulatorUsed.
                await _endpointStatusRepository.AddOrRemoveStatusValueAsync(system.VideoSystemId, EndpointStatusKeys.EwsEmulatorUsed, DateTime.UtcNow.ToString());
            }
        }
    }

    private async Task<string> HandleFindItemRequest(XElement root)
    {
        var room_email = string.Empty;
        //if the call is made directly from the trio, the authenticated user is the room itself
        //if BasicAuthEnabled is false, the room is remembered for the caller's IP address
        if (IsTrioRequest()) {
            room_email = GetAuthenticatedUseremail();
        }
        else {
            var CalendarEmailTag = "EmailAddress";
            var CalendarExternalEmailElement = root
            .DescendantsAndSelf()
            .Elements()
            .Where(d => d.Name.LocalName == CalendarEmailTag);

            // First() throws if the request has no EmailAddress element; with several, the first
            // in document order names the room.
            room_email = CalendarExternalEmailElement.First().Value; //Get the room this request is for
            if(!_applicationSettings.APIEWSEmulatorBasicAuthEnabled) {
                var endpointIp = GetClientIp();
                // Stored only in no-auth mode, so a later GetItem from this IP can find the room
                // without an identity.
                _endpointLookupForNoAuthTracking.AddOrUpdate(endpointIp, room_email, (x, y) => room_email);
            }
        }

        EnsureCorrectUser(room_email);

        await LogUsage(room_email);
        
        var CalendarTimesTag = "CalendarView";
        var timespan = root
            .DescendantsAndSelf()
            .Elements()
            .Where(d => d.Name.LocalName == CalendarTimesTag);

        string StartDate = string.Empty;
        string EndDate = string.Empty;
        try {
            // A missing CalendarView element or attribute throws here; the dates are passed on as
            // the raw request strings.
            StartDate = timespan.First().Attribute("StartDate").Value;
            EndDate = timespan.First().Attribute("EndDate").Value;
        } catch(Exception ex) {
            _logger.JalviviaError(ex, "Failed to parse the StartDate, and/or the EndDate from the 'Find Item' request body");
            throw;
        }


        var endpoint = _applicationSettings.endpoints
            .FirstOrDefault(e => e.Alias.EqualsIgnoreCase(room_email));
        room_email = endpoint?.Alias ?? room_email; //if the room name we got from the request matched a endpoint, then use the endpoint alias from the appsettings instead so the lookup in the JOIN webserver is correct
        var transaction = new EWSAPIFindItemRequest(new EWSAPIFindItemRequest._Request(room_email, StartDate, EndDate));

        // An unknown room, or one whose Polycom systems are not all fetch-enabled, gets a valid
        // response with no items rather than an error.
        if(endpoint == null
            || !CanServePolyButtons(endpoint)) {
            _logger.JalviviaDebug("Got request for unknown room/video system " + room_email);
        }
        else {
            var idList = await _joinConnection.GetIdList(transaction);
            // Meetings are added in ascending start-time order.
            var orderedIdList = idList.OrderBy(m => m.meeting.starttime).ToList();
            foreach(var item in orderedIdList) {
                //We only support 1 organizer per meeting
                transaction.Response.Add(new EWSAPIFindItemRequest._ResponseItem(
                    item.Id.ToString(),
                    item.meeting.starttime.ToString(),
                    item.meeting.endtime.ToString(),
                    (item.meeting.organizer_firstname + " " + item.meeting.organizer_lastname),
                    item.meeting.organizer_email,
                    item.meeting.subject,
                    "",
                    item.meeting.IsRecurring
                    ));
            }
            _logger.JalviviaInformation($"EWSEmulator FindItem for {room_email} found {idList.Count} meetings");
        }
        var responseContent = _ewsSoapMessageBuilder.GenerateFindItemResponse(transaction, 0);
        return responseContent;
    }

    /// <summary>
    /// Throws FormatException when the input is not valid base64; the bytes are read as UTF-8.
    /// </summary>
    public static string Base64Decode(string base64EncodedData) {
        var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
        return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
    }

    /// <summary>
    /// With basic auth on, the identity name must equal the requested room ignoring case: "Room1"
    /// authenticated may read "ROOM1", but any other room throws AccessViolationException, which
    /// Post logs and rethrows.
    /// </summary>
    private void EnsureCorrectUser(string user) {
        if(!_applicationSettings.APIEWSEmulatorBasicAuthEnabled) {
            return; //If users iss configured to not use auth, then its ok for anyone to make the request
        }

        var authenticatedUser = HttpContext.User?.Identity?.Name;
        if(string.IsNullOrEmpty(authenticatedUser)) {
            throw new AccessViolationException("Missing authentication");
        }
        else if(!authenticatedUser.Equals(user, StringComparison.OrdinalIgnoreCase)) {
            throw new AccessViolationException("Authenticated as " + authenticatedUser + " but requested data for " + user);
        }
    }

    private async Task<string> HandleGetItemRequest(XElement root)
    {
        var item_id_tag = "ItemId";

        var ArrayOfItemIdElements = root
            .DescendantsAndSelf()
            .Elements()
            .Where(d => d.Name.LocalName == item_id_tag);

        List<String> ids = new List<string>();

        // Every ItemId element contributes its Id attribute; one ItemId without an Id fails the
        // whole request.
        foreach(var item in ArrayOfItemIdElements) {
            try {
                string id = item.Attribute("Id").Value;
                ids.Add(id);
            } catch(Exception ex) {
                _logger.JalviviaError(ex, "Failed to parse the Id from the 'Get Item' request body");
                throw;
            }
        }

        string? clientIp = null;
        var IsTrio = IsTrioRequest();
        var room_email = string.Empty;
        //if the call is made directly from the trio, the authenticated user is the room itself
        if(IsTrio) {
            room_email = GetAuthenticatedUseremail();

            //decode the IDs received from the trio request
            ids = ids.Select(id => Base64Decode(id)).ToList();
        } else if(!_applicationSettings.APIEWSEmulatorBasicAuthEnabled) { //if username/pw or cookie auth is disabled, then we need to do the lookup based on the ip address
            clientIp = GetClientIp();
            // Throws when no FindItem has been recorded for this IP since the process started.
            if(!_endpointLookupForNoAuthTracking.TryGetValue(clientIp, out room_email)) {
                throw new Exception("Failed to find the room email address in the lookup for IP: " + clientIp);
            }
        } else {
            // Basic auth on and not a Trio: the identity is the room, so EnsureCorrectUser below
            // always passes.
            room_email = GetAuthenticatedUseremail();
        }

        EnsureCorrectUser(room_email);

        var transactions = new List<EWSAPIGetItemRequest>();
        try {
            foreach(var id in ids) {
                var transaction = new EWSAPIGetItemRequest(new EWSAPIGetItemRequest._Request(id));

                _logger.JalviviaDebug("Sending GET to JOIN for meeting with ID: " + id);
                //Get info from the scheduler
                var endpoint = _applicationSettings.endpoints
                    .FirstOrDefault(e => e.Alias.EqualsIgnoreCase(room_email));
                // When the room cannot be served, continue skips transactions.Add, so this ID is
                // left out of the response instead of being returned empty.
                if(endpoint == null
                    || !CanServePolyButtons(endpoint)) {
                    _logger.JalviviaDebug("Got request for unknown room/video system " + room_email);
                    continue;
                }
                
                // Each matching system writes transaction.Response, so with several Polycom
                // systems the last one's result is kept.
                foreach(var system in endpoint.VideoSystems.Where(v => v.polycom && v.EwsButtonFetchEnabled)) {
                    if(IsTrio) {
                        // Reads the state GetEvents cached for this room; a missing ID skips only
                        // this system, and the transaction is still added with whatever Response
                        // it was created with.
                        if(!TrioEventCacheHandler.MeetingStateCache[room_email].TryGetValue(id, out var meetingState)) {
                            _logger.JalviviaWarning($"Could not get state for meeting with id {id} on system {room_email}");
                            continue;
                        }
                        // Only Free meetings are fetched from JOIN; InThePast gets a placeholder,
                        // and any other state leaves Response untouched.
                        if (meetingState == TrioMeetingState.Free) {
                            transaction.Response = await _joinConnection.GetMeetingItem(transaction, system, endpoint.Alias);
                        }
                        else if(meetingState == TrioMeetingState.InThePast) {
                            SetTransactionToThePast(transaction, id);
                        }
                    }
                    else {
                        transaction.Response = await _joinConnection.GetMeetingItem(transaction, system, endpoint.Alias);
                    }
                }
                transactions.Add(transaction);
            }
        } catch(Exception) {
            _logger.JalviviaError("Failed to add transaction to transaction list");
            throw;
        }

        var responseContent = _ewsSoapMessageBuilder.GenerateGetItemsResponse(transactions);
        // The number written is the length in characters of the text that still contains the
        // "##size##" placeholder.
        responseContent = responseContent.Replace("##size##", $"{responseContent.Length}");
        _logger.JalviviaDebug($"EWSEmulator GetItem for {room_email} {clientIp} with {ids.Count} ids");
        return responseContent;
    }

    private async Task<string> HandleGetEventsRequest(XElement root)
    {
        var subscriptionId = string.Empty;

        try {
            var SubscriptionIdTag = "SubscriptionId";
            var RoomEmailElement = root
                .DescendantsAndSelf()
                .Elements()
                .Where(d => d.Name.LocalName == SubscriptionIdTag);

            var room_email_enc = RoomEmailElement.First().Value; //Get the room this request is for
            // The subscription ID is the base64 of the room address that Subscribe issued, so
            // decoding it gives the room back; invalid base64 or a missing element is logged and
            // rethrown.
            subscriptionId = Encoding.UTF8.GetString(Convert.FromBase64String(room_email_enc));
        } catch(Exception ex) {
            _logger.JalviviaError(ex, "Failed to parse the SubscriptionId from the 'GetEvents' soap message.");
            throw;
        }

        EnsureCorrectUser(subscriptionId);

        await LogUsage(subscriptionId);

        // Window runs from today's UTC midnight to 23:59:59 the next day: at 15:00 UTC on day D it
        // covers D 00:00:00 to D+1 23:59:59, sent as round-trip "o" strings.
        var StartDate = DateTime.SpecifyKind(DateTime.UtcNow.Date, DateTimeKind.Utc);
        var EndDate = StartDate.AddDays(2).AddSeconds(-1);

        var endpoint = _applicationSettings.endpoints
            .FirstOrDefault(e => e.Alias.EqualsIgnoreCase(subscriptionId));
        subscriptionId = endpoint?.Alias ?? subscriptionId; //if the room name we got from the request matched a endpoint, then use the endpoint alias from the appsettings instead so the lookup in the JOIN webserver is correct

        var transaction = new EWSAPIFindItemRequest(new EWSAPIFindItemRequest._Request(subscriptionId, StartDate.ToString("o"), EndDate.ToString("o")));

        if(endpoint == null
            || !CanServePolyButtons(endpoint)) {
            _logger.JalviviaDebug("Got request for unknown room/video system " + subscriptionId);
        }
        else {
            var idList = await _joinConnection.GetIdList(transaction);
            idList = idList.Take(50).ToList(); //16-202x only allows for 5000 characters in response, and scheduling meetings responses with larger ID count seems to not parse properly in client
            
            //Update our cache
            TrioEventCacheHandler.UpdateMeetingStatuses(subscriptionId, idList, _logger);
            // The list is read after the update, so it reflects this poll's meetings together with
            // what the cache already held.
            var cachedMeetings = TrioEventCacheHandler.IdAndMeetingStatusList(subscriptionId);
            
            //Send all meetings to the Trio
            foreach(var meeting in cachedMeetings) {
                transaction.Response.Add(new EWSAPIFindItemRequest._ResponseItem(
                    meeting.Key,
                    meeting.Value
                    ));
            }
            // Clearing runs after the response items are built, so whatever the update produced is
            // reported in this reply first.
            TrioEventCacheHandler.ClearDeletedMeetings(subscriptionId, _logger);
            _logger.JalviviaDebug($"EWSEmulator GetEvents {idList.Count}");
        }
        // Re-encodes the room, now possibly corrected to the configured alias, so the next
        // GetEvents sends back the corrected ID.
        var Base64encodedSubscriptionId = Convert.ToBase64String(Encoding.UTF8.GetBytes(subscriptionId));
        var responseContent = _ewsSoapMessageBuilder.GenerateGetEventsResponse(transaction, Base64encodedSubscriptionId, _watermark, "NoError");
        return responseContent;
    }

    private string HandleSubscribeRequest(XElement root)
    {
        var distinguishedFolderIdTag = "DistinguishedFolderId";
        var e = root
            .DescendantsAndSelf()
            .Elements()
            .Where(d => d.Name.LocalName == distinguishedFolderIdTag);

        // First() requires a DistinguishedFolderId element; without one the Subscribe request
        // fails.
        var FolderId = e.First().Value;
        // Subscribe always needs an authenticated identity, even when basic auth is configured
        // off, because the subscription ID is built from that name.
        var room_email = GetAuthenticatedUseremail();
        var Base64encodedRoomEmail = Convert.ToBase64String(Encoding.UTF8.GetBytes(room_email));

        var responseContent = _ewsSoapMessageBuilder.GenerateSubscribeResponse(Base64encodedRoomEmail, _watermark, "NoError");
        return responseContent;
    }

    private string HandleUnsubscribeRequest(XElement root)
    {
        // The request body is not read; the builder's reply is returned for every Unsubscribe.
        var responseContent = _ewsSoapMessageBuilder.GenerateUnsubscribeResponse();
        return responseContent;
    }

    /// <summary>
    /// Non-Polycom systems are ignored: an endpoint with two Polycom systems where one lacks
    /// EwsButtonFetchEnabled returns false, and an endpoint with no Polycom systems also returns
    /// false.
    /// </summary>
    static bool CanServePolyButtons(DorviLia.SMS.Library.Models.Endpoint endpoint)
    {
        var videoSystems = endpoint.VideoSystems.Where(videoSystem => videoSystem.polycom).ToList();

        //if at least 1 Polycom exists, make sure all of them are configured with EWS fetch
        if(videoSystems.Count > 0) {
            return videoSystems.All(videoSystem => videoSystem.EwsButtonFetchEnabled);
        }

        return false;
    }

    private void SetTransactionToThePast(EWSAPIGetItemRequest transaction, string id) {
        // Creates a meeting for the ID that started two hours and ended one hour before now, with
        // empty details, so the client gets an already finished meeting without a JOIN call.
        transaction.Response = new((id), TrioMeetingState.InThePast) {
            Start = DateTime.UtcNow.AddHours(-2).ToString(),
            End = DateTime.UtcNow.AddHours(-1).ToString(),
            DialinURI = string.Empty,
            Organizer = string.Empty,
            OrganizerEmail = string.Empty,
            Subject = string.Empty
        };
    }
}
