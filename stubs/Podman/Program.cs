// Stand-in of an outside server for DorviLia: the Podman API that 013 PodmanapiClient (Docker.DotNet) and the
// podman-remote commands of 027's gateway launcher talk to, on a unix socket. Containers and images are records in
// memory, seeded from the JSON file given as the first argument; a "started" container runs nothing, it only
// changes state. Routes (with or without a /v1.xx or /v4.x.x version prefix):
//   GET  /_ping, /libpod/_ping                       health
//   GET  /containers/json?all=&limit=                list (running only unless all=true; newest first)
//   POST /containers/create?name=   (and /libpod/containers/create)   create from a known image, else 404
//   POST /containers/{id}/start, /stop?t=, /kill?signal=   (and under /libpod/)
//   PUT  /containers/{id}/archive?path=   (and under /libpod/)   copy a tar of files in (their names are recorded)
//   DELETE /containers/{id}?force=                   remove (409 while running, unless force)
//   POST /images/prune                               delete the images that no container uses
//
//   dotnet run --project stubs/Podman -- stubs/Podman/podman.example.json [socket path]
// The socket defaults to /run/user/<uid>/podman/podman.sock, where PodmanapiClient looks first.
using System.Formats.Tar;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var seedFile = args.FirstOrDefault(a => !a.StartsWith("--")) ?? throw new InvalidOperationException("Give the seed file: dotnet run --project stubs/Podman -- podman.json [socket]");
var socket = args.Where(a => !a.StartsWith("--")).Skip(1).FirstOrDefault() ?? $"/run/user/{geteuid()}/podman/podman.sock";
var seed = JsonNode.Parse(File.ReadAllText(seedFile)) as JsonObject ?? new JsonObject();
var images = (seed["images"] as JsonArray ?? new JsonArray()).Select(i => (JsonObject)i!.DeepClone()).ToList();
foreach (var image in images)
{
    image["Id"] ??= NewId();
}
var containers = new List<JsonObject>();
foreach (var container in seed["containers"] as JsonArray ?? new JsonArray())
{
    var c = (JsonObject)container!.DeepClone();
    containers.Add(NewContainer(c["Name"]?.ToString(), c["Image"]?.ToString() ?? "", c["State"]?.ToString() ?? "created", c["AutoRemove"]?.GetValue<bool>() ?? false));
}

Directory.CreateDirectory(Path.GetDirectoryName(socket)!);
File.Delete(socket);
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenUnixSocket(socket));
var app = builder.Build();
var versionPrefix = new Regex(@"^/v\d+(\.\d+)*(?=/)");

app.Run(async context =>
{
    var request = context.Request;
    var path = versionPrefix.Replace(request.Path.Value ?? "", "");
    path = path.StartsWith("/libpod/") ? path["/libpod".Length..] : path;
    var parts = path.Trim('/').Split('/');
    int status;
    JsonNode? reply;
    if (path == "/_ping" && (HttpMethods.IsGet(request.Method) || HttpMethods.IsHead(request.Method)))
    {
        context.Response.ContentType = "text/plain";
        await context.Response.WriteAsync("OK");
        return;
    }
    if (HttpMethods.IsPut(request.Method) && parts is ["containers", var target, "archive"])
    {
        using var tar = new MemoryStream();
        await request.Body.CopyToAsync(tar);
        tar.Position = 0;
        (status, reply) = CopyIn(target, request.Query["path"].ToString(), tar);
    }
    else
    {
        var body = request.ContentLength > 0 || request.Headers.TransferEncoding.Count > 0 ? await JsonNode.ParseAsync(request.Body) as JsonObject : null;
        lock (containers)
        {
            (status, reply) = Route(request.Method, parts, request.Query, body ?? new JsonObject());
        }
    }
    context.Response.StatusCode = status;
    if (reply != null)
    {
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(reply.ToJsonString());
    }
});

app.Run();

(int, JsonNode?) Route(string method, string[] parts, IQueryCollection query, JsonObject body)
{
    switch (parts)
    {
        case ["containers", "json"] when HttpMethods.IsGet(method):
        {
            bool all = query["all"] == "true" || query["all"] == "1";
            int limit = int.TryParse(query["limit"], out var l) && l > 0 ? l : int.MaxValue;
            // Only all and limit are read, and the filters parameter is ignored, unlike real
            // Podman, which filters by label, name, status and more.
            var list = containers.Where(c => all || c["State"]!.ToString() == "running").Reverse().Take(limit);
            return (200, new JsonArray(list.Select(Listed).ToArray()));
        }
        case ["containers", "create"] when HttpMethods.IsPost(method):
        {
            var image = (body["Image"] ?? body["image"])?.ToString() ?? "";
            if (FindImage(image) == null) return (404, Message("No such image: " + image));
            var name = query["name"].ToString() is { Length: > 0 } n ? n : body["name"]?.ToString();
            if (name != null && containers.Any(c => Named(c, name))) return (409, Message($"the container name \"{name}\" is already in use"));
            var autoRemove = body["HostConfig"]?["AutoRemove"]?.GetValue<bool>() ?? body["remove"]?.GetValue<bool>() ?? false;
            var created = NewContainer(name, image, "created", autoRemove);
            created["Env"] = (body["Env"] ?? body["env"])?.DeepClone();
            containers.Add(created);
            return (201, new JsonObject { ["Id"] = created["Id"]!.ToString(), ["Warnings"] = new JsonArray() });
        }
        case ["images", "prune"] when HttpMethods.IsPost(method):
        {
            // Every image that no container refers to is deleted, tagged or not. The real endpoint
            // without filters removes only dangling, untagged images.
            var unused = images.Where(i => !containers.Any(c => FindImage(c["Image"]!.ToString()) == i)).ToList();
            images.RemoveAll(unused.Contains);
            return (200, new JsonObject
            {
                ["ImagesDeleted"] = new JsonArray(unused.Select(i => (JsonNode)new JsonObject { ["Deleted"] = i["Id"]!.ToString() }).ToArray()),
                ["SpaceReclaimed"] = unused.Sum(i => i["Size"]?.GetValue<long>() ?? 0),
            });
        }
        case ["containers", var id, var action] when HttpMethods.IsPost(method):
        {
            var container = Find(id);
            if (container == null) return (404, Message("no container with name or ID \"" + id + "\" found"));
            bool running = container["State"]!.ToString() == "running";
            switch (action)
            {
                case "start":
                    if (running) return (304, null);
                    container["State"] = "running";
                    container["StartedAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    return (204, null);
                case "stop":
                case "kill":
                    if (!running) return action == "stop" ? (304, null) : (409, Message($"can only kill running containers. {id} is in state {container["State"]}"));
                    // The stop timeout t is ignored and the state changes at once. A kill ends the
                    // container with 137 whatever signal is named, while real Podman only sends
                    // that signal, and the container exits only if its process ends.
                    container["State"] = "exited";
                    container["ExitCode"] = action == "kill" || query["signal"] == "SIGKILL" ? 137 : 0;
                    container["FinishedAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    if (container["AutoRemove"]!.GetValue<bool>()) containers.Remove(container);
                    return (204, null);
                default:
                    return (404, Message("page not found"));
            }
        }
        case ["containers", var id] when HttpMethods.IsDelete(method):
        {
            var container = Find(id);
            if (container == null) return (404, Message("no container with name or ID \"" + id + "\" found"));
            bool force = query["force"] == "true" || query["force"] == "1";
            if (container["State"]!.ToString() == "running" && !force) return (409, Message($"cannot remove container {id} as it is running - running or paused containers cannot be removed without force"));
            containers.Remove(container);
            return (204, null);
        }
        default:
            return (404, Message("page not found"));
    }
}

(int, JsonNode?) CopyIn(string id, string targetPath, Stream tar)
{
    var names = new List<string>();
    using (var reader = new TarReader(tar))
    {
        while (reader.GetNextEntry() is TarEntry entry)
        {
            // Any target path is accepted and nothing is unpacked, unlike real Podman, which
            // answers 404 when the path does not exist inside the container.
            names.Add(Path.Combine(targetPath, entry.Name));
        }
    }
    lock (containers)
    {
        var container = Find(id);
        if (container == null) return (404, Message("no container with name or ID \"" + id + "\" found"));
        var files = container["Files"] as JsonArray ?? new JsonArray();
        foreach (var name in names) files.Add(name);
        container["Files"] = files;
        return (200, null);
    }
}

JsonObject NewContainer(string? name, string image, string state, bool autoRemove)
{
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    return new JsonObject
    {
        ["Id"] = NewId(), ["Name"] = name ?? "container_" + RandomNumberGenerator.GetHexString(6, true), ["Image"] = image,
        ["ImageID"] = FindImage(image)?["Id"]?.ToString() ?? "", ["State"] = state, ["Created"] = now,
        ["StartedAt"] = state == "running" ? now : 0, ["ExitCode"] = 0, ["AutoRemove"] = autoRemove,
    };
}

// As /containers/json answers: Names with a leading slash, Status written out from the state.
JsonNode Listed(JsonObject c)
{
    var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    // Durations are always written in seconds, where real Podman writes them in human form, as in
    // "Up 2 minutes".
    var status = c["State"]!.ToString() switch
    {
        "running" => $"Up {now - c["StartedAt"]!.GetValue<long>()} seconds",
        "exited" => $"Exited ({c["ExitCode"]}) {now - (c["FinishedAt"]?.GetValue<long>() ?? now)} seconds ago",
        _ => "Created",
    };
    return new JsonObject
    {
        ["Id"] = c["Id"]!.ToString(), ["Names"] = new JsonArray("/" + c["Name"]), ["Image"] = c["Image"]!.ToString(),
        ["ImageID"] = c["ImageID"]!.ToString(), ["Command"] = "", ["Created"] = c["Created"]!.GetValue<long>(),
        ["State"] = c["State"]!.ToString(), ["Status"] = status, ["Ports"] = new JsonArray(), ["Labels"] = new JsonObject(),
    };
}

// When a prefix matches several ids, this gives the first match, whereas real Podman rejects an
// ambiguous prefix with an error.
JsonObject? Find(string id) => containers.FirstOrDefault(c => Named(c, id) || c["Id"]!.ToString().StartsWith(id));

bool Named(JsonObject c, string name) => c["Name"]!.ToString() == name.TrimStart('/');

// An image by id, or by name with or without its tag (":latest" when none is given).
JsonObject? FindImage(string reference) => images.FirstOrDefault(i => i["Id"]!.ToString().StartsWith(reference)
    || (i["RepoTags"] as JsonArray ?? new JsonArray()).Any(t => t!.ToString() == reference || t.ToString() == reference + ":latest" || t.ToString().EndsWith("/" + reference) || t.ToString().EndsWith("/" + reference + ":latest")));

static string NewId() => RandomNumberGenerator.GetHexString(64, true);

static JsonObject Message(string message) => new() { ["message"] = message, ["cause"] = message, ["response"] = 0 };

[DllImport("libc")]
static extern uint geteuid();
