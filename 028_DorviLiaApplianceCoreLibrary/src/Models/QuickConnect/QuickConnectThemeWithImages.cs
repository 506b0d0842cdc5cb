/*
 * Extends a theme with splash screen, logo and original image bytes.
 */
namespace DorviLia.Appliance.Core.Library.Models.QuickConnect;

public class QuickConnectThemeWithImages : QuickConnectTheme
{
    public QuickConnectThemeWithImages()
    {
    }

    /// <summary>
    /// Copies every theme field except UpdatedAt. Without originalImage, OriginalImage refers to
    /// the same array as splashScreen, so a change to that array's bytes shows through both
    /// properties.
    /// </summary>
    public QuickConnectThemeWithImages(QuickConnectTheme quickConnectTheme, byte[] splashScreen, byte[] logo, byte[] originalImage = null)
    {
        ConnectThemeId = quickConnectTheme.ConnectThemeId;
        Suffix = quickConnectTheme.Suffix;
        BackgroundColor = quickConnectTheme.BackgroundColor;
        FontColor = quickConnectTheme.FontColor;
        AccentColor = quickConnectTheme.AccentColor;
        TenantId = quickConnectTheme.TenantId;
        CreatedAt = quickConnectTheme.CreatedAt;
        CreatedBy = quickConnectTheme.CreatedBy;
        ShowConnectingDialog = quickConnectTheme.ShowConnectingDialog;
        SplashScreen = splashScreen;
        Logo = logo;
        OriginalImage = originalImage ?? splashScreen;
    }

    public byte[] SplashScreen { get; set; }
    public byte[] Logo { get; set; }
    public byte[] OriginalImage { get; set; }
}
