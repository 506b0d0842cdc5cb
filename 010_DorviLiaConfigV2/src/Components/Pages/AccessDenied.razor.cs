/*
 * Renders a static access-denied page at the "accessdenied" route in its own layout. It sets the
 * browser tab title and shows a fixed card saying the account lacks permission, with advice to
 * contact an administrator or sign out. There is no state, input or logic.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviLia.ConfigV2.Components.Layout;

namespace DorviLia.ConfigV2.Components.Pages
{
    [Route("accessdenied")]
    [Authorize(Policy = "ConfigAccess")]
    [AllowAnonymous]
    [Layout(typeof(AccessDeniedLayout))]
    public class AccessDenied : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Access denied")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");
            // The whole card is emitted as one static markup string, so changing its text or
            // classes means editing this literal.
            builder.AddMarkupContent(4,
                "<section class=\"access-denied-card\" aria-labelledby=\"access-denied-title\" b-hstpj6t328>" +
                "<div class=\"veldelor-page-hero access-denied-heading\" b-hstpj6t328>" +
                "<p class=\"access-denied-eyebrow\" b-hstpj6t328>Account access</p>\n    " +
                "<h1 id=\"access-denied-title\" class=\"k-h2\" b-hstpj6t328>Access denied</h1>\n    " +
                "<p class=\"access-denied-description\" b-hstpj6t328>Your account does not have permission to access this page.</p></div>\n\n  " +
                "<div class=\"access-denied-body\" b-hstpj6t328><h2 class=\"k-h5\" b-hstpj6t328>Need access?</h2>\n    " +
                "<p b-hstpj6t328>Contact your administrator to request access, or sign out to use a different account.</p></div></section>");
        }
    }
}
