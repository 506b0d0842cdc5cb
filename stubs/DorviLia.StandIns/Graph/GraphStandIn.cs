// HTTP face of the Microsoft Graph stand-in: the v1.0 and beta routes (and $batch) served by GraphStore, and the
// Microsoft identity client-credentials token route /{tenant}/oauth2/v2.0/token that MSAL calls for the programs'
// Graph clients. Tokens are signed with a key made at start and name the application's permissions (roles) from the
// seed file; Graph requests are accepted only with such a token issued for this server.
using System.Text.Json.Nodes;
using DorviLia.StandIns.Shared;
using Microsoft.AspNetCore.Http.Features;

namespace DorviLia.StandIns.Graph;

/// <summary>
/// Issues client-credentials tokens and serves the v1.0 and beta Graph routes, passing each request
/// or $batch step to GraphStore with the roles read from the caller's bearer token.
/// </summary>
public static class GraphStandIn
{
    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<GraphStore>();
        var signer = new JwtSigner();

        app.MapPost("/{tenant}/oauth2/v2.0/token", async (string tenant, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!string.Equals(tenant, store.TenantId, StringComparison.OrdinalIgnoreCase))
            {
                return TokenError(400, "invalid_tenant", $"AADSTS90002: Tenant '{tenant}' not found.");
            }

            if (form["grant_type"] != "client_credentials")
            {
                return TokenError(400, "unsupported_grant_type", "AADSTS70003: The app requested an unsupported grant type.");
            }

            var application = store.Applications.FirstOrDefault(a => a["clientId"]?.GetValue<string>() == form["client_id"]);
            if (application == null)
            {
                return TokenError(400, "unauthorized_client", $"AADSTS700016: Application with identifier '{form["client_id"]}' was not found in the directory '{tenant}'.");
            }

            // Only a client secret is checked here; a certificate client assertion, which the
            // Microsoft identity platform also accepts, is never read, so such a request fails as
            // an invalid secret.
            if (application["clientSecret"]?.GetValue<string>() != form["client_secret"])
            {
                return TokenError(401, "invalid_client", $"AADSTS7000215: Invalid client secret provided. Ensure the secret being sent in the request is the client secret value, not the client secret ID, for a secret added to app '{form["client_id"]}'.");
            }

            var scope = form["scope"].ToString().Split(' ').FirstOrDefault(s => s.EndsWith("/.default"));
            if (scope == null)
            {
                return TokenError(400, "invalid_scope", "AADSTS1002012: The provided value for scope is not valid. Client credential flows must have a scope value with /.default suffixed to the resource identifier (application ID URI).");
            }

            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var token = signer.Sign(new JsonObject
            {
                ["aud"] = scope[..^"/.default".Length], ["iss"] = $"https://sts.windows.net/{store.TenantId}/", ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3599,
                ["appid"] = form["client_id"].ToString(), ["app_displayname"] = application["displayName"]?.DeepClone(), ["idtyp"] = "app",
                ["oid"] = application["objectId"]?.DeepClone() ?? form["client_id"].ToString(), ["sub"] = application["objectId"]?.DeepClone() ?? form["client_id"].ToString(),
                ["roles"] = application["roles"]?.DeepClone() ?? new JsonArray(), ["tid"] = store.TenantId, ["ver"] = "1.0"
            });
            return Results.Json(new JsonObject { ["token_type"] = "Bearer", ["expires_in"] = 3599, ["ext_expires_in"] = 3599, ["access_token"] = token });
        });

        foreach (var version in new[] { "v1.0", "beta" })
        {
            app.Map("/" + version + "/{**rest}", async (HttpContext context) =>
            {
                var baseUrl = $"{context.Request.Scheme}://{context.Request.Host}/{version}";
                var claims = signer.Validate(context.Request.Headers.Authorization.ToString().Replace("Bearer ", ""));
                // The audience must be this server's own scheme and host, where real Graph expects
                // its own resource identifier, so callers have to ask for a scope of this server's
                // URL plus /.default.
                if (claims == null || claims["aud"]?.GetValue<string>().TrimEnd('/') != $"{context.Request.Scheme}://{context.Request.Host}")
                {
                    await Write(context, new GraphResponse(401, new GraphException(401, "InvalidAuthenticationToken", claims == null ? "Access token is empty or not valid." : "Invalid audience.").ToError()));
                    return;
                }

                var roles = claims["roles"]!.AsArray().Select(x => x!.GetValue<string>()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var rawTarget = context.Features.Get<IHttpRequestFeature>()!.RawTarget;
                var (segments, query) = GraphRequest.ParseTarget(rawTarget[(rawTarget.IndexOf("/" + version) + version.Length + 1)..]);
                var body = context.Request.ContentLength > 0 || context.Request.Headers.TransferEncoding == "chunked"
                    // Action parameters come capitalized (Message, SaveToSentItems, ToRecipients): names match in any case, as in Graph.
                    ? await JsonNode.ParseAsync(context.Request.Body, new JsonNodeOptions { PropertyNameCaseInsensitive = true })
                    : null;
                var headers = context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase);

                if (segments is ["$batch"] && context.Request.Method == "POST")
                {
                    await Write(context, new GraphResponse(200, Batch(store, body, baseUrl, roles)));
                    return;
                }

                await Write(context, store.Handle(new GraphRequest { Method = context.Request.Method, Segments = segments, Query = query, Headers = headers, Body = body, BaseUrl = baseUrl, Roles = roles }));
            });
        }
    }

    /// <summary>JSON batching: up to 20 steps, each answered as its own request would be.</summary>
    private static JsonObject Batch(GraphStore store, JsonNode? body, string baseUrl, HashSet<string> roles)
    {
        var steps = body?["requests"]?.AsArray();
        if (steps == null || steps.Count > 20)
        {
            return new GraphException(400, "BadRequest", "Invalid batch payload format, or more than 20 requests in the batch.").ToError();
        }

        var responses = new JsonArray();
        // Steps run one at a time in array order; dependsOn is never read, so no step waits for
        // another or is skipped after another fails, as real Graph batching allows.
        foreach (var step in steps)
        {
            var url = step!["url"]!.GetValue<string>();
            // Steps name their URL relative to the version; an absolute one (a next or delta link) is made relative.
            if (url.StartsWith("http"))
            {
                var pathAndQuery = new Uri(url).PathAndQuery;
                url = pathAndQuery[pathAndQuery.IndexOf('/', 1)..];
            }

            var (segments, query) = GraphRequest.ParseTarget(url);
            var headers = (step["headers"] as JsonObject ?? new JsonObject()).ToDictionary(h => h.Key, h => h.Value?.ToString() ?? "", StringComparer.OrdinalIgnoreCase);
            var answer = store.Handle(new GraphRequest { Method = step["method"]!.GetValue<string>().ToUpperInvariant(), Segments = segments, Query = query, Headers = headers, Body = step["body"] as JsonObject, BaseUrl = baseUrl, Roles = roles });
            var response = new JsonObject { ["id"] = step["id"]!.GetValue<string>(), ["status"] = answer.Status, ["headers"] = new JsonObject { ["Content-Type"] = answer.ContentType ?? "application/json" } };
            if (answer.Body != null)
            {
                response["body"] = answer.Body;
            }
            else if (answer.Bytes != null)
            {
                response["body"] = Convert.ToBase64String(answer.Bytes);
            }

            responses.Add(response);
        }

        return new JsonObject { ["responses"] = responses };
    }

    private static async Task Write(HttpContext context, GraphResponse response)
    {
        context.Response.StatusCode = response.Status;
        if (response.Bytes != null)
        {
            context.Response.ContentType = response.ContentType;
            await context.Response.Body.WriteAsync(response.Bytes);
        }
        else if (response.Body != null)
        {
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(response.Body.ToJsonString(new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }
    }

    private static IResult TokenError(int status, string error, string description) =>
        Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description, ["error_codes"] = new JsonArray(int.Parse(description[6..description.IndexOf(':')])), ["timestamp"] = DateTime.UtcNow.ToString("u"), ["trace_id"] = Guid.NewGuid().ToString() }, statusCode: status);
}
