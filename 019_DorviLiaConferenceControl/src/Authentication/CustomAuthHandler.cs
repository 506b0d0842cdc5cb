/*
 * Authentication scheme handler that requires an Authorization header and takes the last
 * space-separated part as the bearer token. It then has JwtTokenHandler validate that token. A
 * valid token yields a success ticket for this scheme whose principal holds an empty
 * ClaimsIdentity, so none of the token's claims are copied into it.
 */
using DorviLia.ConferenceControl.Models.Config;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text;
using Microsoft.Net.Http.Headers;
using System.Net;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConferenceControl.Authentication;

public class CustomAuthHandler : AuthenticationHandler<CustomSchemeOptions>
{
    private readonly ILogger<CustomAuthHandler> _logger;
    private SecretKeyProvider SecretKeyProvider;
    private readonly JwtTokenHandler _jwtTokenHandler;
    public CustomAuthHandler(
        IOptionsMonitor<CustomSchemeOptions> options,
        ILoggerFactory loggerfactory,
        UrlEncoder encoder,
        SecretKeyProvider secretKeyProvider,
        JwtTokenHandler jwtTokenHandler, ILogger<CustomAuthHandler> logger)
        : base(options, loggerfactory, encoder)
    {
        SecretKeyProvider = secretKeyProvider;
        _jwtTokenHandler = jwtTokenHandler;
        _logger = logger;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        //Header not exist
        if (!Request.Headers.ContainsKey(HeaderNames.Authorization))
        {
            return Task.FromResult(AuthenticateResult.Fail("Header Not Found."));
        }

        // FormKC normalization folds compatibility characters before the split, so a full-width
        // space, for example, becomes an ordinary space that Split can find.
        var authHeader = Request.Headers[HeaderNames.Authorization].ToString()?.Normalize(NormalizationForm.FormKC);

        // For "Bearer abc", Last() gives "abc"; a header with no space at all is passed whole as
        // the token.
        var bearerToken = authHeader?.Split(" ").Last();

        var (token, key) = _jwtTokenHandler.HandleToken(bearerToken, Context, _logger);

        // A null token means validation failed inside HandleToken, which has already done any
        // audit logging for the failure.
        if (token == null)
        {
            return Task.FromResult(AuthenticateResult.Fail("Invalid token."));
        }

        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity()),
            Scheme.Name)));
    }
}
