// Stand-in of outside servers for DorviLia: the video devices and bridges it talks to, in one small web app on
// loopback. Cisco endpoints (xAPI over HTTP, one loopback port each), the Webex cloud API (the same devices, by their
// Webex ids), Pexip Infinity's management API and the Cisco Meeting Server API, each bridge on its own port. All
// state is in memory, seeded from the JSON file given as the first argument (see devices.example.json); nothing
// is written back.
//
//   dotnet run --project stubs/VideoDevices -- stubs/VideoDevices/devices.example.json
using System.Text.Json.Nodes;
using VideoDevices;

var seedFile = args.FirstOrDefault(a => !a.StartsWith("--")) ?? Environment.GetEnvironmentVariable("VIDEO_DEVICES_SEED")
    ?? throw new InvalidOperationException("Give the seed file: dotnet run --project stubs/VideoDevices -- devices.json");
var state = State.Load(JsonNode.Parse(File.ReadAllText(seedFile)) as JsonObject ?? new JsonObject());

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    foreach (var port in state.Ports())
    {
        kestrel.Listen(System.Net.IPAddress.Loopback, port);
    }
});
var app = builder.Build();

app.Run(async context =>
{
    int port = context.Connection.LocalPort;
    if (state.Devices.FirstOrDefault(d => d.Port == port) is CiscoDevice device)
    {
        await CiscoXapi.Handle(context, device, state);
    }
    else if (state.Webex?.Port == port)
    {
        await state.Webex.Handle(context, state);
    }
    else if (state.Pexip.FirstOrDefault(p => p.Port == port) is PexipApi pexip)
    {
        await pexip.Handle(context);
    }
    else if (state.Cms.FirstOrDefault(c => c.Port == port) is CmsApi cms)
    {
        await cms.Handle(context);
    }
    else
    {
        context.Response.StatusCode = 404;
    }
});

app.Run();

namespace VideoDevices
{
    public class State
    {
        public List<CiscoDevice> Devices { get; } = new();
        public WebexApi? Webex { get; set; }
        public List<PexipApi> Pexip { get; } = new();
        public List<CmsApi> Cms { get; } = new();

        public static State Load(JsonObject seed)
        {
            var state = new State();
            state.Devices.AddRange((seed["devices"] as JsonArray ?? new JsonArray()).Select(d => CiscoDevice.FromSeed((JsonObject)d!)));
            state.Webex = seed["webex"] is JsonObject webex ? WebexApi.FromSeed(webex) : null;
            state.Pexip.AddRange((seed["pexip"] as JsonArray ?? new JsonArray()).Select(p => PexipApi.FromSeed((JsonObject)p!)));
            state.Cms.AddRange((seed["cms"] as JsonArray ?? new JsonArray()).Select(c => CmsApi.FromSeed((JsonObject)c!)));
            return state;
        }

        public IEnumerable<int> Ports() =>
            Devices.Select(d => d.Port).Concat(Pexip.Select(p => p.Port)).Concat(Cms.Select(c => c.Port))
                .Append(Webex?.Port ?? 0).Where(p => p > 0).Distinct();
    }
}
