using DorviLia.Appliance.Core.Library.Models.QuickConnect;

namespace DorviLia.Appliance.Core.Library.QuickConnect;

/// <summary>
/// Two save paths. SaveThemeWithImages also writes images to the file system, while SaveTheme
/// stores only the theme, so images saved that way stay as they were. FetchThemeId and
/// FetchTenantId translate between theme and tenant ids.
/// </summary>
public interface IThemeRepository
{
    /// <summary>
    /// Save the theme with its images to the database and file system.
    /// </summary>
    Task SaveThemeWithImages(QuickConnectThemeWithImages theme);
    
    /// <summary>
    /// Fetches the theme by tenantId.
    /// </summary>
    Task<QuickConnectTheme> FetchByTenantId(string tenantId);

    /// <summary>
    /// Fetches the populated QuickConnectThemeWithImages from the database by tenantId.
    /// </summary>
    Task<QuickConnectThemeWithImages> FetchByTenantIdWithImages(string tenantId);

    /// <summary>
    /// Raw bytes only. Compare hashes from FetchSplashScreenHashes first to avoid loading unchanged
    /// images.
    /// </summary>
    Task<byte[]> FetchSplashScreenForTenant(string tenantId);

    Task<List<ConnectSplashScreenHash>> FetchSplashScreenHashes();

    /// <summary>
    /// Deletes the theme from the database by tenantId.
    /// </summary>
    Task DeleteTheme(string tenantId);

    /// <summary>
    /// Save the theme - DOES NOT STORE IMAGES IN THE FILE SYSTEM.
    /// </summary>
    Task SaveTheme(QuickConnectTheme theme);

    /// <summary>
    /// Fetches the tenantId based only on themeId.
    /// </summary>
    Task<string> FetchTenantId(string themeId);

    /// <summary>
    /// Fetches a list of QuickConnectTheme from the database.
    /// </summary>
    Task<List<QuickConnectTheme>> FetchThemesForAllTenants();

    /// <summary>
    /// Returns a list of QuickConnectThemeMappings which contains the map between the themeId and tenantId.
    /// </summary>
    Task<List<QuickConnectThemeMappings>> FetchThemeMappingsForAllTenants();
    
    /// <summary>
    /// Get the ThemeAndRegistration Id based only on tenantId.
    /// </summary>
    Task<string> FetchThemeId(string tenantId);
    
    /// <summary>
    /// Fetch by themeId with images of file system - CustomBackground and CustomLogo.
    /// </summary>
    Task<QuickConnectThemeWithImages> FetchByThemeIdWithImages(string themeId);
}
