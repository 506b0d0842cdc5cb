// An OpenID Connect provider shaped like Keycloak, for the programs that sign users in (010) or check Keycloak
// bearer tokens (002, 019), under /realms/{realm}: the discovery document, authorize (authorization code flow, with
// PKCE, answering by query, fragment or form_post), token (authorization_code), the signing keys (certs) and logout.
// A user signs in with a user name and password from the seed file; the tokens carry the user's realm roles in
// realm_access and client roles in resource_access, like Keycloak's, and are signed with an RSA key made at start.
// The key's public half is logged at start as base64 SubjectPublicKeyInfo: the form 002's and 019's configured
// Keycloak public key takes.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using DorviLia.StandIns.Shared;

namespace DorviLia.StandIns.SignIn;

public static class SignInStandIn
{
    public static void Map(WebApplication app)
    {
        var store = app.Services.GetRequiredService<SignInStore>();
        // The RSA key is made anew at each start, so tokens and the logged public key from an
        // earlier run stop verifying after a restart, whereas Keycloak keeps a realm's keys across
        // restarts.
        var signer = new JwtSigner();
        var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("SignIn");
        log.LogInformation("Realm {Realm}; public key (base64 SubjectPublicKeyInfo): {Key}", store.Realm, signer.PublicKeyBase64);

        var realm = app.MapGroup("/realms/{realm}");
        realm.AddEndpointFilter(async (context, next) =>
            (string?)context.HttpContext.Request.RouteValues["realm"] == store.Realm
                ? await next(context)
                : Results.Json(new JsonObject { ["error"] = "Realm does not exist" }, statusCode: 404));

        realm.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
        {
            var issuer = Issuer(request, store);
            var endpoints = issuer + "/protocol/openid-connect";
            return Results.Json(new JsonObject
            {
                ["issuer"] = issuer,
                ["authorization_endpoint"] = endpoints + "/auth",
                ["token_endpoint"] = endpoints + "/token",
                ["jwks_uri"] = endpoints + "/certs",
                ["end_session_endpoint"] = endpoints + "/logout",
                ["response_types_supported"] = new JsonArray("code"),
                ["response_modes_supported"] = new JsonArray("query", "fragment", "form_post"),
                ["grant_types_supported"] = new JsonArray("authorization_code"),
                ["subject_types_supported"] = new JsonArray("public"),
                ["id_token_signing_alg_values_supported"] = new JsonArray("RS256"),
                ["scopes_supported"] = new JsonArray("openid", "profile", "email", "roles"),
                ["token_endpoint_auth_methods_supported"] = new JsonArray("client_secret_post", "client_secret_basic"),
                ["code_challenge_methods_supported"] = new JsonArray("S256", "plain"),
                ["claims_supported"] = new JsonArray("sub", "iss", "aud", "exp", "iat", "nonce", "email", "email_verified", "name", "preferred_username", "given_name", "family_name")
            });
        });

        realm.MapGet("/protocol/openid-connect/certs", () => Results.Json(signer.JwkSet()));

        // The sign-in form: the authorize parameters travel in hidden fields to the POST below.
        realm.MapGet("/protocol/openid-connect/auth", (HttpRequest request) =>
        {
            var query = request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
            if (CheckAuthorize(store, query) is { } refusal)
            {
                return refusal;
            }

            // No sign-in session is kept, so the form is shown on every authorize request and
            // prompt is ignored, whereas Keycloak skips the form for a browser already signed in
            // and answers prompt=none without one with login_required.
            return Results.Content(LoginPage(query, null), "text/html");
        });

        realm.MapPost("/protocol/openid-connect/auth", async (HttpRequest request) =>
        {
            var form = (await request.ReadFormAsync()).ToDictionary(x => x.Key, x => x.Value.ToString());
            if (CheckAuthorize(store, form) is { } refusal)
            {
                return refusal;
            }

            var user = store.Users.FirstOrDefault(u => string.Equals(u["username"]?.GetValue<string>(), form.GetValueOrDefault("username"), StringComparison.OrdinalIgnoreCase)
                                                        && u["password"]?.GetValue<string>() == form.GetValueOrDefault("password"));
            if (user == null)
            {
                return Results.Content(LoginPage(form, "Invalid username or password."), "text/html", statusCode: 401);
            }

            var code = JwtSigner.Base64Url(RandomNumberGenerator.GetBytes(32));
            store.Codes[code] = new AuthorizationCode(form["client_id"], form["redirect_uri"], user, form.GetValueOrDefault("nonce"), form.GetValueOrDefault("code_challenge"),
                form.GetValueOrDefault("code_challenge_method"), form.GetValueOrDefault("scope") ?? "openid", DateTimeOffset.UtcNow.AddMinutes(1));
            var answer = new Dictionary<string, string?> { ["code"] = code, ["state"] = form.GetValueOrDefault("state"), ["session_state"] = Guid.NewGuid().ToString(), ["iss"] = Issuer(request, store) };
            return Answer(form["redirect_uri"], form.GetValueOrDefault("response_mode") ?? "query", answer);
        });

        realm.MapPost("/protocol/openid-connect/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var (clientId, secret) = ClientCredentials(request, form);
            var client = store.Client(clientId);
            if (client == null || (client["secret"] is { } expected && expected.GetValue<string>() != secret))
            {
                return TokenError(401, "unauthorized_client", "Invalid client or Invalid client credentials");
            }

            // Only the authorization code grant is served; Keycloak also takes the refresh_token,
            // client_credentials and password grants, which get unsupported_grant_type here.
            if (form["grant_type"] != "authorization_code")
            {
                return TokenError(400, "unsupported_grant_type", "Unsupported grant_type");
            }

            if (!store.Codes.TryRemove(form["code"].ToString(), out var code) || code.Expires < DateTimeOffset.UtcNow || code.ClientId != clientId)
            {
                return TokenError(400, "invalid_grant", "Code not valid");
            }

            if (code.RedirectUri != form["redirect_uri"])
            {
                return TokenError(400, "invalid_grant", "Incorrect redirect_uri");
            }

            if (code.CodeChallenge != null && !VerifierMatches(code, form["code_verifier"].ToString()))
            {
                return TokenError(400, "invalid_grant", "PKCE verification failed: Code mismatch");
            }

            return Results.Json(Tokens(request, store, signer, code, clientId!));
        });

        // Keycloak ends the user's sign-in session at logout; no session is held here, so logout
        // only checks the redirect and sends the browser on.
        realm.MapGet("/protocol/openid-connect/logout", (HttpRequest request) =>
        {
            var redirect = request.Query["post_logout_redirect_uri"].ToString();
            if (string.IsNullOrEmpty(redirect))
            {
                return Results.Content("<html><body><h1>You are logged out</h1></body></html>", "text/html");
            }

            // The redirect must be one the client registered; the client is named directly or by the ID token hint.
            var clientId = request.Query["client_id"].ToString();
            if (string.IsNullOrEmpty(clientId) && signer.Validate(request.Query["id_token_hint"]) is { } hint)
            {
                clientId = hint["azp"]?.GetValue<string>();
            }

            var client = store.Client(clientId);
            if (client == null || !store.IsRedirectAllowed(client, redirect))
            {
                return Results.Content("<html><body><h1>Invalid redirect uri</h1></body></html>", "text/html", statusCode: 400);
            }

            var state = request.Query["state"].ToString();
            return Results.Redirect(string.IsNullOrEmpty(state) ? redirect : redirect + (redirect.Contains('?') ? "&" : "?") + "state=" + Uri.EscapeDataString(state));
        });
    }

    private static string Issuer(HttpRequest request, SignInStore store) => $"{request.Scheme}://{request.Host}/realms/{store.Realm}";

    private static IResult? CheckAuthorize(SignInStore store, Dictionary<string, string> parameters)
    {
        var client = store.Client(parameters.GetValueOrDefault("client_id"));
        if (client == null)
        {
            return Results.Content("<html><body><h1>Client not found.</h1></body></html>", "text/html", statusCode: 400);
        }

        if (!store.IsRedirectAllowed(client, parameters.GetValueOrDefault("redirect_uri")))
        {
            return Results.Content("<html><body><h1>Invalid parameter: redirect_uri</h1></body></html>", "text/html", statusCode: 400);
        }

        if (parameters.GetValueOrDefault("response_type") != "code")
        {
            return Answer(parameters["redirect_uri"], parameters.GetValueOrDefault("response_mode") ?? "query",
                new Dictionary<string, string?> { ["error"] = "unsupported_response_type", ["error_description"] = "Client is not allowed to initiate browser login with given response_type.", ["state"] = parameters.GetValueOrDefault("state") });
        }

        if (parameters.GetValueOrDefault("code_challenge") != null && parameters.GetValueOrDefault("code_challenge_method") is not (null or "S256" or "plain"))
        {
            return Answer(parameters["redirect_uri"], parameters.GetValueOrDefault("response_mode") ?? "query",
                new Dictionary<string, string?> { ["error"] = "invalid_request", ["error_description"] = "Invalid parameter: code challenge method is not configured one", ["state"] = parameters.GetValueOrDefault("state") });
        }

        return null;
    }

    /// <summary>The authorization answer as the response mode asks: a redirect with a query or fragment, or a page
    /// that posts a form back to the client.</summary>
    private static IResult Answer(string redirectUri, string responseMode, Dictionary<string, string?> values)
    {
        var present = values.Where(x => x.Value != null).ToList();
        if (responseMode == "form_post")
        {
            var inputs = string.Concat(present.Select(x => $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(x.Key)}\" value=\"{WebUtility.HtmlEncode(x.Value)}\"/>"));
            return Results.Content($"<html><head><title>Submit This Form</title></head><body onload=\"javascript:document.forms[0].submit()\"><form method=\"post\" action=\"{WebUtility.HtmlEncode(redirectUri)}\">{inputs}<noscript><button type=\"submit\">Continue</button></noscript></form></body></html>", "text/html");
        }

        var encoded = string.Join('&', present.Select(x => x.Key + "=" + Uri.EscapeDataString(x.Value!)));
        return Results.Redirect(redirectUri + (responseMode == "fragment" ? "#" : redirectUri.Contains('?') ? "&" : "?") + encoded);
    }

    private static string LoginPage(Dictionary<string, string> parameters, string? error)
    {
        var hidden = string.Concat(parameters.Where(x => x.Key is not ("username" or "password")).Select(x => $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(x.Key)}\" value=\"{WebUtility.HtmlEncode(x.Value)}\"/>"));
        var message = error == null ? "" : $"<p class=\"error\">{WebUtility.HtmlEncode(error)}</p>";
        return $"<html><head><title>Sign in</title></head><body><h1>Sign in to your account</h1>{message}<form method=\"post\">{hidden}" +
               "<label>Username <input name=\"username\" autofocus/></label><br/><label>Password <input name=\"password\" type=\"password\"/></label><br/><button type=\"submit\">Sign In</button></form></body></html>";
    }

    /// <summary>
    /// Only client_secret_basic and client_secret_post are read; Keycloak also accepts signed JWT
    /// client assertions (client_secret_jwt, private_key_jwt).
    /// </summary>
    private static (string? ClientId, string? Secret) ClientCredentials(HttpRequest request, IFormCollection form)
    {
        var authorization = request.Headers.Authorization.ToString();
        if (authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])).Split(':', 2);
            return (Uri.UnescapeDataString(pair[0]), pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : null);
        }

        return (form["client_id"], form["client_secret"]);
    }

    private static bool VerifierMatches(AuthorizationCode code, string verifier) =>
        !string.IsNullOrEmpty(verifier) && (code.CodeChallengeMethod == "plain"
            ? verifier == code.CodeChallenge
            : JwtSigner.Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) == code.CodeChallenge);

    /// <summary>Access and ID tokens as Keycloak issues them: the access token for the "account" audience with
    /// realm_access and resource_access roles, the ID token for the client with the nonce.</summary>
    private static JsonObject Tokens(HttpRequest request, SignInStore store, JwtSigner signer, AuthorizationCode code, string clientId)
    {
        var user = code.User;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var sessionId = Guid.NewGuid().ToString();
        var name = string.Join(' ', new[] { user["firstName"]?.GetValue<string>(), user["lastName"]?.GetValue<string>() }.Where(x => !string.IsNullOrEmpty(x)));
        var resourceAccess = new JsonObject();
        foreach (var (client, roles) in user["clientRoles"]?.AsObject() ?? new JsonObject())
        {
            resourceAccess[client] = new JsonObject { ["roles"] = roles!.DeepClone() };
        }

        resourceAccess["account"] ??= new JsonObject { ["roles"] = new JsonArray("manage-account", "view-profile") };

        JsonObject Common(string type) => new()
        {
            ["exp"] = now + 300, ["iat"] = now, ["auth_time"] = now, ["jti"] = Guid.NewGuid().ToString(), ["iss"] = Issuer(request, store), ["sub"] = user["id"]!.GetValue<string>(),
            ["typ"] = type, ["azp"] = clientId, ["sid"] = sessionId, ["email_verified"] = user["email"] != null, ["name"] = name, ["preferred_username"] = user["username"]!.GetValue<string>().ToLowerInvariant(),
            ["given_name"] = user["firstName"]?.DeepClone(), ["family_name"] = user["lastName"]?.DeepClone(), ["email"] = user["email"]?.DeepClone()
        };

        var access = Common("Bearer");
        access["aud"] = "account";
        access["scope"] = code.Scope;
        access["realm_access"] = new JsonObject { ["roles"] = user["realmRoles"]?.DeepClone() ?? new JsonArray() };
        access["resource_access"] = resourceAccess;
        var id = Common("ID");
        id["aud"] = clientId;
        if (code.Nonce != null)
        {
            id["nonce"] = code.Nonce;
        }

        // No refresh_token or refresh_expires_in is returned, unlike Keycloak's answer to an
        // authorization code, so a client must sign the user in again once the 300 seconds run
        // out.
        return new JsonObject
        {
            ["access_token"] = signer.Sign(access), ["expires_in"] = 300, ["token_type"] = "Bearer", ["id_token"] = signer.Sign(id),
            ["not-before-policy"] = 0, ["session_state"] = sessionId, ["scope"] = code.Scope
        };
    }

    private static IResult TokenError(int status, string error, string description) =>
        Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, statusCode: status);
}
