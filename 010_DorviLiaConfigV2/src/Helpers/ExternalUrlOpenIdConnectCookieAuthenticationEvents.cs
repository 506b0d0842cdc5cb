using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace DorviLia.ConfigV2.Helpers;

/// <summary>
/// Cookie events for sign-in through OpenID Connect behind the external URL: a signed-in user whom
/// a policy refuses is sent to the access-denied page under the suite's external address.
/// </summary>
public class ExternalUrlOpenIdConnectCookieAuthenticationEvents : CookieAuthenticationEvents
{
    private readonly ExternalUrlSettings _externalUrlSettings;

    public ExternalUrlOpenIdConnectCookieAuthenticationEvents(ExternalUrlSettings externalUrlSettings)
    {
        _externalUrlSettings = externalUrlSettings;
    }

    public override Task RedirectToAccessDenied(RedirectContext<CookieAuthenticationOptions> context)
    {
        context.Response.Redirect(_externalUrlSettings.SuiteUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/accessdenied");
        return Task.CompletedTask;
    }
}
