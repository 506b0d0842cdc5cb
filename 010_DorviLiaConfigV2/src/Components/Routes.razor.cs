/*
 * Sets up routing: Router scans the assembly holding Program for routable pages, and for a matched
 * route RenderFound renders that page through AuthorizeRouteView. It also moves focus to the
 * page's first h1 after navigation and adds a UserActivityMonitor next to the page. When
 * authorization for a route fails, RenderNotAuthorized shows the AccessDenied component in place
 * of the page.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Components.Pages;
using DorviLia.ConfigV2.Components.Utils;
using RouteData = Microsoft.AspNetCore.Components.RouteData;

namespace DorviLia.ConfigV2.Components
{
    [Authorize(Policy = "ConfigAccess")]
    public class Routes : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Router>(0);
            builder.AddComponentParameter(1, nameof(Router.AppAssembly), typeof(Program).Assembly);
            builder.AddComponentParameter(2, nameof(Router.Found), (RenderFragment<RouteData>)RenderFound);
            builder.CloseComponent();
        }

        private static RenderFragment RenderFound(RouteData routeData) => builder =>
        {
            builder.OpenComponent<AuthorizeRouteView>(0);
            builder.AddComponentParameter(1, nameof(AuthorizeRouteView.RouteData), routeData);
            // Pages that declare no layout of their own are wrapped in AccessDeniedLayout.
            builder.AddComponentParameter(2, nameof(AuthorizeRouteView.DefaultLayout), typeof(AccessDeniedLayout));
            builder.AddComponentParameter(3, nameof(AuthorizeRouteView.NotAuthorized), (RenderFragment<AuthenticationState>)RenderNotAuthorized);
            builder.CloseComponent();

            builder.OpenComponent<FocusOnNavigate>(4);
            builder.AddComponentParameter(5, nameof(FocusOnNavigate.RouteData), routeData);
            builder.AddComponentParameter(6, nameof(FocusOnNavigate.Selector), "h1");
            builder.CloseComponent();

            // The monitor sits outside AuthorizeRouteView, so it renders for every matched route,
            // including ones where access is denied.
            builder.OpenComponent<UserActivityMonitor>(7);
            builder.CloseComponent();
        };

        /// <summary>
        /// The authentication state is ignored, so every denied user sees the same AccessDenied
        /// component.
        /// </summary>
        private static RenderFragment RenderNotAuthorized(AuthenticationState context) => builder =>
        {
            builder.OpenComponent<AccessDenied>(0);
            builder.CloseComponent();
        };
    }
}
