/*
 * Renders one carousel slide, chosen by SplashScreenToShow. Slide 1 shows the preview image, or a
 * default, with an optional connecting overlay. Slides 2 to 4 wrap the join, log-in and select
 * preview components in a splashscreen-container div. Any other number renders nothing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DorviLia.ConfigV2.Components.Theming;

[Authorize(Policy = "ConfigAccess")]
public class SplashScreenCarouselTemplate : ComponentBase
{
    [Parameter]     public int SplashScreenToShow { get; set; }

    [Parameter]
    public string? PreviewImage { get; set; }

    [Parameter]
    public string PreviewPrimaryColor { get; set; } = "#008dde";

    [Parameter]
    public string PreviewFontColor { get; set; } = "#fafdff";

    [Parameter]
    public bool ShouldShowFooter { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each branch uses its own sequence numbers: 0–6 for case 1, then 7–9, 10–12 and 13–15
        // through RenderContainer's sequence, +1 and +2. Because the ranges never overlap, the
        // diff treats a slide change as new content.
        switch (SplashScreenToShow)
        {
            case 1:
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "style", "position: relative");
                // Null and empty are treated alike, so both the cleared image from SplashPreview
                // and a missing one show join_screen.jpg.
                if (string.IsNullOrEmpty(PreviewImage))
                {
                    builder.AddMarkupContent(2, "<img data-testid=\"preview-image-4\" src=\"img/join_screen.jpg\">");
                }
                else
                {
                    builder.OpenElement(3, "img");
                    builder.AddAttribute(4, "data-testid", "preview-image-4");
                    builder.AddAttribute(5, "src", PreviewImage);
                    builder.CloseElement();
                }
                if (ShouldShowFooter)
                {
                    builder.AddMarkupContent(6, "<img class=\"connection-progress-overlay\" src=\"webp/feedback.webp\" alt=\"Joining meeting\" data-testid=\"connection-progress-overlay\">");
                }
                builder.CloseElement();
                break;
            case 2:
                RenderContainer<JoinSplashPreview>(builder, 7);
                break;
            case 3:
                RenderContainer<LogInSplashPreview>(builder, 10);
                break;
            case 4:
                RenderContainer<SelectSplashPreview>(builder, 13);
                break;
        }
    }

    /// <summary>
    /// Passes no parameters to the preview component. Its colors come from the styled div that
    /// SplashPreview wraps around each slide.
    /// </summary>
    private static void RenderContainer<TPreview>(RenderTreeBuilder builder, int sequence) where TPreview : Microsoft.AspNetCore.Components.IComponent
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "splashscreen-container");
        builder.OpenComponent<TPreview>(sequence + 2);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
