using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using SkiaSharp;

namespace DorviLia.Appliance.Core.Library.QuickConnect;

/// <summary>
/// The caller owns the SKBitmap returned by LoadOriginalImage and must dispose it.
/// </summary>
public interface IThemeManager
{
    /// <summary>
    /// Returns the theme from the database fully populated with images - theme.CustomBackground and theme.CustomLogo with the images as base64 strings.
    /// </summary>
    Task<QuickConnectThemeWithImages> LoadThemeWithImagesByTenantId(string tenantId);

    /// <summary>
    /// Raw image bytes. FetchSplashScreenHashes gives the hashes without loading each image.
    /// </summary>
    Task<byte[]> FetchSplashScreenForTenant(string tenantId);

    Task<List<ConnectSplashScreenHash>> FetchSplashScreenHashes();

    QuickConnectThemeWithImages DefaultTheme { get; }

    /// <summary>
    /// Inserts or updates the theme in the database.
    /// Stores images in _imageCache on filesystem
    /// </summary>
    Task SaveTheme(QuickConnectThemeWithImages theme);

	/// <summary>
	/// Load the ThemeAndRegistration for the given tenantId. 
	/// </summary>
	Task<QuickConnectTheme> LoadThemeFromTenantId(string tenantId);

    /// <summary>
    /// Load the original image for the supplied themeId.
    /// </summary>
    Task<SKBitmap> LoadOriginalImage(string themeId, bool showConnectingDialog = false);

    /// <summary>
    /// Load the logo for the client login page as a data string.
    /// </summary>
    Task<string> LoadLogoAsDataString(string tenantId);
}
