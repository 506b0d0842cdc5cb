// Stand-in of video devices and bridges (see Program.cs): the xAPI over HTTP of the Cisco endpoints, each on its own
// loopback port: status.xml, configuration.xml, getxml?location=, putxml (Configuration and Command documents) and
// bookingsputxml, behind the device's basic auth. putxml?id=X and bookingsputxml?id=X pick the device whose id is X
// (the code's emulation mode). The HTTP feedback that a change calls for is posted after the reply.
using System.Text;
using System.Xml.Linq;

namespace VideoDevices
{
    public static class CiscoXapi
    {
        public static async Task Handle(HttpContext context, CiscoDevice device, State state)
        {
            var request = context.Request;
            // A real endpoint has no id query. Here it moves the request to the matching device in
            // state before the credentials are checked, so that device's username and password are
            // the ones required.
            if (request.Query["id"].ToString() is { Length: > 0 } id)
            {
                device = state.Devices.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.OrdinalIgnoreCase))!;
                if (device == null)
                {
                    context.Response.StatusCode = 404;
                    return;
                }
            }
            // Only Basic credentials are checked here; a real endpoint also accepts the session
            // cookie from its xAPI session login.
            if (!Authorized(request, device.Username, device.Password))
            {
                context.Response.StatusCode = 401;
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"xapi\"";
                return;
            }
            string path = request.Path.Value?.ToLowerInvariant() ?? "";
            XElement? reply = null;
            lock (device)
            {
                if (HttpMethods.IsGet(request.Method) && path == "/status.xml")
                {
                    reply = device.Document(device.Status);
                }
                else if (HttpMethods.IsGet(request.Method) && path == "/configuration.xml")
                {
                    reply = device.Document(device.Configuration);
                }
                else if (HttpMethods.IsGet(request.Method) && path == "/getxml")
                {
                    var location = request.Query["location"].ToString().Trim('/').Split('/');
                    var root = location[0].Equals("configuration", StringComparison.OrdinalIgnoreCase) ? device.Configuration : device.Status;
                    reply = device.Document(Tree.Select(root, location.Skip(1)) ?? new XElement(root.Name));
                }
            }
            if (reply == null && HttpMethods.IsPost(request.Method) && (path == "/putxml" || path == "/bookingsputxml"))
            {
                var body = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
                XElement document;
                try
                {
                    document = XElement.Parse(body);
                }
                catch (System.Xml.XmlException ex)
                {
                    await Write(context, new XElement("XmlDoc", new XAttribute("status", "ParseError"), new XElement("Reason", ex.Message)), 400);
                    return;
                }
                List<(XElement, string, string, string)> feedback;
                lock (device)
                {
                    reply = Put(device, path, Tree.Bare(document));
                    feedback = device.TakeFeedback();
                }
                Send(device, feedback);
            }
            if (reply == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            await Write(context, reply, 200);
        }

        static XElement Put(CiscoDevice device, string path, XElement document)
        {
            if (path == "/bookingsputxml")
            {
                device.Bookings.Clear();
                device.Bookings.AddRange(Tree.Children(document, "Booking").Select(b => new XElement(b)));
                return new XElement("Bookings", new XAttribute("status", "OK"));
            }
            switch (document.Name.LocalName)
            {
                case "Configuration":
                    // The document is merged as given, with no check against known settings or
                    // allowed values, so nothing is rejected as a real endpoint would reject an
                    // invalid setting.
                    Tree.Merge(device.Configuration, document);
                    return new XElement("Configuration", new XElement("Success"));
                case "Command":
                    return device.RunCommandDocument(document);
                default:
                    return new XElement("XmlDoc", new XAttribute("status", "Error"), new XElement("Reason", "Unknown document " + document.Name.LocalName));
            }
        }

        static readonly HttpClient FeedbackClient = new() { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>Posts each feedback document in the background; the slot's Status becomes OK or Failed by the outcome.</summary>
        public static void Send(CiscoDevice device, List<(XElement Slot, string Url, string Body, string ContentType)> feedback)
        {
            foreach (var (slot, url, body, contentType) in feedback)
            {
                _ = Task.Run(async () =>
                {
                    bool ok;
                    try
                    {
                        using var response = await FeedbackClient.PostAsync(url, new StringContent(body, Encoding.UTF8, contentType));
                        ok = response.IsSuccessStatusCode;
                    }
                    catch (Exception)
                    {
                        ok = false;
                    }
                    lock (device)
                    {
                        slot.SetElementValue("Status", ok ? "OK" : "Failed");
                    }
                });
            }
        }

        public static bool Authorized(HttpRequest request, string username, string password)
        {
            var header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            try
            {
                var pair = Encoding.ASCII.GetString(Convert.FromBase64String(header[6..].Trim()));
                return pair == username + ":" + password;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        static Task Write(HttpContext context, XElement reply, int status)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            return context.Response.WriteAsync("<?xml version=\"1.0\"?>\n" + reply.ToString());
        }
    }
}
