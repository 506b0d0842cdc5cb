/*
 * Carries one tenant's theme to save: connecting-dialog flag, three color strings, creator,
 * suffix, and optional splash screen, logo and original image as raw bytes.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.Theme.V4;

public class ThemeSaveRequestV4
{
    public string? TenantId { get; set; }
    public bool ShowConnectingDialog { get; set; }
    public string? BackgroundColor { get; set; }
    public string? FontColor { get; set; }
    public string? AccentColor { get; set; }
    public string? CreatedBy { get; set; }
    public string? Suffix { get; set; }
    public byte[]? SplashScreen { get; set; }
    public byte[]? Logo { get; set; }
    public byte[]? OriginalImage { get; set; }
}
