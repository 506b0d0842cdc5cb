// The sign-in stand-in's realm, clients and users, from the seed file given at start (see seed/signin.json), and the
// authorization codes it has issued and not yet redeemed.
using System.Text.Json.Nodes;

namespace DorviLia.StandIns.SignIn;

public class SignInStore
{
    public SignInStore(JsonObject seed)
    {
        Realm = seed["realm"]!.GetValue<string>();
        Clients = seed["clients"]!.AsArray().Select(x => x!.AsObject()).ToList();
        Users = seed["users"]!.AsArray().Select(x => x!.AsObject()).ToList();
        foreach (var user in Users)
        {
            user["id"] ??= Guid.NewGuid().ToString();
        }
    }

    public string Realm { get; }

    public List<JsonObject> Clients { get; }

    public List<JsonObject> Users { get; }

    public System.Collections.Concurrent.ConcurrentDictionary<string, AuthorizationCode> Codes { get; } = new();

    public JsonObject? Client(string? clientId) => Clients.FirstOrDefault(c => c["clientId"]?.GetValue<string>() == clientId);

    /// <summary>A redirect URI registered for the client; a registered value ending in * matches by prefix.</summary>
    public bool IsRedirectAllowed(JsonObject client, string? redirectUri) =>
        !string.IsNullOrEmpty(redirectUri) && (client["redirectUris"]?.AsArray() ?? new JsonArray()).Select(x => x!.GetValue<string>())
            .Any(allowed => allowed.EndsWith('*') ? redirectUri.StartsWith(allowed[..^1], StringComparison.Ordinal) : allowed == redirectUri);
}

public record AuthorizationCode(string ClientId, string RedirectUri, JsonObject User, string? Nonce, string? CodeChallenge, string? CodeChallengeMethod, string Scope, DateTimeOffset Expires);
