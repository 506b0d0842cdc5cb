/*
 * Renders a phone-sized preview of a Quick Connect theme by hand in BuildRenderTree. The colour
 * fields start with fixed defaults and change only through UpdatePreview. OnInitialized calls it
 * with InitialTheme when one is given, and other code can call it through IPreviewComponent. Each
 * call also rereads the logo from the injected PreviewStateService and triggers a rerender.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.Appliance.Core.Library.Helpers.Images;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.QuickConnect;

namespace DorviLia.ConfigV2.Components.Theming;

/// <summary>
/// The theme as the mobile page shows it: a phone-sized box in the theme colours with the logo
/// from the preview state and a sample meeting button in the accent colour.
/// </summary>
[Authorize(Policy = "ConfigAccess")]
public class MobilePreview : ComponentBase, IPreviewComponent
{
    /// <summary>
    /// Defaults shown until a theme is applied.
    /// </summary>
    private string _backgroundColor = "#008DDE";
    private string _fontColor = "#fafdff";
    private string _accentColor = "#72BCFF";
    private string? _logo;

    [Parameter]
    public QuickConnectThemeWithImages? InitialTheme { get; set; }

    [Inject]
    private PreviewStateService PreviewState { get; set; } = null!;

    protected override void OnInitialized()
    {
        if (InitialTheme != null)
        {
            UpdatePreview(InitialTheme);
        }
    }

    /// <summary>
    /// Copies the three colours as they are, with no check, so a null colour becomes an empty value
    /// in the style string.
    /// </summary>
    public void UpdatePreview(QuickConnectTheme theme)
    {
        _backgroundColor = theme.BackgroundColor;
        _fontColor = theme.FontColor;
        _accentColor = theme.AccentColor;
        // The preview state holds the logo the page last loaded or downloaded; none shows no logo.
        _logo = PreviewState.Logo is { Length: > 0 } logo ? SkiaBitmapExtensions.ToDataUri(logo) : null;
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so the renderer can match elements between renders.
        // The logo block keeps numbers 4 to 6 whether or not it is present.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mobile-preview");
        builder.AddAttribute(2, "data-testid", "mobile-preview");
        // Colours are inserted into the inline style, so the box shows exactly the strings that
        // the theme holds.
        builder.AddAttribute(3, "style", $"width: 320px; min-height: 560px; margin: auto; padding: 24px; border: 10px solid #222; border-radius: 32px; text-align: center; background-color: {_backgroundColor}; color: {_fontColor};");
        if (_logo != null)
        {
            builder.OpenElement(4, "img");
            builder.AddAttribute(5, "src", _logo);
            builder.AddAttribute(6, "style", "max-width: 60%; max-height: 80px; margin-bottom: 24px;");
            builder.CloseElement();
        }
        builder.AddMarkupContent(7, "<h2 style=\"font-size: 1.4em; font-weight: 700;\">Select the meeting you want to join</h2>");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "style", $"margin-top: 24px; padding: 12px; border-radius: 8px; background-color: {_accentColor}; color: {_fontColor};");
        builder.AddContent(10, "Join meeting");
        builder.CloseElement();
        builder.CloseElement();
    }
}
