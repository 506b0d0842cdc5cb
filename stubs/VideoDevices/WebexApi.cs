// Stand-in of video devices and bridges (see Program.cs): the Webex cloud API under /v1/ as 004 WebexCommands and
// WebexAccessTokenProvider call it: access_token (refresh-token grant), devices, deviceConfigurations (GET, PATCH),
// xapi/status and xapi/command. The devices are the Cisco devices of the seed that carry a "webex" block; their
// xAPI runs on the same trees as their HTTP xAPI.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace VideoDevices
{
    public class WebexApi
    {
        public int Port { get; set; }
        public string ClientId { get; set; } = "";
        public string ClientSecret { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        /// <summary>
        /// Issued tokens are accepted for as long as the process runs, whatever expires_in says,
        /// whereas Webex stops accepting an access token once it has expired.
        /// </summary>
        readonly HashSet<string> _accessTokens = new();

        public static WebexApi FromSeed(JsonObject seed) => new()
        {
            Port = seed["port"]?.GetValue<int>() ?? 0,
            ClientId = seed["clientId"]?.ToString() ?? "",
            ClientSecret = seed["clientSecret"]?.ToString() ?? "",
            RefreshToken = seed["refreshToken"]?.ToString() ?? "",
        };

        public async Task Handle(HttpContext context, State state)
        {
            var request = context.Request;
            string path = request.Path.Value ?? "";
            if (HttpMethods.IsPost(request.Method) && path == "/v1/access_token")
            {
                await AccessToken(context);
                return;
            }
            var bearer = request.Headers.Authorization.ToString();
            bool known;
            lock (_accessTokens)
            {
                known = bearer.StartsWith("Bearer ") && _accessTokens.Contains(bearer[7..]);
            }
            if (!known)
            {
                await Json(context, 401, new JsonObject { ["message"] = "The request requires a valid access token set in the Authorization request header." });
                return;
            }
            var devices = state.Devices.Where(d => d.Webex != null).ToList();
            CiscoDevice? ByWebexId(string? id) => devices.FirstOrDefault(d => d.Webex!["id"]?.ToString() == id);

            if (HttpMethods.IsGet(request.Method) && path == "/v1/devices")
            {
                int start = int.TryParse(request.Query["start"], out var s) ? s : 0;
                int max = int.TryParse(request.Query["max"], out var m) ? m : 100;
                var type = request.Query["type"].ToString();
                var items = devices.Select(d => d.Webex!).Where(w => type == "" || w["type"]?.ToString() == type)
                    .Skip(start).Take(max).Select(w => w.DeepClone()).ToArray();
                await Json(context, 200, new JsonObject { ["items"] = new JsonArray(items) });
                return;
            }
            if (HttpMethods.IsGet(request.Method) && path.StartsWith("/v1/devices/"))
            {
                var device = ByWebexId(path["/v1/devices/".Length..]);
                await (device == null ? NotFound(context) : Json(context, 200, device.Webex!.DeepClone()));
                return;
            }
            var target = ByWebexId(request.Query["deviceId"]);
            if (path == "/v1/deviceConfigurations" && target != null && HttpMethods.IsGet(request.Method))
            {
                var key = request.Query["key"].ToString();
                var items = new JsonObject();
                lock (target)
                {
                    foreach (var (name, value) in Leaves(target.Configuration, ""))
                    {
                        if (key == "" || name.Equals(key, StringComparison.OrdinalIgnoreCase) || (key.EndsWith('*') && name.StartsWith(key.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)))
                        {
                            // Every item reports "configured" as its only source, with no default
                            // value, value space or editability, all of which the Webex API gives
                            // for each key.
                            items[name] = new JsonObject { ["value"] = value, ["source"] = "configured", ["sources"] = new JsonObject { ["configured"] = new JsonObject { ["value"] = value } } };
                        }
                    }
                }
                await Json(context, 200, new JsonObject { ["deviceId"] = target.Webex!["id"]?.ToString(), ["items"] = items });
                return;
            }
            if (path == "/v1/deviceConfigurations" && target != null && HttpMethods.IsPatch(request.Method))
            {
                var body = await JsonNode.ParseAsync(request.Body);
                var operations = body is JsonArray array ? array.ToList() : new List<JsonNode?> { body };
                lock (target)
                {
                    foreach (var operation in operations)
                    {
                        // "HttpFeedback.TlsVerify/sources/configured/value" sets Configuration/HttpFeedback/TlsVerify.
                        var name = operation?["path"]?.ToString().Split('/')[0] ?? "";
                        // The operation's op is ignored and its value is always written, whereas
                        // the Webex API also accepts remove, which clears a configured value
                        // instead.
                        var element = name.Split('.').Reverse().Aggregate((XElement?)null, (inner, part) => new XElement(part, inner == null ? operation?["value"]?.ToString() : inner));
                        Tree.Merge(target.Configuration, new XElement("Configuration", element));
                    }
                }
                await Json(context, 200, new JsonObject { ["deviceId"] = target.Webex!["id"]?.ToString() });
                return;
            }
            if (path == "/v1/xapi/status" && target != null && HttpMethods.IsGet(request.Method))
            {
                var name = request.Query["name"].ToString();
                JsonNode? result;
                lock (target)
                {
                    var selected = Tree.Select(target.Status, name.Split('.'));
                    result = selected == null ? new JsonObject() : Tree.ToJson(selected) as JsonObject ?? new JsonObject();
                }
                await Json(context, 200, new JsonObject { ["deviceId"] = target.Webex!["id"]?.ToString(), ["result"] = result });
                return;
            }
            if (path.StartsWith("/v1/xapi/command/") && HttpMethods.IsPost(request.Method))
            {
                await Command(context, path["/v1/xapi/command/".Length..], ByWebexId);
                return;
            }
            await NotFound(context);
        }

        async Task AccessToken(HttpContext context)
        {
            var form = await context.Request.ReadFormAsync();
            if (form["grant_type"] != "refresh_token" || form["client_id"] != ClientId || form["client_secret"] != ClientSecret || form["refresh_token"] != RefreshToken)
            {
                await Json(context, 400, new JsonObject { ["message"] = "Invalid refresh token, client id or client secret." });
                return;
            }
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            lock (_accessTokens)
            {
                _accessTokens.Add(token);
            }
            await Json(context, 200, new JsonObject
            {
                ["access_token"] = token, ["expires_in"] = 1209599, ["refresh_token"] = RefreshToken,
                ["refresh_token_expires_in"] = 7775999, ["token_type"] = "Bearer",
            });
        }

        /// <summary>
        /// "Bookings.Put", "macros.macro.save", ...: the same commands as putxml, with Arguments (and the body-carrying
        /// Content, and CallId beside deviceId) as the command's arguments.
        /// </summary>
        static async Task Command(HttpContext context, string name, Func<string?, CiscoDevice?> byWebexId)
        {
            var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject ?? new JsonObject();
            var device = byWebexId(body["deviceId"]?.ToString());
            if (device == null)
            {
                await NotFound(context);
                return;
            }
            var args = Tree.FromJson("Arguments", body["Arguments"]);
            foreach (var (key, value) in body.Where(p => p.Key is not ("deviceId" or "Arguments" or "Content")))
            {
                args.Add(Tree.FromJson(key, value));
            }
            var path = name.Split('.').ToList();
            if (body["Content"] is JsonObject content && content["AgendaSource"] is JsonArray agenda)
            {
                args.Add(new XElement("body", new JsonObject { ["bookings"] = agenda.DeepClone() }.ToJsonString()));
            }
            else if (body["Content"] is JsonValue text)
            {
                args.Add(new XElement("body", text.ToString()));
            }
            XElement result;
            List<(XElement, string, string, string)> feedback;
            lock (device)
            {
                result = device.Run(path, args);
                feedback = device.TakeFeedback();
            }
            CiscoXapi.Send(device, feedback);
            if (result.Attribute("status")?.Value != "OK")
            {
                await Json(context, 400, new JsonObject { ["message"] = "Command Failed: " + Tree.Child(result, "Reason")?.Value });
                return;
            }
            result.Attribute("status")!.Remove();
            await Json(context, 200, new JsonObject
            {
                ["deviceId"] = body["deviceId"]?.ToString(), ["arguments"] = body["Arguments"]?.DeepClone(),
                ["result"] = result.HasElements ? Tree.ToJson(result) : new JsonObject(),
            });
        }

        static IEnumerable<(string Name, string Value)> Leaves(XElement element, string prefix)
        {
            foreach (var child in element.Elements())
            {
                var name = prefix + child.Name.LocalName + (child.Attribute("item") is XAttribute item ? "[" + item.Value + "]" : "");
                if (child.HasElements)
                {
                    foreach (var leaf in Leaves(child, name + ".")) yield return leaf;
                }
                else
                {
                    yield return (name, child.Value);
                }
            }
        }

        static Task NotFound(HttpContext context) => Json(context, 404, new JsonObject { ["message"] = "The requested resource could not be found." });

        public static Task Json(HttpContext context, int status, JsonNode body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            return context.Response.WriteAsync(body.ToJsonString());
        }
    }
}
