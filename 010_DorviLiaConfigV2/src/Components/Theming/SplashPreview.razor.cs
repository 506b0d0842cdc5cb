/*
 * Shows a theme as a four-slide Telerik carousel. Each slide is a SplashScreenCarouselTemplate
 * that receives the preview colors, the footer flag, the image data URI and its slide number from
 * 1 to 4. UpdatePreview copies the colors and the connecting-dialog flag from a theme, then
 * resolves the image through PreviewStateService. It uses the cached Image if present; otherwise
 * it encodes OriginalImage to PNG and stores the result back in the service; failing both, it
 * clears the image. OnInitialized calls it once when InitialTheme is given.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using DorviLia.Appliance.Core.Library.Helpers.Images;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.QuickConnect;
using DorviLia.Core.Library.Log.ModernLog;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Theming;

[Authorize(Policy = "ConfigAccess")]
public class SplashPreview : ComponentBase, IPreviewComponent
{
    private string? _previewImage;

    private string _previewPrimaryColor = "#008dde";
    private string _previewFontColor = "#fafdff";

    /// <summary>
    /// Deferred LINQ query: each enumeration creates new CarouselModel objects numbered 1 to 4,
    /// which match the cases handled by SplashScreenCarouselTemplate.
    /// </summary>
    private readonly IEnumerable<CarouselModel> _carouselData = Enumerable.Range(1, 4)
        .Select(x => new CarouselModel { SplashScreenNumber = x });

    [Parameter]
    public QuickConnectThemeWithImages? InitialTheme { get; set; }
    
    [Inject]
    private ILogger<SplashPreview> Logger { get; set; } = null!;
    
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
    /// UpdatePreview overwrites this from theme.ShowConnectingDialog. A later parameter set from a
    /// parent that supplies it can replace the value again.
    /// </summary>
    [Parameter]
    public bool ShouldShowFooter { get; set; }

    public void UpdatePreview(QuickConnectTheme theme)
    {
        _previewPrimaryColor = theme.BackgroundColor;
        _previewFontColor = theme.FontColor;
        ShouldShowFooter = theme.ShowConnectingDialog;
        // Queues a re-render for the new colors and footer flag. When there is no original image,
        // the early return skips the final call, and this is the only refresh.
        StateHasChanged();


        try
        {
            // A cached PNG in the service takes precedence over re-encoding OriginalImage.
            if (PreviewState.Image != null)
            {
                _previewImage = PreviewState.Image.ToDataUri();
                StateHasChanged();
                return;
            }
        
            if (PreviewState.OriginalImage == null)
            {
                // An empty string makes every slide fall back to the default join_screen.jpg.
                _previewImage = string.Empty;
                return;
            }

            // The encoded bytes are written back to the shared service. Later calls, and
            // SaveSuccess, then reuse them instead of encoding again.
            PreviewState.Image = PreviewState.OriginalImage.ToByteArray(SKEncodedImageFormat.Png, 100);
            _previewImage = PreviewState.Image.ToDataUri();
        }
        catch (Exception e)
        {
            // Only the message is logged. _previewImage keeps its previous value, and the
            // StateHasChanged below still runs.
            Logger.JalviviaWarning($"Failed with '{e.Message}' on UpdatePreview");   
        }

        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikCarousel<CarouselModel>>(0);
        builder.AddComponentParameter(1, "Class", "no-border");
        builder.AddComponentParameter(2, "Arrows", false);
        builder.AddComponentParameter(3, "Data", _carouselData);
        builder.AddComponentParameter(4, "Width", "100%");
        builder.AddComponentParameter(5, "Height", "100%");
        builder.AddComponentParameter(6, "Pageable", false);
        // The template closes over the fields, so every render passes their current values to each
        // slide.
        builder.AddComponentParameter(7, "Template", (RenderFragment<CarouselModel>)(item => slide =>
        {
            slide.OpenElement(8, "div");
            slide.AddAttribute(9, "style",
                $"background-color: {_previewPrimaryColor} !important; color: {_previewFontColor} !important; fill: {_previewFontColor} !important;");
            slide.OpenComponent<SplashScreenCarouselTemplate>(10);
            slide.AddComponentParameter(11, "PreviewPrimaryColor", _previewPrimaryColor);
            slide.AddComponentParameter(12, "PreviewFontColor", _previewFontColor);
            slide.AddComponentParameter(13, "ShouldShowFooter", ShouldShowFooter);
            slide.AddComponentParameter(14, "PreviewImage", _previewImage);
            slide.AddComponentParameter(15, "SplashScreenToShow", item.SplashScreenNumber);
            slide.CloseComponent();
            slide.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Carries nothing but the slide number that the template switches on.
    /// </summary>
    public class CarouselModel
    {
        public int SplashScreenNumber { get; set; }
    }
}
