/*
 * Stores Connect themes per tenant, keeping the logo, splash screen and original image as byte
 * arrays. It looks themes up by tenant id or theme id and lists themes and theme mappings across
 * all tenants.
 */
using DorviLia.Appliance.Core.Library.Models.QuickConnect;

namespace DorviLia.FC.Library.ConnectConfiguration.Database;

public interface IThemeRawSqlHandler
{
    Task<QuickConnectTheme> SaveTheme(QuickConnectTheme theme);
    /// <summary>
    /// Images are saved separately from the theme record, against the Connect theme id.
    /// </summary>
    Task SaveThemeImages(string connectThemeId, byte[] logo, byte[] splashScreen, byte[] originalImage);
    Task<List<ConnectSplashScreenHash>> FetchSplashScreenHashes();
    Task<QuickConnectTheme?> FetchByTenantId(string tenantId);
    Task<string?> FetchTenantId(string themeId);
    Task<QuickConnectThemeWithImages?> FetchByTenantIdWithImages(string tenantId);
    Task<byte[]?> FetchSplashScreenForTenant(string tenantId);
    Task<bool> DeleteTheme(string tenantId);
    Task<List<QuickConnectTheme>> FetchThemesForAllTenants();
    Task<List<QuickConnectThemeMappings>> FetchThemeMappingsForAllTenants();
    Task<string?> FetchThemeId(string tenantId);
}
