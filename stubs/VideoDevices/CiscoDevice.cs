// Stand-in of video devices and bridges (see Program.cs): one Cisco video endpoint, its status and configuration
// trees, its bookings, macros and UI panels, and the xAPI commands that DorviLia sends to it (through putxml or
// through the Webex API's xapi/command). The HTTP feedback registered on it is sent: a status change or event that
// one of a slot's expressions matches is posted to the slot's URL, which is marked Failed when that post fails.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace VideoDevices
{
    public class CiscoDevice
    {
        public const string TandbergNamespace = "http://www.tandberg.com/XML/CUIL/2.0";

        public string Id { get; set; } = "";
        public int Port { get; set; }
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        /// <summary>TC software: documents carry the tandberg namespace, and feedback registration answers FeedbackRegisterResult.</summary>
        public bool Tc { get; set; }
        public XElement Status { get; set; } = new("Status");
        public XElement Configuration { get; set; } = new("Configuration");
        public List<XElement> Bookings { get; } = new();
        public List<(string Name, string Content, bool Active)> Macros { get; } = new();
        public List<string> Panels { get; } = new();
        /// <summary>The device as the Webex API lists it (id, displayName, workspaceId, ip, ...); null when it is not cloud-registered.</summary>
        public JsonObject? Webex { get; set; }
        /// <summary>Status and Event fragments of the changes since the last TakeFeedback.</summary>
        readonly List<XElement> _changes = new();

        public static CiscoDevice FromSeed(JsonObject seed)
        {
            var device = new CiscoDevice
            {
                Id = seed["id"]?.ToString() ?? "",
                Port = seed["port"]?.GetValue<int>() ?? 0,
                Username = seed["username"]?.ToString() ?? "",
                Password = seed["password"]?.ToString() ?? "",
                Tc = seed["tc"]?.GetValue<bool>() ?? false,
                Status = Tree.FromJson("Status", seed["status"]),
                Configuration = Tree.FromJson("Configuration", seed["configuration"]),
                Webex = seed["webex"]?.DeepClone() as JsonObject,
            };
            foreach (var booking in seed["bookings"] as JsonArray ?? new JsonArray())
            {
                device.Bookings.Add(Tree.FromJson("Booking", booking));
            }
            foreach (var macro in seed["macros"] as JsonArray ?? new JsonArray())
            {
                device.Macros.Add((macro!["name"]!.ToString(), macro["content"]?.ToString() ?? "", macro["active"]?.GetValue<bool>() ?? false));
            }
            foreach (var panel in seed["panels"] as JsonArray ?? new JsonArray())
            {
                device.Panels.Add(panel!.ToString());
            }
            return device;
        }

        public XElement Document(XElement tree) => Tc ? Tree.InNamespace(tree, TandbergNamespace) : new XElement(tree);

        /// <summary>
        /// Runs a putxml Command document. An element that says command="True", that has no children, or whose children
        /// are leaves with some text (its arguments) is one command, named by its path; siblings are run in order
        /// (Macro Save then Activate). An empty leaf child is itself the command (Microphones Mute, Runtime Restart).
        /// </summary>
        public XElement RunCommandDocument(XElement command)
        {
            var reply = new XElement("Command");
            foreach (var child in Tree.Bare(command).Elements())
            {
                Collect(child, new List<string>(), reply);
            }
            return reply;
        }

        void Collect(XElement element, List<string> path, XElement reply)
        {
            var here = new List<string>(path) { element.Name.LocalName };
            if (element.Attribute("command")?.Value == "True" || !element.HasElements
                || (element.Elements().All(e => !e.HasElements) && element.Elements().Any(e => e.Value != "")))
            {
                reply.Add(Run(here, element));
                return;
            }
            foreach (var child in element.Elements())
            {
                Collect(child, here, reply);
            }
        }

        static string Arg(XElement args, string name) => Tree.Child(args, name)?.Value ?? "";

        /// <summary>Runs one command; the answer is an element named after the last two path parts plus "Result".</summary>
        public XElement Run(List<string> path, XElement args)
        {
            // Only the commands in this switch are known: any other path answers an Error named
            // Result with the reason Unknown command, where a real endpoint implements its whole
            // xAPI command set.
            string key = string.Join(" ", path).ToLowerInvariant();
            string resultName = string.Concat(path.Skip(Math.Max(0, path.Count - 2))) + "Result";
            var result = new XElement(resultName, new XAttribute("status", "OK"));
            switch (key)
            {
                // The new call goes straight to Connected, with none of the Dialling or Connecting
                // states that a real endpoint reports on the way.
                case "dial":
                {
                    var calls = Tree.Children(Status, "Call").ToList();
                    int callId = calls.Select(c => int.Parse(c.Attribute("item")!.Value)).DefaultIfEmpty(0).Max() + 1;
                    var number = Arg(args, "Number");
                    Status.Add(new XElement("Call", new XAttribute("item", callId),
                        new XElement("CallbackNumber", number),
                        new XElement("RemoteNumber", number),
                        new XElement("Direction", "Outgoing"),
                        new XElement("Protocol", Arg(args, "Protocol") is { Length: > 0 } p ? p : "Sip"),
                        new XElement("Status", "Connected")));
                    _changes.Add(new XElement("Status", new XElement(Tree.Children(Status, "Call").Last())));
                    result.Add(new XElement("CallId", callId), new XElement("ConferenceId", callId));
                    break;
                }
                case "call disconnect":
                {
                    var callId = Arg(args, "CallId");
                    var call = Tree.Children(Status, "Call").FirstOrDefault(c => callId == "" || c.Attribute("item")?.Value == callId);
                    if (call == null) return Error(resultName, "No active call(s) found");
                    call.Remove();
                    _changes.Add(new XElement("Event", new XElement("CallDisconnect",
                        new XElement("CauseValue", 1), new XElement("CauseType", "LocalDisconnect"), new XElement("OrigCallDirection", "outgoing"),
                        new XElement("RemoteURI", Tree.Child(call, "CallbackNumber")?.Value), new XElement("CallId", call.Attribute("item")!.Value))));
                    _changes.Add(new XElement("Status", new XElement("Call", new XAttribute("item", call.Attribute("item")!.Value), new XAttribute("ghost", "True"))));
                    break;
                }
                case "audio microphones mute":
                case "audio microphones unmute":
                {
                    var mute = XElement.Parse($"<Status><Audio><Microphones><Mute>{(path[^1].Equals("Mute", StringComparison.OrdinalIgnoreCase) ? "On" : "Off")}</Mute></Microphones></Audio></Status>");
                    Tree.Merge(Status, mute);
                    _changes.Add(mute);
                    break;
                }
                // Any non-empty FeedbackSlot is accepted here, while a real endpoint has only
                // slots 1 to 4. A new registration replaces the slot's earlier one.
                case "httpfeedback register":
                {
                    if (Tc) result.Name = "FeedbackRegisterResult";
                    var slot = Arg(args, "FeedbackSlot");
                    var url = Arg(args, "ServerUrl");
                    if (slot == "" || url == "") return Error(result.Name.LocalName, "FeedbackSlot and ServerUrl are required");
                    Tree.Children(Status, "HttpFeedback").Where(f => f.Attribute("item")?.Value == slot).Remove();
                    Status.Add(new XElement("HttpFeedback", new XAttribute("item", slot),
                        Tree.Children(args, "Expression").Select((e, i) => new XElement("Expression", new XAttribute("item", i + 1), e.Value)),
                        new XElement("Format", Arg(args, "Format") is { Length: > 0 } f ? f : "XML"),
                        new XElement("Status", "OK"),
                        new XElement("URL", url)));
                    break;
                }
                case "httpfeedback deregister":
                {
                    // The slot stays, empty, as a device lists all of its slots.
                    var slot = Arg(args, "FeedbackSlot");
                    foreach (var feedback in Tree.Children(Status, "HttpFeedback").Where(f => f.Attribute("item")?.Value == slot))
                    {
                        feedback.ReplaceNodes(new XElement("Format", "XML"), new XElement("Status", "OK"), new XElement("URL", ""));
                    }
                    break;
                }
                case "bookings list":
                    result.Add(Bookings.Select((b, i) => new XElement(b.Name, new XAttribute("item", i + 1), b.Elements())));
                    result.Add(new XElement("ResultInfo", new XElement("TotalRows", Bookings.Count)));
                    break;
                case "bookings clear":
                    Bookings.Clear();
                    break;
                case "bookings put":
                {
                    var put = JsonNode.Parse(Arg(args, "body"))?["bookings"] as JsonArray ?? new JsonArray();
                    Bookings.Clear();
                    Bookings.AddRange(put.Select(b => BookingFromPut(b!)));
                    result.Add(new XElement("Added", Bookings.Count));
                    break;
                }
                case "macros macro save":
                {
                    var name = Arg(args, "Name");
                    if (name == "") return Error(resultName, "Name is required");
                    int existing = Macros.FindIndex(m => m.Name == name);
                    if (existing >= 0 && Arg(args, "Overwrite") == "False") return Error(resultName, "Macro already exists");
                    if (existing >= 0) Macros[existing] = (name, Arg(args, "body"), Macros[existing].Active);
                    else Macros.Add((name, Arg(args, "body"), false));
                    break;
                }
                case "macros macro activate":
                case "macros macro deactivate":
                case "macros macro remove":
                {
                    var name = Arg(args, "Name");
                    int index = Macros.FindIndex(m => m.Name == name);
                    if (index < 0) return Error(resultName, "No such macro");
                    if (key.EndsWith("remove")) Macros.RemoveAt(index);
                    else Macros[index] = (name, Macros[index].Content, key.EndsWith(" activate"));
                    break;
                }
                case "macros macro get":
                {
                    bool content = Arg(args, "Content") == "True" || Arg(args, "IncludeContent") == "True";
                    var name = Arg(args, "Name");
                    result.Add(Macros.Where(m => name == "" || m.Name == name).Select((m, i) => new XElement("Macro", new XAttribute("item", i + 1),
                        new XElement("Name", m.Name), new XElement("Active", m.Active ? "True" : "False"),
                        content ? new XElement("Content", m.Content) : null)));
                    break;
                }
                // Accepted with no effect: the macros and their active flags stay as they are.
                case "macros runtime restart":
                    break;
                case "userinterface extensions panel remove":
                    if (!Panels.Remove(Arg(args, "PanelId"))) return Error(resultName, "No such panel");
                    break;
                default:
                    return Error("Result", "Unknown command");
            }
            return result;
        }

        /// <summary>
        /// The feedback due for the changes made since the last call: for each change and each slot with an expression
        /// that matches it, the document to post (Identification plus the change, XML or, for Format JSON, JSON).
        /// </summary>
        public List<(XElement Slot, string Url, string Body, string ContentType)> TakeFeedback()
        {
            // Only the changes that Run records reach _changes: dial, call disconnect and
            // microphone mute and unmute. A Configuration put or any other edit of Status
            // therefore posts nothing, unlike a real endpoint, which sends feedback for any change
            // that a registered expression matches.
            var sends = new List<(XElement, string, string, string)>();
            foreach (var change in _changes)
            {
                foreach (var slot in Tree.Children(Status, "HttpFeedback"))
                {
                    var url = Tree.Child(slot, "URL")?.Value;
                    if (string.IsNullOrEmpty(url) || !Tree.Children(slot, "Expression").Any(e => Matches(e.Value, change)))
                    {
                        continue;
                    }
                    var document = new XElement(change.Name, Identification(), change.Elements());
                    bool json = Tree.Child(slot, "Format")?.Value == "JSON";
                    sends.Add((slot, url, json ? new JsonObject { [document.Name.LocalName] = Tree.ToJson(document) }.ToJsonString() : "<?xml version=\"1.0\"?>\n" + Document(document),
                        json ? "application/json" : "text/xml"));
                }
            }
            _changes.Clear();
            return sends;
        }

        /// <summary>An expression such as /Status/Audio/Microphones/Mute or /Status/Call[Status='Connected'] matches a change that holds its path.</summary>
        static bool Matches(string expression, XElement change)
        {
            // Only plain path steps, each with at most one [Child='value'] filter, are understood
            // here, not the XPath expressions that a real endpoint accepts.
            var segments = expression.Trim('/').Split('/');
            if (!segments[0].Equals(change.Name.LocalName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            IEnumerable<XElement> current = new[] { change };
            foreach (var segment in segments.Skip(1))
            {
                var m = Regex.Match(segment, @"^([^\[]+)(?:\[(\w+)='([^']*)'\])?$");
                current = current.SelectMany(e => Tree.Children(e, m.Groups[1].Value))
                    .Where(e => !m.Groups[2].Success || Tree.Child(e, m.Groups[2].Value)?.Value == m.Groups[3].Value).ToList();
                if (!current.Any())
                {
                    return false;
                }
            }
            return true;
        }

        XElement Identification()
        {
            string At(params string[] path) => path.Aggregate((XElement?)Status, (e, name) => e == null ? null : Tree.Child(e, name))?.Value ?? "";
            return new XElement("Identification",
                new XElement("SystemName", At("UserInterface", "ContactInfo", "Name") is { Length: > 0 } name ? name : At("SystemUnit", "ContactName")),
                new XElement("IPAddress", At("Network", "IPv4", "Address")),
                new XElement("IPAddressV6", At("Network", "IPv6", "Address")),
                new XElement("ProductID", At("SystemUnit", "ProductId")),
                new XElement("SWVersion", At("SystemUnit", "Software", "Version")),
                new XElement("SerialNumber", At("SystemUnit", "Hardware", "Module", "SerialNumber")));
        }

        static XElement Error(string name, string reason) =>
            new XElement(name, new XAttribute("status", "Error"), new XElement("Reason", reason));

        /// <summary>A booking from Bookings Put (the JSON form that putxml and the Webex API carry) in the form Bookings List answers.</summary>
        static XElement BookingFromPut(JsonNode b)
        {
            var start = b["Time"]?["StartTime"]?.ToString() ?? "";
            int duration = b["Time"]?["Duration"]?.GetValue<int>() ?? 0;
            var end = DateTime.TryParse(start, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var s)
                ? s.AddMinutes(duration).ToString("yyyy-MM-ddTHH:mm:ssZ") : "";
            var organizer = b["Organizer"]?["Name"]?.ToString() ?? "";
            int space = organizer.IndexOf(' ');
            return new XElement("Booking",
                new XElement("Id", b["Id"]?.ToString()),
                new XElement("Title", b["Title"]?.ToString()),
                new XElement("Privacy", b["Privacy"]?.ToString()),
                new XElement("Organizer",
                    new XElement("FirstName", space < 0 ? organizer : organizer[..space]),
                    new XElement("LastName", space < 0 ? "" : organizer[(space + 1)..]),
                    new XElement("Email", b["Organizer"]?["Email"]?.ToString())),
                new XElement("Time",
                    new XElement("StartTime", start),
                    new XElement("StartTimeBuffer", b["Time"]?["StartTimeBuffer"]?.ToString()),
                    new XElement("EndTime", end),
                    new XElement("EndTimeBuffer", b["Time"]?["EndTimeBuffer"]?.ToString())),
                new XElement("MeetingPlatform", b["MeetingPlatform"]?.ToString()),
                new XElement("DialInfo", new XElement("Calls", new XElement("Call",
                    new XElement("Number", b["Number"]?.ToString()),
                    new XElement("Protocol", b["Protocol"]?.ToString())))));
        }
    }
}
