/*
 * Renders the page shown after a theme is saved: a success heading, then a two-column Telerik grid
 * with four previews. Three of the previews are splash-screen components, and the fourth shows the
 * background image. OnParametersSet copies the background and font colors from Theme and turns the
 * image held by the injected PreviewStateService into a data URI. The render helpers then read
 * those fields, and the colors reach every preview through ColorStyle. The image comes from the
 * shared service, not from Theme, so it shows whatever the service holds when parameters arrive.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.Helpers.Images;
using DorviLia.Appliance.Core.Library.QuickConnect;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Theming;

[Authorize(Policy = "ConfigAccess")]
public class SaveSuccess : ComponentBase
{
    [Parameter]
    public required QuickConnectTheme Theme { get; set; }
    
    [Inject]
    private PreviewStateService PreviewState { get; set; } = null!;

    /// <summary>
    /// Data URI of PreviewState.Image. It stays null while the service holds no image, and
    /// RenderImagePreview then falls back to the bundled join_screen.jpg.
    /// </summary>
    private string? _previewImage;
    /// <summary>
    /// Default colors, shown only until OnParametersSet copies a non-null Theme's colors over them.
    /// </summary>
    private string _previewPrimaryColor = "#008dde";
    private string _previewFontColor = "#fafdff";

    /// <summary>
    /// Inline CSS appended to every preview box, marked !important so these colors win over
    /// stylesheet rules; fill carries the font color into SVG shapes. With the defaults it yields
    /// "background-color: #008dde !important; color: #fafdff !important; fill: #fafdff
    /// !important;".
    /// </summary>
    private string ColorStyle =>
        $"background-color: {_previewPrimaryColor} !important; color: {_previewFontColor} !important; fill: {_previewFontColor} !important;";

    /// <summary>
    /// Runs on every parameter update, so a new Theme re-copies the colors and re-reads the
    /// service's current image.
    /// </summary>
    protected override void OnParametersSet()
    {
        // With a null Theme, the previous colors and image are kept as they are.
        if (Theme != null)
        {
            _previewPrimaryColor = Theme.BackgroundColor;
            _previewFontColor = Theme.FontColor;
            // The null-conditional leaves _previewImage null when the service has no image,
            // instead of converting anything.
            _previewImage = PreviewState.Image?.ToDataUri();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // The static headings go in as one markup frame; they never change between renders.
        builder.AddMarkupContent(1, "<div><h1 class=\"save-theme-success-header\">\n      Success!\n    </h1>\n\n    <h1 class=\"save-theme-success-subheader\">\n      Your theme has been updated.\n    </h1></div>\n\n  ");

        // Two 50% columns and a row template; each GridLayoutItem below picks its row through Row
        // (1 or 2).
        builder.OpenComponent<TelerikGridLayout>(2);
        builder.AddComponentParameter(3, "VerticalAlign", GridLayoutVerticalAlign.Stretch);
        builder.AddComponentParameter(4, "RowSpacing", "50px");
        builder.AddComponentParameter(5, "ColumnSpacing", "50px");

        builder.AddAttribute(6, "GridLayoutColumns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<GridLayoutColumn>(7);
            columns.AddComponentParameter(8, "Width", "50%");
            columns.CloseComponent();
            columns.AddMarkupContent(9, "\n        ");
            columns.OpenComponent<GridLayoutColumn>(10);
            columns.AddComponentParameter(11, "Width", "50%");
            columns.CloseComponent();
        }));

        builder.AddAttribute(12, "GridLayoutRows", (RenderFragment)(rows =>
        {
            rows.OpenComponent<GridLayoutRow>(13);
            rows.AddComponentParameter(14, "Height", "50%");
            rows.CloseComponent();
        }));

        builder.AddAttribute(15, "GridLayoutItems", (RenderFragment)(items =>
        {
            // Row 1 holds the join and log-in previews, and row 2 holds the select preview and the
            // image preview.
            items.OpenComponent<GridLayoutItem>(16);
            items.AddComponentParameter(17, "Row", (int?)1);
            // Items wrapped in RightAligned are pushed toward the centre line. Together with
            // margin-right: 50px, this keeps each left preview close to its right-hand partner.
            items.AddAttribute(18, "ChildContent", RightAligned(content =>
                RenderScaledPreview<JoinSplashPreview>(content,
                    "padding: 20px; font-size: 60%; margin-right: 50px; width: 65%; border: 1px gray solid; ")));
            items.CloseComponent();
            items.AddMarkupContent(19, "\n\n        ");

            items.OpenComponent<GridLayoutItem>(20);
            items.AddComponentParameter(21, "Row", (int?)1);
            items.AddAttribute(22, "ChildContent", (RenderFragment)(content =>
                RenderScaledPreview<LogInSplashPreview>(content,
                    "padding: 20px; font-size: 60%; width: 65%; border: 1px gray solid; ")));
            items.CloseComponent();
            items.AddMarkupContent(23, "\n\n        ");

            items.OpenComponent<GridLayoutItem>(24);
            items.AddComponentParameter(25, "Row", (int?)2);
            items.AddAttribute(26, "ChildContent", RightAligned(content =>
                RenderScaledPreview<SelectSplashPreview>(content,
                    "padding: 60px; font-size: 60%; margin-right: 50px; width: 65%; border: 1px gray solid; ")));
            items.CloseComponent();
            items.AddMarkupContent(27, "\n\n        ");

            items.OpenComponent<GridLayoutItem>(28);
            items.AddComponentParameter(29, "Row", (int?)2);
            items.AddAttribute(30, "ChildContent", (RenderFragment)RenderImagePreview);
            items.CloseComponent();
        }));

        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds a fragment that nests content inside a right-aligned TelerikStackLayout. Its sequence
    /// numbers start at 0 because the fragment renders in its own region of the tree.
    /// </summary>
    private static RenderFragment RightAligned(RenderFragment content) => stack =>
    {
        stack.OpenComponent<TelerikStackLayout>(0);
        stack.AddComponentParameter(1, "HorizontalAlign", StackLayoutHorizontalAlign.Right);
        stack.AddAttribute(2, "ChildContent", content);
        stack.CloseComponent();
    };

    /// <summary>
    /// The caller's layout style comes first and ColorStyle second, so each preview gets its own
    /// padding and width but the shared theme colors. ScaleDown is passed as true to the preview
    /// component.
    /// </summary>
    private void RenderScaledPreview<TPreview>(RenderTreeBuilder builder, string layoutStyle) where TPreview : Microsoft.AspNetCore.Components.IComponent
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "splashscreen-container");
        builder.AddAttribute(2, "style", layoutStyle + ColorStyle);
        builder.OpenComponent<TPreview>(3);
        builder.AddComponentParameter(4, "ScaleDown", true);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the same picture as slide 1 of SplashScreenCarouselTemplate: the uploaded or default
    /// image, plus the progress overlay when Theme.ShowConnectingDialog is set.
    /// </summary>
    private void RenderImagePreview(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "position: relative; width: 65%;");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", ColorStyle);
        // Null or empty both select the static default image.
        if (string.IsNullOrEmpty(_previewImage))
        {
            builder.AddMarkupContent(4, "<img data-testid=\"preview-image-4\" src=\"img/join_screen.jpg\">");
        }
        else
        {
            builder.OpenElement(5, "img");
            builder.AddAttribute(6, "data-testid", "preview-image-4");
            builder.AddAttribute(7, "src", _previewImage);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Reads Theme directly. Unlike the colors, the overlay follows the current parameter even
        // when OnParametersSet skipped a null Theme.
        if (Theme.ShowConnectingDialog)
        {
            builder.AddMarkupContent(8, "<img class=\"connection-progress-overlay\" src=\"webp/feedback.webp\" alt=\"Joining meeting\" data-testid=\"connection-progress-overlay\">");
        }

        builder.CloseElement();
    }
}
