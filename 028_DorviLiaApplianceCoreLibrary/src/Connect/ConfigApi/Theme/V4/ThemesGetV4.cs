/*
 * Request by tenant id and the stored theme returned for it. The response repeats the save fields
 * and adds the theme's own id and created and updated timestamps; those timestamps are
 * non-nullable, so they stay at default(DateTimeOffset) when not filled.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.Theme.V4;

public class ThemeGetRequestV4
{
    public string? TenantId { get; set; }
}

public class ThemeGetResponseV4
{
    public string? TenantId { get; set; }
    public string? ConnectThemeId { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public bool ShowConnectingDialog { get; set; }
    public string? BackgroundColor { get; set; }
    public string? FontColor { get; set; }
    public string? AccentColor { get; set; }
    public string? Suffix { get; set; }
    public byte[]? SplashScreen { get; set; }
    public byte[]? Logo { get; set; }
    public byte[]? OriginalImage { get; set; }
}
