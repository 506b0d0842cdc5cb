// The Microsoft Graph stand-in's data and the routes DorviLia calls, in memory, seeded from the JSON file given at
// start (see seed/graph.json): users (room mailboxes are users too) and their photos, groups and members, room lists
// and rooms (places), calendars with events and their changes (calendarView and its delta), online meetings, mail
// folders with messages, and calls. Every route checks the application permissions (roles) of the caller's token.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DorviLia.StandIns.Graph;

/// <summary>
/// Keeps the directory, calendars, mail and calls as JSON objects in memory only, and answers each
/// GraphRequest under one lock, so HTTP calls and $batch steps never interleave. Nothing is written
/// out, so all changes are lost when the process ends.
/// </summary>
public class GraphStore
{
    private readonly object _gate = new();
    private readonly List<JsonObject> _users = new();
    private readonly Dictionary<string, (byte[] Bytes, string ContentType)> _photos = new();
    private readonly List<JsonObject> _groups = new();
    private readonly Dictionary<string, List<string>> _groupMembers = new();
    private readonly List<JsonObject> _roomLists = new();
    private readonly Dictionary<string, List<string>> _roomListRooms = new();
    private readonly List<JsonObject> _rooms = new();
    private readonly Dictionary<string, List<EventEntry>> _calendars = new();
    private readonly Dictionary<string, List<JsonObject>> _onlineMeetings = new();
    private readonly Dictionary<string, Dictionary<string, List<JsonObject>>> _mailFolders = new();
    private readonly Dictionary<string, JsonObject> _calls = new();
    private long _sequence;

    private class EventEntry
    {
        public JsonObject Event = new();
        public long Sequence;
        public bool Removed;
    }

    public GraphStore(JsonObject seed)
    {
        TenantId = seed["tenantId"]!.GetValue<string>();
        Applications = seed["applications"]!.AsArray().Select(x => x!.AsObject()).ToList();

        foreach (var user in Items(seed, "users"))
        {
            user["id"] ??= Guid.NewGuid().ToString();
            user["mail"] ??= user["userPrincipalName"]?.GetValue<string>();
            if (user.Remove("photo", out var photo))
            {
                _photos[Id(user)] = (Convert.FromBase64String(photo!.GetValue<string>()), user["photoContentType"]?.GetValue<string>() ?? "image/png");
                user.Remove("photoContentType");
            }

            _users.Add(user);
        }

        foreach (var room in Items(seed, "rooms"))
        {
            room["@odata.type"] = "#microsoft.graph.room";
            room["id"] ??= Guid.NewGuid().ToString();
            _rooms.Add(room);
            // A room is a mailbox: it has a calendar and is listed among the users.
            if (FindUserOrNull(room["emailAddress"]!.GetValue<string>()) == null)
            {
                _users.Add(new JsonObject { ["id"] = Guid.NewGuid().ToString(), ["displayName"] = room["displayName"]?.DeepClone(), ["userPrincipalName"] = room["emailAddress"]!.DeepClone(), ["mail"] = room["emailAddress"]!.DeepClone() });
            }
        }

        foreach (var roomList in Items(seed, "roomLists"))
        {
            roomList["@odata.type"] = "#microsoft.graph.roomList";
            roomList["id"] ??= Guid.NewGuid().ToString();
            roomList.Remove("rooms", out var rooms);
            _roomListRooms[Id(roomList)] = rooms?.AsArray().Select(x => x!.GetValue<string>()).ToList() ?? new List<string>();
            _roomLists.Add(roomList);
        }

        foreach (var group in Items(seed, "groups"))
        {
            group["id"] ??= Guid.NewGuid().ToString();
            group.Remove("members", out var members);
            _groupMembers[Id(group)] = members?.AsArray().Select(x => Id(FindUser(x!.GetValue<string>()))).ToList() ?? new List<string>();
            _groups.Add(group);
        }

        foreach (var (owner, events) in seed["events"]?.AsObject() ?? new JsonObject())
        {
            foreach (var item in events!.AsArray())
            {
                AddEvent(FindUser(owner), item!.AsObject().DeepClone().AsObject(), invite: false);
            }
        }

        foreach (var (owner, meetings) in seed["onlineMeetings"]?.AsObject() ?? new JsonObject())
        {
            MeetingsOf(Id(FindUser(owner))).AddRange(meetings!.AsArray().Select(x => x!.AsObject().DeepClone().AsObject()));
        }

        foreach (var (owner, folders) in seed["mailFolders"]?.AsObject() ?? new JsonObject())
        {
            foreach (var (folder, messages) in folders!.AsObject())
            {
                foreach (var message in messages!.AsArray())
                {
                    var copy = message!.AsObject().DeepClone().AsObject();
                    copy["id"] ??= NewId();
                    copy["lastModifiedDateTime"] ??= Now();
                    FolderOf(Id(FindUser(owner)), folder).Add(copy);
                }
            }
        }
    }

    public string TenantId { get; }

    public List<JsonObject> Applications { get; }

    public GraphResponse Handle(GraphRequest request)
    {
        lock (_gate)
        {
            try
            {
                return Route(request);
            }
            catch (GraphException ex)
            {
                return new GraphResponse(ex.Status, ex.ToError());
            }
        }
    }

    private GraphResponse Route(GraphRequest r)
    {
        var s = r.Segments.Select(x => x.EndsWith("()") ? x[..^2] : x).ToArray();
        string At(int i) => i < s.Length ? s[i].ToLowerInvariant().Replace("microsoft.graph.", "graph.") : "";
        var beta = r.BaseUrl.EndsWith("/beta");

        switch (At(0), s.Length, r.Method)
        {
            case ("users", 1, "GET"):
                Require(r, "User.Read.All", "User.ReadBasic.All", "Directory.Read.All");
                return Ok(Page(r, _users, 100));
            case ("users", 2, "GET"):
                Require(r, "User.Read.All", "User.ReadBasic.All", "Directory.Read.All");
                return Ok(ODataQuery.Project(FindUser(s[1]), r.Q("select"), r.Q("expand")));
            case ("users", 3, "GET") when beta && At(2) == "findroomlists":
                Require(r, "Place.Read.All", "User.Read.All");
                return Ok(new JsonObject { ["value"] = new JsonArray(_roomLists.Select(x => (JsonNode)new JsonObject { ["name"] = x["displayName"]?.DeepClone(), ["address"] = x["emailAddress"]?.DeepClone() }).ToArray()) });
            case ("users", 3, "GET") when beta && At(2).StartsWith("findrooms(roomlist="):
                Require(r, "Place.Read.All", "User.Read.All");
                var listAddress = s[2][(s[2].IndexOf('=') + 1)..^1].Trim('\'');
                return Ok(new JsonObject { ["value"] = new JsonArray(RoomsOf(FindRoomList(listAddress)).Select(x => (JsonNode)new JsonObject { ["name"] = x["displayName"]?.DeepClone(), ["address"] = x["emailAddress"]?.DeepClone() }).ToArray()) });
            case ("users", 4, "GET") when At(2) == "photo" && At(3) == "$value":
                Require(r, "User.Read.All", "ProfilePhoto.Read.All");
                return _photos.TryGetValue(Id(FindUser(s[1])), out var photo)
                    ? new GraphResponse(200, Bytes: photo.Bytes, ContentType: photo.ContentType)
                    : throw new GraphException(404, "ImageNotFound", "Exception of type 'Microsoft.Fast.Profile.Core.Exception.ImageNotFoundException' was thrown.");
            case ("me", _, _):
                throw new GraphException(400, "BadRequest", "/me request is only valid with delegated authentication flow.");
            case ("users", 3, "GET") when At(2) == "calendarview":
                Require(r, "Calendars.Read", "Calendars.ReadWrite");
                return Ok(CalendarView(r, FindUser(s[1]), trackChanges: r.Headers.TryGetValue("Prefer", out var prefer) && prefer.Contains("odata.track-changes")));
            case ("users", 4, "GET") when At(2) == "calendarview" && At(3) == "delta":
                Require(r, "Calendars.Read", "Calendars.ReadWrite");
                return Ok(CalendarView(r, FindUser(s[1]), trackChanges: true));
            case ("users", 3, "GET") when At(2) == "events":
                Require(r, "Calendars.Read", "Calendars.ReadWrite");
                return Ok(Page(r, CalendarOf(Id(FindUser(s[1]))).Where(x => !x.Removed).Select(x => x.Event), 10));
            case ("users", 3, "POST") when At(2) == "events":
                Require(r, "Calendars.ReadWrite");
                return new GraphResponse(201, ODataQuery.Project(AddEvent(FindUser(s[1]), Body(r).DeepClone().AsObject(), invite: true).Event, null, null));
            case ("users", 4, "GET") when At(2) == "events":
                Require(r, "Calendars.Read", "Calendars.ReadWrite");
                return Ok(ODataQuery.Project(FindEvent(FindUser(s[1]), s[3]).Event, r.Q("select"), r.Q("expand")));
            case ("users", 4, "PATCH") when At(2) == "events":
                Require(r, "Calendars.ReadWrite");
                return Ok(ODataQuery.Project(UpdateEvent(FindUser(s[1]), s[3], Body(r)).Event, null, null));
            case ("users", 4, "DELETE") when At(2) == "events":
                Require(r, "Calendars.ReadWrite");
                DeleteEvent(FindUser(s[1]), s[3]);
                return new GraphResponse(204);
            case ("users", 5, "POST") when At(2) == "events" && At(4) == "decline":
                Require(r, "Calendars.ReadWrite");
                // The request body is not read, so any comment or sendResponse value that real
                // Graph accepts with a decline has no effect.
                Decline(FindUser(s[1]), s[3]);
                return new GraphResponse(202);
            case ("users", 5, "POST") when At(2) == "events" && At(4) == "forward":
                Require(r, "Calendars.ReadWrite");
                Forward(FindUser(s[1]), s[3], Body(r));
                return new GraphResponse(202);
            case ("users", 3, "GET") when At(2) == "onlinemeetings":
                Require(r, "OnlineMeetings.Read.All", "OnlineMeetings.ReadWrite.All");
                // Only the presence of $filter is checked here; real Graph also needs an
                // application access policy that grants the app access to this user's meetings,
                // and no such policy is looked for.
                if (r.Q("filter") == null)
                {
                    throw new GraphException(400, "BadRequest", "Filter expression expected - /onlineMeetings?$filter=JoinWebUrl eq 'joinUrl'.");
                }

                return Ok(Page(r, MeetingsOf(Id(FindUser(s[1]))), 100));
            case ("users", 3, "POST") when At(2) == "sendmail":
                Require(r, "Mail.Send");
                SendMail(FindUser(s[1]), Body(r));
                return new GraphResponse(202);
            case ("users", 5, "GET") when At(2) == "mailfolders" && At(4) == "messages":
                Require(r, "Mail.Read", "Mail.ReadWrite", "Mail.ReadBasic.All");
                return Ok(Page(r, FolderOf(Id(FindUser(s[1])), s[3]), 10));
            case ("groups", 1, "GET"):
                Require(r, "Group.Read.All", "Directory.Read.All");
                return Ok(Page(r, _groups, 100, GroupSearch(r)));
            case ("groups", 4, "GET") when At(2) == "members" && At(3) == "graph.user":
                Require(r, "GroupMember.Read.All", "Group.Read.All", "Directory.Read.All");
                var group = _groups.FirstOrDefault(x => Id(x) == s[1]) ?? throw new GraphException(404, "Request_ResourceNotFound", $"Resource '{s[1]}' does not exist or one of its queried reference-property objects are not present.");
                return Ok(Page(r, _groupMembers[Id(group)].Select(id => _users.First(u => Id(u) == id)), 100));
            case ("places", 2, "GET") when At(1) == "graph.roomlist":
                Require(r, "Place.Read.All");
                return Ok(Page(r, _roomLists, 100));
            case ("places", 2, "GET") when At(1) == "graph.room":
                Require(r, "Place.Read.All");
                return Ok(Page(r, _rooms, 100));
            case ("places", 4, "GET") when At(2) == "graph.roomlist" && At(3) == "rooms":
                Require(r, "Place.Read.All");
                return Ok(Page(r, RoomsOf(FindRoomList(s[1])), 100));
            case ("communications", 2, "POST") when At(1) == "calls":
                Require(r, "Calls.JoinGroupCall.All", "Calls.JoinGroupCallAsGuest.All", "Calls.Initiate.All");
                return new GraphResponse(201, CreateCall(Body(r)));
            case ("communications", 3, "GET") when At(1) == "calls":
                Require(r, "Calls.JoinGroupCall.All", "Calls.JoinGroupCallAsGuest.All", "Calls.Initiate.All");
                return Ok(FindCall(s[2]).DeepClone());
            case ("communications", 3, "DELETE") when At(1) == "calls":
                Require(r, "Calls.JoinGroupCall.All", "Calls.JoinGroupCallAsGuest.All", "Calls.Initiate.All");
                _calls.Remove(Id(FindCall(s[2])));
                return new GraphResponse(204);
            case ("communications", 5, "POST") when At(1) == "calls" && At(3) == "participants" && At(4) == "invite":
                Require(r, "Calls.InitiateGroupCall.All", "Calls.JoinGroupCall.All");
                return Ok(Invite(FindCall(s[2]), Body(r)));
        }

        throw new GraphException(400, "BadRequest", $"Resource not found for the segment '{string.Join('/', r.Segments)}'.");
    }

    private static GraphResponse Ok(JsonNode body) => new(200, body);

    private static JsonNode Body(GraphRequest r) => r.Body ?? throw new GraphException(400, "BadRequest", "Empty Payload. JSON content expected.");

    private static void Require(GraphRequest r, params string[] anyOf)
    {
        if (!anyOf.Any(r.Roles.Contains))
        {
            throw new GraphException(403, "Authorization_RequestDenied", $"Insufficient privileges to complete the operation. One of these application permissions is required: {string.Join(", ", anyOf)}.");
        }
    }

    // ---- collections: $filter, $orderby, $top/$skip, $count, $select/$expand, and the next link ----

    private static JsonObject Page(GraphRequest r, IEnumerable<JsonObject> items, int defaultPageSize, Func<JsonObject, bool>? extra = null)
    {
        var eventual = r.Headers.TryGetValue("ConsistencyLevel", out var level) && level.Equals("eventual", StringComparison.OrdinalIgnoreCase);
        // Advanced queries on directory objects need the header; a next link (with its skip token) carries the mode on.
        if ((r.Q("count") == "true" || r.Q("search") != null) && !eventual && r.Q("skiptoken") == null && r.Segments[0] is "groups")
        {
            throw new GraphException(400, "Request_UnsupportedQuery", "Request with $search or $count query parameter requires a ConsistencyLevel header set to 'eventual'.");
        }

        var filter = r.Q("filter") is { Length: > 0 } f ? ODataQuery.ParseFilter(f) : null;
        var matching = ODataQuery.OrderBy(items.Where(x => (filter == null || filter(x)) && (extra == null || extra(x))), r.Q("orderby")).ToList();
        // The skip token is a plain offset, where real Graph skip tokens are opaque. For example,
        // 250 users with the default top of 100 give a first page whose next link carries
        // $skiptoken=100.
        var skip = int.TryParse(r.Q("skiptoken") ?? r.Q("skip"), out var offset) ? offset : 0;
        var top = Math.Min(int.TryParse(r.Q("top"), out var size) ? size : defaultPageSize, 999);
        var page = new JsonObject();
        if (r.Q("count") == "true")
        {
            page["@odata.count"] = matching.Count;
        }

        page["value"] = new JsonArray(matching.Skip(skip).Take(top).Select(x => (JsonNode)ODataQuery.Project(x, r.Q("select"), r.Q("expand"))).ToArray());
        if (skip + top < matching.Count)
        {
            page["@odata.nextLink"] = Link(r, r.Query.Where(x => !x.Key.Equals("$skiptoken", StringComparison.OrdinalIgnoreCase) && !x.Key.Equals("$skip", StringComparison.OrdinalIgnoreCase))
                .Append(new KeyValuePair<string, string>("$skiptoken", (skip + top).ToString())));
        }

        return page;
    }

    private static string Link(GraphRequest r, IEnumerable<KeyValuePair<string, string>> query, string? path = null) =>
        r.BaseUrl + "/" + (path ?? LinkPath(r.Segments)) + "?" + string.Join('&', query.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value)));

    private static string LinkPath(IEnumerable<string> segments) => string.Join('/', segments.Select(x => Uri.EscapeDataString(x.EndsWith("()") ? x[..^2] : x)));

    /// <summary>$search="displayName:term" matches groups whose display name has a word starting with the term.</summary>
    private static Func<JsonObject, bool>? GroupSearch(GraphRequest r)
    {
        var search = r.Q("search")?.Trim('"');
        if (string.IsNullOrEmpty(search))
        {
            return null;
        }

        var colon = search.IndexOf(':');
        var property = colon < 0 ? "displayName" : search[..colon];
        var term = colon < 0 ? search : search[(colon + 1)..];
        return x => (ODataQuery.Path(x, property)?.GetValue<string>() ?? "").Split(' ', '-', '_', '.').Any(w => w.StartsWith(term, StringComparison.OrdinalIgnoreCase));
    }

    // ---- users, rooms, groups ----

    private JsonObject? FindUserOrNull(string idOrAddress) => _users.FirstOrDefault(u =>
        new[] { "id", "userPrincipalName", "mail" }.Any(p => string.Equals(u[p]?.GetValue<string>(), idOrAddress, StringComparison.OrdinalIgnoreCase)));

    private JsonObject FindUser(string idOrAddress) => FindUserOrNull(idOrAddress)
        ?? throw new GraphException(404, "Request_ResourceNotFound", $"Resource '{idOrAddress}' does not exist or one of its queried reference-property objects are not present.");

    private JsonObject FindRoomList(string idOrAddress) => _roomLists.FirstOrDefault(x =>
            string.Equals(Id(x), idOrAddress, StringComparison.OrdinalIgnoreCase) || string.Equals(x["emailAddress"]?.GetValue<string>(), idOrAddress, StringComparison.OrdinalIgnoreCase))
        ?? throw new GraphException(404, "ErrorItemNotFound", $"The room list '{idOrAddress}' was not found.");

    private IEnumerable<JsonObject> RoomsOf(JsonObject roomList) =>
        _roomListRooms[Id(roomList)].Select(address => _rooms.FirstOrDefault(x => string.Equals(x["emailAddress"]?.GetValue<string>(), address, StringComparison.OrdinalIgnoreCase))).OfType<JsonObject>();

    private static string Id(JsonObject item) => item["id"]!.GetValue<string>();

    private static string Address(JsonObject user) => user["mail"]?.GetValue<string>() ?? user["userPrincipalName"]!.GetValue<string>();

    private static IEnumerable<JsonObject> Items(JsonObject seed, string name) => seed[name]?.AsArray().Select(x => x!.AsObject().DeepClone().AsObject()) ?? Enumerable.Empty<JsonObject>();

    private List<JsonObject> MeetingsOf(string userId) => _onlineMeetings.TryGetValue(userId, out var list) ? list : _onlineMeetings[userId] = new List<JsonObject>();

    private List<EventEntry> CalendarOf(string userId) => _calendars.TryGetValue(userId, out var list) ? list : _calendars[userId] = new List<EventEntry>();

    private List<JsonObject> FolderOf(string userId, string folder)
    {
        var folders = _mailFolders.TryGetValue(userId, out var known) ? known : _mailFolders[userId] = new Dictionary<string, List<JsonObject>>(StringComparer.OrdinalIgnoreCase);
        return folders.TryGetValue(folder, out var list) ? list : folders[folder] = new List<JsonObject>();
    }

    private static string NewId() => "AAMk" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)).Replace('/', '-').Replace('+', '_');

    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);

    // ---- calendars ----

    /// <summary>calendarView of a window; with track-changes (calendarView/delta, or Prefer: odata.track-changes) the
    /// last page carries a deltaLink, and a request with $deltatoken returns the events changed or removed since.</summary>
    private JsonObject CalendarView(GraphRequest r, JsonObject user, bool trackChanges)
    {
        JsonObject state;
        if (r.Q("deltatoken") is { } deltaToken || r.Q("skiptoken") is { } skipToken && !int.TryParse(skipToken, out _))
        {
            // Delta tokens and track-changes skip tokens here are base64url-encoded JSON holding
            // the window, the since and upto sequence bounds, the offset, select and expand. Real
            // Graph tokens are opaque. A skip token that is not a number takes this path.
            state = JsonNode.Parse(Encoding.UTF8.GetString(Shared.JwtSigner.FromBase64Url(r.Q("deltatoken") ?? r.Q("skiptoken")!)))!.AsObject();
            if (r.Q("deltatoken") != null)
            {
                state["since"] = state["upto"]!.GetValue<long>();
                state["upto"] = _sequence;
                state["offset"] = 0;
            }
        }
        else
        {
            var start = r.Query.GetValueOrDefault("startDateTime") ?? throw new GraphException(400, "ErrorInvalidParameter", "This request requires a time window specified by the query string parameters StartDateTime and EndDateTime.");
            var end = r.Query.GetValueOrDefault("endDateTime") ?? throw new GraphException(400, "ErrorInvalidParameter", "This request requires a time window specified by the query string parameters StartDateTime and EndDateTime.");
            state = new JsonObject { ["start"] = ParseTime(start), ["end"] = ParseTime(end), ["since"] = -1L, ["upto"] = _sequence, ["offset"] = int.TryParse(r.Q("skiptoken"), out var skipped) ? skipped : 0, ["select"] = r.Q("select"), ["expand"] = r.Q("expand") };
        }

        var windowStart = state["start"]!.GetValue<DateTime>();
        var windowEnd = state["end"]!.GetValue<DateTime>();
        var since = state["since"]!.GetValue<long>();
        var upto = state["upto"]!.GetValue<long>();
        var offset = state["offset"]!.GetValue<int>();
        bool InWindow(JsonObject e) => EventTime(e["start"]) < windowEnd && EventTime(e["end"]) > windowStart;

        var changes = CalendarOf(Id(user))
            .Where(x => x.Sequence > since && x.Sequence <= upto)
            .Where(x => since >= 0 || (!x.Removed && InWindow(x.Event)))
            .OrderBy(x => x.Sequence)
            .Select(x => !x.Removed && InWindow(x.Event)
                ? ODataQuery.Project(x.Event, state["select"]?.GetValue<string>(), state["expand"]?.GetValue<string>())
                : new JsonObject { ["@odata.type"] = "#microsoft.graph.event", ["id"] = Id(x.Event), ["@removed"] = new JsonObject { ["reason"] = "deleted" } })
            .ToList();
        if (!trackChanges)
        {
            var filter = r.Q("filter") is { Length: > 0 } f ? ODataQuery.ParseFilter(f) : null;
            changes = ODataQuery.OrderBy(changes.Where(x => filter == null || filter(x)), r.Q("orderby") ?? "start/dateTime").ToList();
        }

        var pageSize = r.Headers.TryGetValue("Prefer", out var prefer) && prefer.Split(',').Select(x => x.Trim()).FirstOrDefault(x => x.StartsWith("odata.maxpagesize=")) is { } max
            ? int.Parse(max["odata.maxpagesize=".Length..])
            : int.TryParse(r.Q("top"), out var top) ? top : 10;
        var page = new JsonObject { ["value"] = new JsonArray(changes.Skip(offset).Take(pageSize).Select(x => (JsonNode)x).ToArray()) };
        var path = LinkPath(r.Segments.Take(4));
        if (offset + pageSize < changes.Count)
        {
            if (trackChanges)
            {
                state["offset"] = offset + pageSize;
                page["@odata.nextLink"] = Link(r, new Dictionary<string, string> { ["$skiptoken"] = Token(state) }, path);
            }
            else
            {
                page["@odata.nextLink"] = Link(r, r.Query.Where(x => !x.Key.Equals("$skiptoken", StringComparison.OrdinalIgnoreCase)).Append(new KeyValuePair<string, string>("$skiptoken", (offset + pageSize).ToString())));
            }
        }
        else if (trackChanges)
        {
            state["offset"] = 0;
            page["@odata.deltaLink"] = Link(r, new Dictionary<string, string> { ["$deltatoken"] = Token(state) }, path);
        }

        return page;
    }

    private static string Token(JsonObject state) => Shared.JwtSigner.Base64Url(Encoding.UTF8.GetBytes(state.ToJsonString()));

    private static DateTime ParseTime(string text) =>
        DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var time)
            ? time
            : throw new GraphException(400, "ErrorInvalidParameter", $"The value '{text}' of parameter 'StartDateTime/EndDateTime' is invalid.");

    /// <summary>A dateTimeTimeZone as UTC.</summary>
    private static DateTime EventTime(JsonNode? node)
    {
        var local = DateTime.Parse(node?["dateTime"]?.GetValue<string>() ?? throw new GraphException(400, "ErrorInvalidRequest", "Start and End are required."), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        var zone = node["timeZone"]?.GetValue<string>() ?? "UTC";
        return local.Kind == DateTimeKind.Utc || zone.Equals("UTC", StringComparison.OrdinalIgnoreCase)
            ? DateTime.SpecifyKind(local, DateTimeKind.Utc)
            : TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById(zone));
    }

    private static JsonObject UtcTime(DateTime time) => new() { ["dateTime"] = time.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture), ["timeZone"] = "UTC" };

    private EventEntry Touch(EventEntry entry)
    {
        entry.Sequence = ++_sequence;
        entry.Event["lastModifiedDateTime"] = Now();
        entry.Event["changeKey"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(12));
        return entry;
    }

    private EventEntry FindEvent(JsonObject user, string eventId) =>
        CalendarOf(Id(user)).FirstOrDefault(x => !x.Removed && Id(x.Event) == eventId)
        ?? throw new GraphException(404, "ErrorItemNotFound", "The specified object was not found in the store.");

    /// <summary>Adds an event to the user's calendar as its organizer; with invite, each attendee that is a mailbox here
    /// gets its own copy (rooms accept at once), as Exchange delivers the meeting request.</summary>
    private EventEntry AddEvent(JsonObject user, JsonObject item, bool invite)
    {
        item["id"] = item["id"]?.GetValue<string>() ?? NewId();
        item["createdDateTime"] ??= Now();
        item["iCalUId"] ??= "040000008200E00074C5B7101A82E00800000000" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        item["type"] ??= "singleInstance";
        item["isCancelled"] ??= false;
        item["isOrganizer"] ??= true;
        item["organizer"] ??= new JsonObject { ["emailAddress"] = new JsonObject { ["name"] = user["displayName"]?.DeepClone(), ["address"] = Address(user) } };
        item["responseStatus"] ??= new JsonObject { ["response"] = "organizer", ["time"] = "0001-01-01T00:00:00Z" };
        item["attendees"] ??= new JsonArray();
        // Start and end are always stored and returned in UTC; a Prefer: outlook.timezone header,
        // which real Graph honours, is never read.
        item["start"] = UtcTime(EventTime(item["start"]));
        item["end"] = UtcTime(EventTime(item["end"]));
        if (item["isOnlineMeeting"]?.GetValue<bool>() == true && item["onlineMeeting"] == null)
        {
            AddOnlineMeeting(user, item);
        }

        var entry = Touch(new EventEntry { Event = item });
        CalendarOf(Id(user)).Add(entry);
        if (invite)
        {
            Deliver(user, item, item["attendees"]!.AsArray().Select(x => x?["emailAddress"]?["address"]?.GetValue<string>()));
        }

        return entry;
    }

    /// <summary>A Teams meeting for an online event: its join link goes into the event and its body, as Graph does.</summary>
    private void AddOnlineMeeting(JsonObject user, JsonObject item)
    {
        var meetingId = string.Concat(Enumerable.Range(0, 12).Select(_ => RandomNumberGenerator.GetInt32(10)));
        var passcode = Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
        // The join link, meeting ID and passcode are random and stand for no meeting that anyone
        // could actually join.
        var joinUrl = $"https://teams.microsoft.com/l/meetup-join/19%3ameeting_{Guid.NewGuid():N}%40thread.v2/0?context=%7b%22Tid%22%3a%22{TenantId}%22%2c%22Oid%22%3a%22{Id(user)}%22%7d";
        MeetingsOf(Id(user)).Add(new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["subject"] = item["subject"]?.DeepClone(), ["joinWebUrl"] = joinUrl,
            ["joinMeetingIdSettings"] = new JsonObject { ["joinMeetingId"] = meetingId, ["passcode"] = passcode, ["isPasscodeRequired"] = true },
            ["lobbyBypassSettings"] = new JsonObject { ["scope"] = "organization", ["isDialInBypassEnabled"] = false },
            ["startDateTime"] = item["start"]!["dateTime"]!.GetValue<string>() + "Z", ["endDateTime"] = item["end"]!["dateTime"]!.GetValue<string>() + "Z"
        });
        item["onlineMeetingProvider"] = "teamsForBusiness";
        item["onlineMeeting"] = new JsonObject { ["joinUrl"] = joinUrl };
        var body = item["body"] as JsonObject ?? new JsonObject { ["contentType"] = "html", ["content"] = "" };
        body["content"] = body["content"]?.GetValue<string>() + $"<div><a href=\"{joinUrl}\">Join the meeting now</a><br>Meeting ID: {meetingId[..3]} {meetingId[3..6]} {meetingId[6..9]} {meetingId[9..]}<br>Passcode: {passcode}</div>";
        item["body"] = body;
    }

    /// <summary>Puts or refreshes the attendee copies of an organizer's event in the calendars of the given addresses.</summary>
    private void Deliver(JsonObject organizer, JsonObject item, IEnumerable<string?> addresses)
    {
        foreach (var address in addresses.OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var attendee = FindUserOrNull(address);
            if (attendee == null || Id(attendee) == Id(organizer))
            {
                continue;
            }

            var calendar = CalendarOf(Id(attendee));
            var existing = calendar.FirstOrDefault(x => !x.Removed && x.Event["iCalUId"]?.GetValue<string>() == item["iCalUId"]!.GetValue<string>());
            var copy = item.DeepClone().AsObject();
            copy["id"] = existing != null ? Id(existing.Event) : NewId();
            copy["isOrganizer"] = false;
            var isRoom = _rooms.Any(x => string.Equals(x["emailAddress"]?.GetValue<string>(), address, StringComparison.OrdinalIgnoreCase));
            // Rooms here always accept at once, whatever booking settings the room would have in
            // Exchange; people start as notResponded.
            copy["responseStatus"] = existing?.Event["responseStatus"]?.DeepClone() ?? new JsonObject { ["response"] = isRoom ? "accepted" : "notResponded", ["time"] = isRoom ? Now() : "0001-01-01T00:00:00Z" };
            if (existing != null)
            {
                existing.Event = copy;
                Touch(existing);
            }
            else
            {
                calendar.Add(Touch(new EventEntry { Event = copy }));
            }
        }
    }

    private EventEntry UpdateEvent(JsonObject user, string eventId, JsonNode patch)
    {
        var entry = FindEvent(user, eventId);
        foreach (var (key, value) in patch.AsObject())
        {
            entry.Event[key] = value?.DeepClone();
        }

        if (patch["start"] != null) entry.Event["start"] = UtcTime(EventTime(entry.Event["start"]));
        if (patch["end"] != null) entry.Event["end"] = UtcTime(EventTime(entry.Event["end"]));
        Touch(entry);
        if (entry.Event["isOrganizer"]?.GetValue<bool>() == true)
        {
            Deliver(user, entry.Event, entry.Event["attendees"]!.AsArray().Select(x => x?["emailAddress"]?["address"]?.GetValue<string>()));
        }

        return entry;
    }

    /// <summary>Deleting the organizer's event cancels the attendees' copies.</summary>
    private void DeleteEvent(JsonObject user, string eventId)
    {
        var entry = FindEvent(user, eventId);
        entry.Removed = true;
        Touch(entry);
        if (entry.Event["isOrganizer"]?.GetValue<bool>() != true)
        {
            return;
        }

        foreach (var copy in _calendars.Values.SelectMany(x => x).Where(x => !x.Removed && x != entry && x.Event["iCalUId"]?.GetValue<string>() == entry.Event["iCalUId"]?.GetValue<string>()))
        {
            copy.Event["isCancelled"] = true;
            copy.Event["subject"] = "Canceled: " + copy.Event["subject"]?.GetValue<string>();
            Touch(copy);
        }
    }

    /// <summary>A declined meeting leaves the attendee's calendar, and the organizer's copy records the answer.</summary>
    private void Decline(JsonObject user, string eventId)
    {
        var entry = FindEvent(user, eventId);
        if (entry.Event["isOrganizer"]?.GetValue<bool>() == true)
        {
            throw new GraphException(400, "ErrorInvalidRequest", "Your request can't be completed. You can't respond to this meeting because you're the meeting organizer.");
        }

        entry.Removed = true;
        Touch(entry);
        foreach (var organizerCopy in _calendars.Values.SelectMany(x => x).Where(x => !x.Removed && x.Event["isOrganizer"]?.GetValue<bool>() == true && x.Event["iCalUId"]?.GetValue<string>() == entry.Event["iCalUId"]?.GetValue<string>()))
        {
            foreach (var attendee in organizerCopy.Event["attendees"]!.AsArray().Where(x => string.Equals(x?["emailAddress"]?["address"]?.GetValue<string>(), Address(user), StringComparison.OrdinalIgnoreCase)))
            {
                attendee!["status"] = new JsonObject { ["response"] = "declined", ["time"] = Now() };
            }

            Touch(organizerCopy);
        }
    }

    private void Forward(JsonObject user, string eventId, JsonNode body)
    {
        var entry = FindEvent(user, eventId);
        Deliver(user, entry.Event, body["toRecipients"]?.AsArray().Select(x => x?["emailAddress"]?["address"]?.GetValue<string>()) ?? Enumerable.Empty<string?>());
    }

    // ---- mail ----

    /// <summary>Keeps the message in the sender's Sent Items (unless saveToSentItems is false) and in the Inbox of each
    /// recipient that is a mailbox here.</summary>
    private void SendMail(JsonObject user, JsonNode body)
    {
        var message = body["message"]?.AsObject() ?? throw new GraphException(400, "ErrorInvalidParameter", "The value of the parameter 'Message' is empty.");
        var recipients = new[] { "toRecipients", "ccRecipients", "bccRecipients" }.SelectMany(k => message[k]?.AsArray() ?? new JsonArray()).Select(x => x?["emailAddress"]?["address"]?.GetValue<string>()).OfType<string>().ToList();
        if (recipients.Count == 0)
        {
            throw new GraphException(400, "ErrorInvalidRecipients", "At least one recipient isn't valid., A message can't be sent because it contains no recipients.");
        }

        var now = Now();
        var sent = message.DeepClone().AsObject();
        var from = new JsonObject { ["emailAddress"] = new JsonObject { ["name"] = user["displayName"]?.DeepClone(), ["address"] = Address(user) } };
        sent["from"] ??= from;
        sent["sender"] = from.DeepClone();
        foreach (var time in new[] { "createdDateTime", "lastModifiedDateTime", "sentDateTime", "receivedDateTime" })
        {
            sent[time] = now;
        }

        sent["internetMessageId"] = $"<{Guid.NewGuid():N}@{Address(user).Split('@').Last()}>";
        sent["hasAttachments"] = message["attachments"] is JsonArray { Count: > 0 };
        // Attachments are dropped: only hasAttachments survives in the stored copies, unlike
        // Graph, which keeps the attachments on both the sent and the received messages.
        sent.Remove("attachments");
        if (body["saveToSentItems"]?.GetValue<bool>() != false)
        {
            var copy = sent.DeepClone().AsObject();
            copy["id"] = NewId();
            copy["isRead"] = true;
            FolderOf(Id(user), "sentitems").Add(copy);
        }

        // Recipients with no mailbox here get nothing, and no error or non-delivery report is
        // produced, unlike Exchange, which sends to outside addresses or reports the failure.
        foreach (var recipient in recipients.Distinct(StringComparer.OrdinalIgnoreCase).Select(FindUserOrNull).OfType<JsonObject>())
        {
            var copy = sent.DeepClone().AsObject();
            copy["id"] = NewId();
            copy["isRead"] = false;
            copy.Remove("bccRecipients");
            FolderOf(Id(recipient), "inbox").Add(copy);
        }
    }

    // ---- calls ----

    /// <summary>Joins the meeting the call names. There is no media to set up here, so the call, answered as
    /// establishing, is established from then on.</summary>
    private JsonObject CreateCall(JsonNode body)
    {
        var call = body.DeepClone().AsObject();
        call["@odata.type"] = "#microsoft.graph.call";
        call["id"] = Guid.NewGuid().ToString();
        call["state"] = "establishing";
        call["participants"] = new JsonArray();
        var answer = call.DeepClone().AsObject();
        // Nothing is ever posted to the call's callbackUri; the stored call just turns
        // established, whereas real Graph reports each state change of the call to that URI.
        call["state"] = "established";
        _calls[Id(call)] = call;
        return answer;
    }

    private JsonObject FindCall(string callId) => _calls.TryGetValue(callId, out var call) ? call : throw new GraphException(404, "8506", "Call not found.");

    private static JsonObject Invite(JsonObject call, JsonNode body)
    {
        if (call["state"]?.GetValue<string>() != "established")
        {
            throw new GraphException(400, "8511", "Call is not in established state.");
        }

        var invited = body["participants"]?.AsArray() ?? throw new GraphException(400, "BadRequest", "Participants are required.");
        foreach (var participant in invited)
        {
            // Participants are added at once, and the operation is answered as running with no
            // completion notification ever following, unlike real Graph, which notifies the
            // callback when the invitation finishes.
            call["participants"]!.AsArray().Add(new JsonObject { ["@odata.type"] = "#microsoft.graph.participant", ["id"] = Guid.NewGuid().ToString(), ["info"] = participant?.DeepClone() });
        }

        return new JsonObject
        {
            ["@odata.type"] = "#microsoft.graph.inviteParticipantsOperation", ["id"] = Guid.NewGuid().ToString(), ["status"] = "running",
            ["clientContext"] = body["clientContext"]?.DeepClone(), ["participants"] = invited.DeepClone()
        };
    }
}
