// Stand-in of video devices and bridges (see Program.cs): the Cisco Meeting Server API under /api/v1/ as 015 and 019
// BridgeAcano, 029 MCUManager and 018's maintenance call it, behind basic auth: callBridges, coSpaces (and their
// accessMethods and messages), callLegProfiles, calls (and their callLegs and participants/*), callLegs and
// system/status (with its uptime and active call legs). Lists answer <name total="n"> pages (offset, limit, filter); POST takes form fields and answers
// the new object's path in Location; PUT sets fields (a call leg's mutes go into its configuration); DELETE removes.
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.WebUtilities;

namespace VideoDevices
{
    public class CmsApi
    {
        const string Prefix = "/api/v1/";
        static readonly string[] Collections = { "callBridges", "coSpaces", "accessMethods", "callLegProfiles", "calls", "callLegs" };
        /// <summary>Sub-collections: the field of the child that names its parent.</summary>
        static readonly Dictionary<string, string> ParentField = new() { ["callLegs"] = "call", ["accessMethods"] = "coSpace" };
        static readonly string[] MuteFields = { "rxAudioMute", "txAudioMute", "rxVideoMute", "txVideoMute" };

        public int Port { get; set; }
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        XElement _systemStatus = new("status");
        readonly Dictionary<string, List<XElement>> _objects = Collections.ToDictionary(c => c, c => new List<XElement>());
        readonly Dictionary<XElement, DateTime> _started = new();
        readonly DateTime _loaded = DateTime.UtcNow;

        public static CmsApi FromSeed(JsonObject seed)
        {
            var api = new CmsApi
            {
                Port = seed["port"]?.GetValue<int>() ?? 0,
                Username = seed["username"]?.ToString() ?? "",
                Password = seed["password"]?.ToString() ?? "",
                _systemStatus = Tree.FromJson("status", seed["systemStatus"]),
            };
            foreach (var (key, objects) in seed["collections"] as JsonObject ?? new JsonObject())
            {
                var collection = Canonical(key) ?? throw new InvalidOperationException("Unknown CMS collection " + key);
                foreach (var obj in objects as JsonArray ?? new JsonArray())
                {
                    var element = Tree.FromJson(Singular(collection), obj);
                    element.SetAttributeValue("id", element.Attribute("id")?.Value ?? Guid.NewGuid().ToString());
                    api.Add(collection, element);
                }
            }
            return api;
        }

        static string? Canonical(string name) => Collections.FirstOrDefault(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
        static string Singular(string collection) => collection[..^1];

        void Add(string collection, XElement element)
        {
            _objects[collection].Add(element);
            _started[element] = DateTime.UtcNow;
        }

        public async Task Handle(HttpContext context)
        {
            var request = context.Request;
            if (!CiscoXapi.Authorized(request, Username, Password))
            {
                context.Response.StatusCode = 401;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"cms\"";
                return;
            }
            // "host/" + "/api/..." (a resource_uri appended to a host) reaches the API as it would behind its web server.
            string path = System.Text.RegularExpressions.Regex.Replace(request.Path.Value ?? "", "/{2,}", "/");
            if (!path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                context.Response.StatusCode = 404;
                return;
            }
            var segments = path[Prefix.Length..].Trim('/').Split('/');
            var body = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
            var form = QueryHelpers.ParseQuery(body).ToDictionary(f => f.Key, f => f.Value.ToString());
            int status;
            XElement? reply;
            string? location = null;
            lock (this)
            {
                (status, reply, location) = Route(request.Method, segments, request.Query, form);
            }
            context.Response.StatusCode = status;
            if (location != null)
            {
                context.Response.Headers.Location = location;
            }
            if (reply != null)
            {
                context.Response.ContentType = "text/xml; charset=utf-8";
                await context.Response.WriteAsync("<?xml version=\"1.0\"?>\n" + reply);
            }
        }

        (int, XElement?, string?) Route(string method, string[] segments, IQueryCollection query, Dictionary<string, string> form)
        {
            if (segments.Length == 2 && segments[0].Equals("system", StringComparison.OrdinalIgnoreCase) && segments[1].Equals("status", StringComparison.OrdinalIgnoreCase) && HttpMethods.IsGet(method))
            {
                var status = new XElement(_systemStatus);
                status.SetElementValue("uptimeSeconds", (int)(DateTime.UtcNow - _loaded).TotalSeconds);
                status.SetElementValue("callLegsActive", _objects["callLegs"].Count);
                return (200, status, null);
            }
            var collection = Canonical(segments[0]);
            if (collection == null)
            {
                return (404, null, null);
            }
            // calls/{id}/callLegs, coSpaces/{id}/accessMethods: the child collection filtered on its parent.
            string? parentId = null;
            string? parentCollection = null;
            if (segments.Length >= 3 && Canonical(segments[2]) is string child && ParentField.ContainsKey(child))
            {
                if (Find(collection, segments[1]) == null) return (404, Failure(Singular(collection) + "DoesNotExist"), null);
                parentCollection = collection;
                parentId = segments[1];
                collection = child;
                segments = segments.Skip(2).ToArray();
            }
            else if (segments.Length == 4 && collection == "calls" && segments[2].Equals("participants", StringComparison.OrdinalIgnoreCase) && segments[3] == "*" && HttpMethods.IsPut(method))
            {
                if (Find("calls", segments[1]) == null) return (404, Failure("callDoesNotExist"), null);
                foreach (var leg in _objects["callLegs"].Where(l => l.Element("call")?.Value == segments[1]))
                {
                    SetFields(leg, form);
                }
                return (200, null, null);
            }
            else if (segments.Length == 3 && collection == "coSpaces" && segments[2].Equals("messages", StringComparison.OrdinalIgnoreCase) && HttpMethods.IsPost(method))
            {
                return Find("coSpaces", segments[1]) == null ? (404, Failure("coSpaceDoesNotExist"), null) : (200, null, null);
            }
            if (segments.Length == 1)
            {
                if (HttpMethods.IsGet(method))
                {
                    return (200, List(collection, query, parentId), null);
                }
                if (HttpMethods.IsPost(method))
                {
                    return Create(collection, form, parentCollection, parentId);
                }
                return (405, null, null);
            }
            if (segments.Length != 2)
            {
                return (404, null, null);
            }
            var element = Find(collection, segments[1]);
            if (element == null)
            {
                return (404, Failure(Singular(collection) + "DoesNotExist"), null);
            }
            if (HttpMethods.IsGet(method))
            {
                return (200, Show(collection, element), null);
            }
            if (HttpMethods.IsPut(method))
            {
                SetFields(element, form);
                return (200, null, null);
            }
            if (HttpMethods.IsDelete(method))
            {
                _objects[collection].Remove(element);
                if (collection == "calls")
                {
                    _objects["callLegs"].RemoveAll(l => l.Element("call")?.Value == segments[1]);
                }
                return (200, null, null);
            }
            return (405, null, null);
        }

        XElement? Find(string collection, string id) => _objects[collection].FirstOrDefault(o => o.Attribute("id")?.Value == id);

        static XElement Failure(string reason) => new("failureDetails", new XElement(reason));

        XElement List(string collection, IQueryCollection query, string? parentId)
        {
            IEnumerable<XElement> objects = _objects[collection];
            if (parentId != null)
            {
                objects = objects.Where(o => o.Element(ParentField[collection])?.Value == parentId);
            }
            var filter = query["filter"].ToString();
            if (filter != "")
            {
                objects = objects.Where(o => new[] { "name", "uri", "callId", "remoteParty" }.Any(f => o.Element(f)?.Value.Contains(filter, StringComparison.OrdinalIgnoreCase) == true));
            }
            var all = objects.ToList();
            int offset = int.TryParse(query["offset"], out var f) ? f : 0;
            int limit = int.TryParse(query["limit"], out var l) ? l : 10;
            return new XElement(collection, new XAttribute("total", all.Count), all.Skip(offset).Take(limit).Select(o => Show(collection, o)));
        }

        /// <summary>A call counts its legs and its seconds; a call leg its seconds.</summary>
        XElement Show(string collection, XElement element)
        {
            var copy = new XElement(element);
            int seconds = (int)(DateTime.UtcNow - _started[element]).TotalSeconds;
            if (collection == "calls")
            {
                copy.SetElementValue("numCallLegs", _objects["callLegs"].Count(l => l.Element("call")?.Value == element.Attribute("id")!.Value));
                copy.SetElementValue("durationSeconds", seconds);
            }
            else if (collection == "callLegs")
            {
                copy.Element("status")?.SetElementValue("durationSeconds", seconds);
            }
            return copy;
        }

        (int, XElement?, string?) Create(string collection, Dictionary<string, string> form, string? parentCollection, string? parentId)
        {
            var id = Guid.NewGuid().ToString();
            var element = new XElement(Singular(collection), new XAttribute("id", id));
            if (parentId != null)
            {
                element.Add(new XElement(ParentField[collection], parentId));
            }
            switch (collection)
            {
                case "calls":
                {
                    var coSpace = form.TryGetValue("coSpace", out var coSpaceId) ? Find("coSpaces", coSpaceId) : null;
                    if (coSpace == null) return (400, Failure("coSpaceDoesNotExist"), null);
                    element.Add(new XElement("coSpace", coSpaceId), new XElement("name", form.GetValueOrDefault("name") ?? coSpace.Element("name")?.Value),
                        new XElement("callCorrelator", Guid.NewGuid().ToString()), new XElement("locked", "false"));
                    break;
                }
                case "callLegs":
                {
                    if (parentId == null || !form.TryGetValue("remoteParty", out var remoteParty)) return (400, Failure("parameterError"), null);
                    // A new call leg is stored as connected at once in this stub, so nothing is
                    // ever dialled and it never fails. A real Cisco Meeting Server places an
                    // outgoing call, and the leg passes through connecting states before it is
                    // connected.
                    element.Add(new XElement("name", remoteParty), new XElement("remoteParty", remoteParty), new XElement("direction", "outgoing"),
                        new XElement("localAddress", ""), new XElement("subType", "sip"),
                        new XElement("configuration", MuteFields.Select(m => new XElement(m, "false"))),
                        new XElement("status", new XElement("state", "connected"), new XElement("layout", ""), new XElement("groupId", Guid.NewGuid().ToString())));
                    break;
                }
            }
            SetFields(element, form.Where(f => f.Key != "coSpace" && f.Key != "remoteParty").ToDictionary(f => f.Key, f => f.Value));
            Add(collection, element);
            // A call leg made under calls/{id}/callLegs is answered as /api/v1/callLegs/{leg}, an access method under its coSpace.
            var parentPath = parentId == null || collection == "callLegs" ? "" : $"{parentCollection}/{parentId}/";
            return (200, null, $"{Prefix}{parentPath}{collection}/{id}");
        }

        /// <summary>Form fields become child elements; a call leg's mutes sit in its configuration, its layout in its status.</summary>
        static void SetFields(XElement element, Dictionary<string, string> form)
        {
            foreach (var (key, value) in form)
            {
                var target = element.Name.LocalName == "callLeg" && MuteFields.Contains(key) ? element.Element("configuration")
                    : element.Name.LocalName == "callLeg" && key == "layout" ? element.Element("status")
                    : element;
                (target ?? element).SetElementValue(key, value);
            }
        }
    }
}
