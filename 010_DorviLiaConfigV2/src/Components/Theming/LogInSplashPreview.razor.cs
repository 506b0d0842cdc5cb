using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DorviLia.ConfigV2.Components.Theming;

/// <summary>
/// Static text and icon for the third sample screen, written like SelectSplashPreview: sizes in
/// em, colours inherited from the enclosing element.
/// </summary>
[Authorize(Policy = "ConfigAccess")]
public class LogInSplashPreview : ComponentBase
{
    private const string TextMarkup =
        "<div class=\"splashscreen-text-container\"><h1 style=\"font-size: 2.25em; font-weight: 700; margin-bottom: 0.75em;\" data-testid=\"heading-2\">Log in</h1>\n  <p style=\"font-size: 1.25em;\" data-testid=\"paragraph-2\">Log in on your mobile phone to see the meetings you can join</p></div>\n";

    private const string IconMarkup =
        "<svg style=\"height: 15em; width: 15em;\" xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 1080 1080\" preserveAspectRatio=\"xMidYMid meet\" data-testid=\"svg-2\"><path d=\"M540 180a150 150 0 1 1 0 300a150 150 0 1 1 0-300zM540 220a110 110 0 1 0 0 220a110 110 0 1 0 0-220zM260 900c0-170 125-300 280-300s280 130 280 300h-40c0-150-105-260-240-260S300 750 300 900z\" fill-rule=\"evenodd\"></path></svg>";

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
