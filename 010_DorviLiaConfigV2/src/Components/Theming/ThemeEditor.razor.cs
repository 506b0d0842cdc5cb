/*
 * Edits a theme's colors, dial suffix, connecting-dialog flag, splash image and logo, and pushes
 * each change into the shared PreviewStateService and the parent page. The uploaded splash bytes
 * are kept raw in _splashScreen and redrawn into _formattedImage, a 1920x1080 canvas filled with
 * the theme's background color, so every color change redraws it. Control runs from an event
 * handler that changes _theme or the image fields, through ProcessImage, to UpdatePreview, which
 * writes the encoded image and theme into PreviewState and calls Parent.PreviewTheme. SetTheme
 * loads the parent's selected theme, and SaveTheme passes the composed splash and the logo back to
 * Parent.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using DorviLia.Appliance.Core.Library.Helpers.Images;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.QuickConnect;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.ConfigV2.Components.Pages;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Theming;

[Authorize(Policy = "ConfigAccess")]
public partial class ThemeEditor : ComponentBase
{
    /// <summary>
    /// Required, so it is set before any handler uses it; it supplies the theme being edited and
    /// takes the preview, save and reset calls.
    /// </summary>
    [Parameter]
    public required ThemeCreate Parent { get; set; }

    [Inject]
    private ILogger<ThemeEditor> logger { get; set; } = default!;

    [Inject]
    private PreviewStateService PreviewState { get; set; } = default!;

    private TelerikColorPicker? _backgroundColorPicker;
    private TelerikColorPicker? _fontColorPicker;
    private TelerikColorPicker? _accentColorPicker;
    private byte[]? _splashScreen;
    private bool _showSplashPreviewSpinner;
    /// <summary>
    /// Owned by this component. It is always released through DisposeFormattedImage before it is
    /// replaced, which frees the native bitmap behind it.
    /// </summary>
    private SKBitmap? _formattedImage;
    private byte[]? _logo;
    private bool _showLogoPreviewSpinner;
    private VeldelorMessageBox? _messageBox;

    private QuickConnectThemeWithImages? _theme = new QuickConnectThemeWithImages();
    /// <summary>
    /// Fixed for the lifetime of this instance and written into PreviewState on every publish.
    /// </summary>
    private string _previewSessionId = Guid.NewGuid().ToString();
    private List<string> _allowedExtensions { get; set; } = new() { ".png", ".jpg", ".jpeg", ".webp" };
    /// <summary>
    /// 20 * 1024 * 1024 = 20,971,520 bytes.
    /// </summary>
    private int _maxFileSize { get; set; } =  20 * 1024 * 1024;
    private TelerikFileSelect? UploadSplashFileSelect { get; set; }
    private TelerikFileSelect? UploadLogoFileSelect { get; set; }
    private string UploadSplashDropZone => "upload-splash-drop-zone";
    private string UploadLogoDropZone => "upload-logo-drop-zone";

    /// <summary>
    /// _theme becomes the parent's object itself, so later edits change that object directly. A
    /// null or empty image in the theme leaves the current _splashScreen and _logo as they are. The
    /// decoded original is shown as-is until ProcessImage redraws it on the background canvas.
    /// InvokeAsync runs StateHasChanged on the renderer's context, and its task is not awaited.
    /// </summary>
    public void SetTheme()
    {
        _theme = Parent.SelectedQuickConnectTheme;

        // The property pattern rejects both null and zero-length arrays.
        if (_theme.OriginalImage is { Length: > 0 })
        {
            _splashScreen = _theme.OriginalImage;
            DisposeFormattedImage();
            _formattedImage = _theme.OriginalImage?.Decode();
        }

        if (_theme.Logo is { Length: > 0 })
        {
            _logo = _theme.Logo;
        }

        _ = InvokeAsync(StateHasChanged);
    }

    private void ShowFieldsAreEditedWarning()
    {
        _messageBox?.ShowInformation("You are currently editing fields. Don't forget to save your changes before leaving this page.");
    }

    private void SelectSplash()
    {
        UploadSplashFileSelect?.OpenSelectFilesDialog();
    }

    private void SelectLogo()
    {
        UploadLogoFileSelect?.OpenSelectFilesDialog();
    }

    /// <summary>
    /// Both the local fields and PreviewState are cleared. Because _formattedImage is now null,
    /// UpdatePreview does not refill PreviewState.Image.
    /// </summary>
    private async Task ClearSplash()
    {
        UploadSplashFileSelect?.ClearFiles();
        _splashScreen = null;
        DisposeFormattedImage();
        _formattedImage = null;
        PreviewState.Image = null;
        PreviewState.OriginalImage = null;

        UpdatePreviewState();
        await UpdatePreview();
    }

    private async Task ClearLogo()
    {
        UploadLogoFileSelect?.ClearFiles();
        _logo = null;
        PreviewState.Logo = null;
        UpdatePreviewState();
        await UpdatePreview();
    }

    /// <summary>
    /// _logo is cleared before validation, so a rejected file leaves no local logo while
    /// PreviewState.Logo keeps its earlier value. The early returns reset the spinner themselves
    /// because they skip the last line. When several files arrive, each valid one overwrites the
    /// last. Exceptions are logged and swallowed, and the spinner is then reset.
    /// </summary>
    private async Task OnSelectLogoHandler(FileSelectEventArgs args)
    {
        _showLogoPreviewSpinner = true;
        _logo = null;

        try
        {
            ShowFieldsAreEditedWarning();

            foreach (var file in args.Files)
            {
                if (file.InvalidMaxFileSize)
                {
                    _messageBox?.ShowError($"The uploaded file is too big (Max: {10}mb)");
                    args.IsCancelled = true;
                    _showLogoPreviewSpinner = false;
                    return;
                }

                if (file.InvalidExtension)
                {
                    _messageBox?.ShowError($"The uploaded file does not have a valid extension (Valid Extensions:" + $" {string.Join(", ", _allowedExtensions)})");
                    args.IsCancelled = true;
                    _showLogoPreviewSpinner = false;
                    return;
                }

                // The buffer is sized from the stream's Length.
                var buffer = new byte[file.Stream.Length];
                await file.Stream.ReadAsync(buffer);
                _logo = buffer;
                PreviewState.Logo = _logo;
				await UpdatePreview();

                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "An error occured while handling logo upload");
        }

        _showLogoPreviewSpinner = false; 
    }

    /// <summary>
    /// Uses the same validation as the logo handler. The bytes are not published directly:
    /// ProcessImage composes them and publishes the result.
    /// </summary>
    private async Task OnSelectSplashScreenHandler(FileSelectEventArgs args)
    {
        _showSplashPreviewSpinner = true;
        _splashScreen = null;

        try
        {
            ShowFieldsAreEditedWarning();

            foreach (var file in args.Files)
            {
                if (file.InvalidMaxFileSize)
                {
                    _messageBox?.ShowError($"The uploaded file is too big (Max: {10}mb)");
                    args.IsCancelled = true;
                    _showSplashPreviewSpinner = false;
                    return;
                }

                if (file.InvalidExtension)
                {
                    _messageBox?.ShowError($"The uploaded file is has does not have a valid extension (Valid Extension:" + $" {string.Join(", ", _allowedExtensions)})");
                    args.IsCancelled = true;
                    _showSplashPreviewSpinner = false;
                    return;
                }

                var buffer = new byte[file.Stream.Length];
                await file.Stream.ReadAsync(buffer);

                _splashScreen = buffer;

                await ProcessImage();
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "An error occured while handling logo upload");
        }

        _showSplashPreviewSpinner = false; ;
    }

    /// <summary>
    /// A newColor that is not a string throws InvalidCastException, which is logged as a warning.
    /// When a splash exists, ProcessImage already calls UpdatePreview, so the preview is published
    /// twice. Without a splash, the second call is the only publish.
    /// </summary>
    private async Task HandleBackgroundColorChange(object newColor)
    {
        ShowFieldsAreEditedWarning();
        try
        {
            if (_theme is not null)
            {
                _theme.BackgroundColor = (string)newColor;
            }

            await ProcessImage();
            await UpdatePreview();
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, $"Failed with '{exception.Message}' ; HandleBackgroundColorChange ; value = {newColor}");
        }
    }

    private async Task HandleFontColorChange(object newColor)
    {
        ShowFieldsAreEditedWarning();
        try
        {
            if (_theme is not null)
            {
                _theme.FontColor = (string)newColor;
            }

            await ProcessImage();
            await UpdatePreview();
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, $"Failed with '{exception.Message}' ; HandleFontColorChange ; value = {newColor}");
        }
    }

    private async Task HandleAccentColorChange(object newColor)
    {
        ShowFieldsAreEditedWarning();
        try
        {
            if (_theme is not null)
            {
                _theme.AccentColor = (string)newColor;
            }

            await ProcessImage();
            await UpdatePreview();
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, $"Failed with '{exception.Message}' ; HandleAccentColorChange ; value = {newColor}");
        }
    }

    /// <summary>
    /// Does nothing when no splash is loaded. If decoding or SKColor.Parse throws, _formattedImage
    /// stays null, because it was disposed and nulled first, and the error is shown in the message
    /// box.
    /// </summary>
    private async Task ProcessImage()
    {
        if (_splashScreen is null)
        {
            return;
        }
        try
        {
            DisposeFormattedImage();
            _formattedImage = FormatSplashImage(_splashScreen, _theme?.BackgroundColor);
            await UpdatePreview();
        }
        catch (Exception ex)
        {
            _messageBox?.ShowError($"An error occurred while processing the image: {ex.Message}");
        }
    }


	/// <summary>
	/// A null _theme or a non-bool value throws here, and the exception is caught and logged.
	/// </summary>
	private async Task HandleCheckboxChange(object isChecked)
    {
        ShowFieldsAreEditedWarning();
        try
        {
            _theme!.ShowConnectingDialog = (bool)isChecked;
            await UpdatePreview();
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, $"Failed with '{exception.Message}' ; HandleCheckboxChange ; value = {isChecked}");
        }
    }

	/// <summary>
	/// The image is written only when a formatted bitmap exists, as a JPEG at quality 90 plus a
	/// bitmap from CloneBitmap. The session id and theme are written on every call. The component
	/// re-renders after a 100 ms delay, and any exception is logged as a warning.
	/// </summary>
	private async Task UpdatePreview()
	{
		try
		{
			if (_formattedImage is not null)
			{
                PreviewState.Image = _formattedImage.ToByteArray(SKEncodedImageFormat.Jpeg, 90);
                PreviewState.OriginalImage = _formattedImage.CloneBitmap();
			}

            if (_theme is not null)
            {
                Parent.PreviewTheme(_theme);
            }

			UpdatePreviewState();
			await Task.Delay(100);
			await InvokeAsync(StateHasChanged);
		}
		catch (Exception exception)
		{
			logger.LogWarning(exception, $"Failed with '{exception.Message}' when processing UpdatePreview method in ThemeEditor component");
		}
	}

    private void UpdatePreviewState()
    {
        PreviewState.SessionId = _previewSessionId;
        PreviewState.Theme = _theme;
    }

    /// <summary>
    /// A null or empty Suffix blocks the save. The splash that is saved is the composed canvas, not
    /// the uploaded bytes, and it is null when nothing is formatted. UpdatePreviewState and
    /// clearing the message box run only after Parent.SaveTheme returns without throwing.
    /// </summary>
    private async Task SaveTheme()
    {
        try
        {
            await InvokeAsync(StateHasChanged);

			if (string.IsNullOrEmpty(_theme?.Suffix))
            {
                _messageBox?.ShowError("Dial suffix cannot be empty");
                return;
            }

            await Parent.SaveTheme(_formattedImage?.ToByteArray(), _logo);

            UpdatePreviewState();

			_messageBox?.Clear();
        }
        catch (Exception ex)
        {
            _messageBox?.ShowError(ex.Message);
            logger.LogWarning(ex, $"Failed with '{ex.Message}' during SaveTheme; " +
                                  $"Suffix = {_theme?.Suffix} ; " +
                                  $"(PreviewState.Image != null) = {PreviewState.Image != null}" +
                                  $"(SplashScreen != null) = {_splashScreen != null}");
        }
    }

    /// <summary>
    /// ClearLogo and ClearSplash each publish once on their own, and the final UpdatePreview
    /// publishes again.
    /// </summary>
    private async Task ResetTheme()
    {
        Parent.ResetTheme();
        await ClearLogo();
        await ClearSplash();
        await UpdatePreview();
    }

    /// <summary>
    /// Letterboxes the image with uniform scaling, so images smaller than the canvas are scaled up.
    /// Example: a 1000x500 image gives scale = min(1.92, 2.16) = 1.92, a size of 1920x960, left 0
    /// and top 60. A blank color gives black, and an unparsable one throws from SKColor.Parse. The
    /// decoded source, canvas and image are disposed here, while the returned bitmap belongs to the
    /// caller.
    /// </summary>
    private static SKBitmap FormatSplashImage(byte[] splashScreen, string? backgroundColor)
    {

        using var bitmap = splashScreen.Decode();

        var color = !string.IsNullOrWhiteSpace(backgroundColor)
                    ? SKColor.Parse(backgroundColor)
                    : SKColors.Black;

        var canvaslight = SkiaBitmapExtensions.CreateSolidColor(1920, 1080, color);

        var scale = Math.Min(1920f / bitmap.Width, 1080f / bitmap.Height);
        int logoWidth = (int)Math.Round(bitmap.Width * scale);
        int logoHeight = (int)Math.Round(bitmap.Height * scale);
        float left = (1920 - logoWidth) / 2f;
        float top = (1080 - logoHeight) / 2f;

        using var canvas = new SKCanvas(canvaslight);

        using var image = SKImage.FromBitmap(bitmap);

        canvas.DrawImage(
            image,
            new SKRect(left, top, left + logoWidth, top + logoHeight),
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));

        return canvaslight;
    }

    /// <summary>
    /// Setting the field to null after Dispose keeps a second call from disposing the same bitmap
    /// twice.
    /// </summary>
    private void DisposeFormattedImage()
    {
        _formattedImage?.Dispose();
        _formattedImage = null;
    }

}
