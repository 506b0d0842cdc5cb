/*
 * Holds one preview's session id, theme, rendered image bytes, original SkiaSharp bitmap and
 * optional logo as settable properties. IsPopulated needs a non-empty session id plus theme, image
 * and bitmap, ignoring the logo. ClearPreviewState nulls all five.
 */
using SkiaSharp;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;

namespace DorviLia.Appliance.Core.Library.QuickConnect;

public class PreviewStateService
{
    public string? SessionId { get; set; }
    public QuickConnectTheme? Theme { get; set; }
    public byte[]? Image { get; set; }
    public SKBitmap? OriginalImage { get; set; }
    public byte[]? Logo { get; set; }

    public bool IsPopulated => 
        !String.IsNullOrEmpty(SessionId) && 
        Theme is not null && 
        Image is not null && 
        OriginalImage is not null;

    public void ClearPreviewState()
    {
        SessionId = null;
        Theme = null;
        Image = null;
        OriginalImage = null;
        Logo = null;
    }
}
