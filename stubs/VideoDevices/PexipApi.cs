// Stand-in of video devices and bridges (see Program.cs): the Pexip Infinity management API under /api/admin/ as
// 015 BridgePexip, 019 BridgePexip and 029 PexipIntegrationManager call it, behind basic auth. Collections
// (configuration/v1/conference, conference_alias, system_location, licence, status/v1/conference, participant,
// worker_vm, system_location, history/v1/participant, ...) are lists of JSON objects seeded from the file, listed
// with Pexip's meta/objects paging and field filters (name, name__contains, alias, conference, ...). POST creates,
// PATCH updates and DELETE removes. The commands dial, disconnect, mute, unmute, lock and unlock change the status
// collections: a dialled participant joins the conference's status entry, a disconnected one moves to history.
using System.Text.Json.Nodes;

namespace VideoDevices
{
    public class PexipApi
    {
        const string Prefix = "/api/admin/";
        public int Port { get; set; }
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        readonly Dictionary<string, List<JsonObject>> _collections = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, int> _nextId = new(StringComparer.OrdinalIgnoreCase);

        public static PexipApi FromSeed(JsonObject seed)
        {
            var api = new PexipApi
            {
                Port = seed["port"]?.GetValue<int>() ?? 0,
                Username = seed["username"]?.ToString() ?? "",
                Password = seed["password"]?.ToString() ?? "",
            };
            foreach (var (key, objects) in seed["collections"] as JsonObject ?? new JsonObject())
            {
                foreach (var obj in objects as JsonArray ?? new JsonArray())
                {
                    api.Add(key.Trim('/'), (JsonObject)obj!.DeepClone());
                }
            }
            return api;
        }

        List<JsonObject> Collection(string key)
        {
            if (!_collections.TryGetValue(key, out var list))
            {
                _collections[key] = list = new List<JsonObject>();
            }
            return list;
        }

        /// <summary>Configuration objects get their collection's next number as id, status and history objects a uuid.</summary>
        JsonObject Add(string key, JsonObject obj)
        {
            int next = _nextId.GetValueOrDefault(key, 1);
            if (obj["id"] == null)
            {
                obj["id"] = key.StartsWith("configuration/") ? JsonValue.Create(next) : JsonValue.Create(Guid.NewGuid().ToString());
            }
            _nextId[key] = obj["id"] is JsonValue v && v.TryGetValue<int>(out var n) ? Math.Max(next, n + 1) : next;
            obj["resource_uri"] = $"{Prefix}{key}/{obj["id"]}/";
            Collection(key).Add(obj);
            return obj;
        }

        public async Task Handle(HttpContext context)
        {
            var request = context.Request;
            if (!CiscoXapi.Authorized(request, Username, Password))
            {
                context.Response.StatusCode = 401;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"pexip\"";
                return;
            }
            // "host/" + "/api/..." (a resource_uri appended to a host) reaches the API as it would behind its web server.
            string path = System.Text.RegularExpressions.Regex.Replace(request.Path.Value ?? "", "/{2,}", "/");
            if (!path.StartsWith(Prefix))
            {
                context.Response.StatusCode = 404;
                return;
            }
            var parts = path[Prefix.Length..].Trim('/');
            JsonNode? body = null;
            if (request.ContentLength > 0 || request.Headers.TransferEncoding.Count > 0)
            {
                body = await JsonNode.ParseAsync(request.Body);
            }
            int status;
            JsonNode? reply;
            string? location = null;
            lock (this)
            {
                (status, reply, location) = Route(request, parts, body as JsonObject ?? new JsonObject());
            }
            if (location != null)
            {
                context.Response.Headers.Location = $"{request.Scheme}://{request.Host}{location}";
            }
            if (reply == null)
            {
                context.Response.StatusCode = status;
                return;
            }
            await WebexApi.Json(context, status, reply);
        }

        (int, JsonNode?, string?) Route(HttpRequest request, string parts, JsonObject body)
        {
            if (parts.StartsWith("command/v1/") && HttpMethods.IsPost(request.Method))
            {
                return Command(parts["command/v1/".Length..], body);
            }
            if (_collections.ContainsKey(parts) || parts.Count(c => c == '/') == 2 || parts.EndsWith("/media_stream"))
            {
                if (HttpMethods.IsGet(request.Method))
                {
                    return (200, List(parts, request.Query), null);
                }
                if (HttpMethods.IsPost(request.Method) && parts.StartsWith("configuration/"))
                {
                    var created = Add(parts, (JsonObject)body.DeepClone());
                    return (201, null, created["resource_uri"]!.ToString());
                }
                return (405, null, null);
            }
            int slash = parts.LastIndexOf('/');
            var key = slash < 0 ? parts : parts[..slash];
            var id = slash < 0 ? "" : parts[(slash + 1)..];
            var obj = Collection(key).FirstOrDefault(o => o["id"]?.ToString() == id);
            if (obj == null)
            {
                return (404, null, null);
            }
            if (HttpMethods.IsGet(request.Method))
            {
                return (200, obj.DeepClone(), null);
            }
            if (HttpMethods.IsDelete(request.Method))
            {
                Collection(key).Remove(obj);
                return (204, null, null);
            }
            if (HttpMethods.IsPatch(request.Method) || HttpMethods.IsPut(request.Method))
            {
                foreach (var (field, value) in body)
                {
                    obj[field] = value?.DeepClone();
                }
                return (202, null, null);
            }
            return (405, null, null);
        }

        JsonObject List(string key, IQueryCollection query)
        {
            IEnumerable<JsonObject> objects = Collection(key);
            foreach (var (field, values) in query.Where(q => q.Key is not ("limit" or "offset" or "format")))
            {
                var wanted = values.ToString();
                objects = field.EndsWith("__contains")
                    ? objects.Where(o => o[field[..^"__contains".Length]]?.ToString().Contains(wanted, StringComparison.OrdinalIgnoreCase) == true)
                    : objects.Where(o => Matches(o, field, wanted));
            }
            var all = objects.ToList();
            int limit = int.TryParse(query["limit"], out var l) ? l : 20;
            int offset = int.TryParse(query["offset"], out var f) ? f : 0;
            var filters = string.Concat(query.Where(q => q.Key is not ("limit" or "offset")).Select(q => $"&{q.Key}={Uri.EscapeDataString(q.Value.ToString())}"));
            return new JsonObject
            {
                ["meta"] = new JsonObject
                {
                    ["limit"] = limit, ["offset"] = offset, ["total_count"] = all.Count,
                    ["next"] = offset + limit < all.Count ? $"{Prefix}{key}/?limit={limit}&offset={offset + limit}{filters}" : null,
                    ["previous"] = offset > 0 ? $"{Prefix}{key}/?limit={limit}&offset={Math.Max(0, offset - limit)}{filters}" : null,
                },
                ["objects"] = new JsonArray(all.Skip(offset).Take(limit).Select(o => o.DeepClone()).ToArray()),
            };
        }

        /// <summary>A field equals the value; for a list of aliases, one of them does.</summary>
        static bool Matches(JsonObject obj, string field, string wanted) => obj[field] switch
        {
            JsonArray array => array.Any(a => (a is JsonObject ao ? ao["alias"]?.ToString() : a?.ToString()) == wanted),
            JsonNode node => node.ToString() == wanted,
            null => false,
        };

        (int, JsonNode?, string?) Command(string command, JsonObject body)
        {
            var participantId = (body["participant_id"] ?? body["participant_uuid"])?.ToString();
            var conferenceId = (body["conference_id"] ?? body["conference"])?.ToString();
            var participants = Collection("status/v1/participant");
            var conferences = Collection("status/v1/conference");
            JsonObject Success(JsonNode? data = null) => new() { ["status"] = "success", ["data"] = data };
            JsonObject Failure(string message) => new() { ["status"] = "failure", ["message"] = message };
            switch (command.Trim('/'))
            {
                case "participant/dial":
                {
                    var alias = body["conference_alias"]?.ToString();
                    var vmr = Collection("configuration/v1/conference").FirstOrDefault(c => Matches(c, "aliases", alias ?? "") || c["name"]?.ToString() == alias);
                    var aliasEntry = Collection("configuration/v1/conference_alias").FirstOrDefault(a => a["alias"]?.ToString() == alias);
                    vmr ??= Collection("configuration/v1/conference").FirstOrDefault(c => c["resource_uri"]?.ToString() == aliasEntry?["conference"]?.ToString());
                    if (vmr == null || body["destination"] == null)
                    {
                        return (400, Failure("Unknown conference alias or no destination"), null);
                    }
                    var name = vmr["name"]!.ToString();
                    if (!conferences.Any(c => c["name"]?.ToString() == name))
                    {
                        Add("status/v1/conference", new JsonObject
                        {
                            ["name"] = name, ["is_locked"] = false, ["is_started"] = true, ["guests_muted"] = false,
                            ["service_type"] = vmr["service_type"]?.ToString() ?? "conference", ["start_time"] = Now(), ["tag"] = vmr["tag"]?.ToString() ?? "",
                        });
                    }
                    // This stub places no call. The dialled participant is listed at once as
                    // connected with media, whatever the destination. Pexip Infinity instead
                    // places a real outbound call, which can still fail after the command returns.
                    var participant = Add("status/v1/participant", new JsonObject
                    {
                        ["conference"] = name, ["destination_alias"] = body["destination"]!.ToString(), ["source_alias"] = body["source"]?.ToString() ?? "",
                        ["display_name"] = body["source_display_name"]?.ToString() ?? body["destination"]!.ToString(),
                        ["participant_alias"] = body["destination"]!.ToString(), ["remote_address"] = "",
                        ["protocol"] = (body["protocol"]?.ToString() ?? "sip").ToUpperInvariant(), ["role"] = body["role"]?.ToString() ?? "guest",
                        ["call_direction"] = "out", ["service_type"] = "conference", ["is_muted"] = false, ["has_media"] = true,
                        ["system_location"] = body["system_location"]?.ToString() ?? "", ["connect_time"] = Now(),
                    });
                    var id = participant["id"]!.ToString();
                    return (202, Success(new JsonObject { ["participant_id"] = id, ["participant_ids"] = new JsonArray(id) }), null);
                }
                case "participant/disconnect":
                {
                    var participant = participants.FirstOrDefault(p => p["id"]?.ToString() == participantId);
                    if (participant == null) return (400, Failure("Participant not found"), null);
                    Disconnect(participant, "Call disconnected by API");
                    return (202, Success(), null);
                }
                case "participant/mute":
                case "participant/unmute":
                {
                    var participant = participants.FirstOrDefault(p => p["id"]?.ToString() == participantId);
                    if (participant == null) return (400, Failure("Participant not found"), null);
                    participant["is_muted"] = command.Trim('/') == "participant/mute";
                    return (202, Success(), null);
                }
                case "conference/disconnect":
                case "conference/lock":
                case "conference/unlock":
                {
                    var conference = conferences.FirstOrDefault(c => c["id"]?.ToString() == conferenceId);
                    if (conference == null) return (400, Failure("Conference not found"), null);
                    if (command.Trim('/') == "conference/disconnect")
                    {
                        foreach (var participant in participants.Where(p => p["conference"]?.ToString() == conference["name"]?.ToString()).ToList())
                        {
                            Disconnect(participant, "Conference disconnected by API");
                        }
                        conferences.Remove(conference);
                    }
                    else
                    {
                        conference["is_locked"] = command.Trim('/') == "conference/lock";
                    }
                    return (202, Success(), null);
                }
                default:
                    return (404, null, null);
            }
        }

        /// <summary>Moves a participant to history; a conference that has no one left ends.</summary>
        void Disconnect(JsonObject participant, string reason)
        {
            Collection("status/v1/participant").Remove(participant);
            var history = (JsonObject)participant.DeepClone();
            history["disconnect_time"] = Now();
            history["disconnect_reason"] = reason;
            history["resource_uri"] = $"{Prefix}history/v1/participant/{participant["id"]}/";
            Collection("history/v1/participant").Add(history);
            var name = participant["conference"]?.ToString();
            if (!Collection("status/v1/participant").Any(p => p["conference"]?.ToString() == name))
            {
                Collection("status/v1/conference").RemoveAll(c => c["name"]?.ToString() == name);
            }
        }

        static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.ffffff");
    }
}
