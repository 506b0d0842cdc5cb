using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Claims;
using System.Text.Encodings.Web;

namespace DorviLia.ConnectWebSites.ComponentTestMode;

/// <summary>
/// Authentication for component tests.
/// </summary>
public class TestAuthHandler : SignOutAuthenticationHandler<AuthenticationSchemeOptions>
{
    /// <summary>
    /// Marked obsolete so the use of the obsolete ISystemClock base constructor raises no warning.
    /// </summary>
    [Obsolete]
    public TestAuthHandler( IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
        ISystemClock clock ) : base( options, logger, encoder, clock )
    {
    }

    /// <summary>
    /// Reads no header or cookie, so every request is the same user.
    /// </summary>
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var claims = new[] { new Claim( ClaimTypes.Name, "TestUser" ) };
        // A non-empty authentication type makes IsAuthenticated true.
        var identity = new ClaimsIdentity( claims, "Test" );
        var principal = new ClaimsPrincipal( identity );
        var ticket = new AuthenticationTicket( principal, "Test" );

        // Always succeed authentication for the test mode; use the "TestUser" credentials above.
        return Task.FromResult( AuthenticateResult.Success( ticket ) );
    }

    protected override Task HandleSignOutAsync( AuthenticationProperties? properties )
    {
        // In component test mode this triggers a redirect to the "SignedOut" uri near the end of tests.
        Response.Redirect( properties?.RedirectUri ?? "/SignedOut" );
        return Task.CompletedTask;
    }
}
