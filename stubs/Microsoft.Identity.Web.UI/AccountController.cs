// Replacement of Microsoft.Identity.Web.UI, which NuGet does not serve here: only what DorviLia calls, the route
// MicrosoftIdentity/Account/SignIn[/{scheme}]?redirectUri=..., which challenges the OpenID Connect scheme (or the one
// named) and comes back to the local redirect URI.
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Microsoft.Identity.Web.UI.Areas.MicrosoftIdentity.Controllers
{
    [AllowAnonymous]
    [Area("MicrosoftIdentity")]
    [Route("[area]/[controller]/[action]")]
    public class AccountController : Controller
    {
        private const string OpenIdConnectScheme = "OpenIdConnect";

        [HttpGet("{scheme?}")]
        public IActionResult SignIn([FromRoute] string scheme, [FromQuery] string redirectUri)
        {
            scheme ??= OpenIdConnectScheme;
            var redirect = !string.IsNullOrEmpty(redirectUri) && Url.IsLocalUrl(redirectUri) ? redirectUri : Url.Content("~/");
            return Challenge(new AuthenticationProperties { RedirectUri = redirect }, scheme);
        }
    }
}
