// One Graph request as the stand-in routes it, whether it came over HTTP or as a step of a $batch.
using System.Text.Json.Nodes;

namespace DorviLia.StandIns.Graph;

public class GraphRequest
{
    public string Method { get; init; } = "GET";

    /// <summary>The path below the version, split and unescaped: users, {id}, calendarView, delta.</summary>
    public string[] Segments { get; init; } = Array.Empty<string>();

    public Dictionary<string, string> Query { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> Headers { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    public JsonNode? Body { get; init; }

    /// <summary>Scheme, host and version, e.g. https://127.0.0.1:7443/v1.0, for the links the answers carry.</summary>
    public string BaseUrl { get; init; } = "";

    /// <summary>The roles (application permissions) of the caller's token.</summary>
    public HashSet<string> Roles { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    public string? Q(string name) => Query.TryGetValue("$" + name, out var value) ? value : null;

    /// <summary>Parses "path?query" relative to the version (as $batch steps give it) or an absolute URL.</summary>
    public static (string[] Segments, Dictionary<string, string> Query) ParseTarget(string target)
    {
        var question = target.IndexOf('?');
        var path = question < 0 ? target : target[..question];
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (question >= 0)
        {
            foreach (var pair in target[(question + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                var key = Uri.UnescapeDataString((equals < 0 ? pair : pair[..equals]).Replace('+', ' '));
                query[key] = equals < 0 ? "" : Uri.UnescapeDataString(pair[(equals + 1)..].Replace('+', ' '));
            }
        }

        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        return (segments, query);
    }
}

public record GraphResponse(int Status, JsonNode? Body = null, byte[]? Bytes = null, string? ContentType = null);

public class GraphException : Exception
{
    public GraphException(int status, string code, string message) : base(message)
    {
        Status = status;
        Code = code;
    }

    public int Status { get; }

    public string Code { get; }

    public JsonObject ToError() => new()
    {
        ["error"] = new JsonObject
        {
            ["code"] = Code,
            ["message"] = Message,
            ["innerError"] = new JsonObject { ["date"] = DateTime.UtcNow.ToString("s"), ["request-id"] = Guid.NewGuid().ToString(), ["client-request-id"] = Guid.NewGuid().ToString() }
        }
    };
}
