/*
 * Serves the "wipeandresync" page to users passing the ConfigAccess policy, in the main layout. It
 * renders a single RoomCalendarResyncTile inside nested devtools-shell and devtools-grid
 * containers, so the tile's own code does all the work. The page has no state or handlers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.ConfigV2.Components.DevTools;
using DorviLia.ConfigV2.Components.Layout;

namespace DorviLia.ConfigV2.Components.Pages
{
    [Route("wipeandresync")]
    [Authorize(Policy = "ConfigAccess")]
    [Layout(typeof(MainLayout))]
    public class WipeAndResync : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "devtools-shell");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "devtools-grid");
            builder.OpenComponent<RoomCalendarResyncTile>(4);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
