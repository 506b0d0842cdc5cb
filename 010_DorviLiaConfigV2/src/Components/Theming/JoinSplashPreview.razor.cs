using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DorviLia.ConfigV2.Components.Theming;

/// <summary>
/// Static text and icon for the second sample screen, written like SelectSplashPreview: sizes in
/// em, colours inherited from the enclosing element.
/// </summary>
[Authorize(Policy = "ConfigAccess")]
public class JoinSplashPreview : ComponentBase
{
    private const string TextMarkup =
        "<div class=\"splashscreen-text-container\"><h1 style=\"font-size: 2.25em; font-weight: 700; margin-bottom: 0.75em;\" data-testid=\"heading-1\">Scan to join</h1>\n  <p style=\"font-size: 1.25em;\" data-testid=\"paragraph-1\">Scan the code on the screen with your mobile phone to join with this room</p></div>\n";

    private const string IconMarkup =
        "<svg style=\"height: 15em; width: 15em;\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 1080 1080\" preserveAspectRatio=\"xMidYMid meet\" data-testid=\"svg-1\"><path d=\"M240 240h240v240H240zM600 240h240v240H600zM240 600h240v240H240zM300 300v120h120V300zM660 300v120h120V300zM300 660v120h120V660zM600 600h80v80h-80zM760 600h80v80h-80zM680 680h80v80h-80zM600 760h80v80h-80zM760 760h80v80h-80z\" fill-rule=\"evenodd\"></path></svg>";

    /// <summary>
    /// SaveSuccess passes true; the carousel passes nothing.
    /// </summary>
    [Parameter]
    public bool ScaleDown { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, TextMarkup);
        builder.AddMarkupContent(1, IconMarkup);
    }
}
