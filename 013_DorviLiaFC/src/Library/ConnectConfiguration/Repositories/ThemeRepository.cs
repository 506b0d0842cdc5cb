/*
 * Validates QuickConnect theme reads and writes and forwards them to the theme raw SQL handler.
 * Saving goes through SaveThemeOnlyInternal, which checks the required fields, gives a theme with
 * a null id a new GUID, stores it and writes the stored id back onto the passed object.
 * SaveThemeWithImages then stores the images under that id, while SaveTheme copies the id onto the
 * caller's plain theme. Lookups by theme id first resolve the tenant and then load by tenant.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.QuickConnect;
using DorviLia.FC.Library.ConnectConfiguration.Database;

namespace DorviLia.FC.Library.ConnectConfiguration.Repositories
{
    public class ThemeRepository : IThemeRepository
    {
        private IThemeRawSqlHandler _dbHandler;

        public ThemeRepository(IThemeRawSqlHandler dbHandler)
        {
            _dbHandler = dbHandler;
        }

        /// <summary>
        /// The theme must be saved first, because that step fills ConnectThemeId and the images are
        /// stored under it. A null theme is rejected inside the internal save before any image
        /// call.
        /// </summary>
        public async Task SaveThemeWithImages(QuickConnectThemeWithImages theme)
        {
            await SaveThemeOnlyInternal(theme);
            await _dbHandler.SaveThemeImages(theme.ConnectThemeId, theme.Logo, theme.SplashScreen, theme.OriginalImage);
        }

        private async Task<QuickConnectTheme?> SaveThemeOnlyInternal(QuickConnectThemeWithImages theme)
        {
            if (theme == null)
                throw new ArgumentNullException(nameof(theme));
            // Tenant and all three colors are required. A blank value, not only null, throws with
            // the property path as the parameter name.
            if (string.IsNullOrWhiteSpace(theme.TenantId))
                throw new ArgumentNullException("theme.TenantId");
            if (string.IsNullOrWhiteSpace(theme.FontColor))
                throw new ArgumentNullException("theme.FontColor");
            if (string.IsNullOrWhiteSpace(theme.AccentColor))
                throw new ArgumentNullException("theme.AccentColor");
            if (string.IsNullOrWhiteSpace(theme.BackgroundColor))
                throw new ArgumentNullException("theme.BackgroundColor");

            // ??= assigns only when the id is null, so an existing id, or an empty string, is sent
            // as it is.
            theme.ConnectThemeId ??= Guid.NewGuid().ToString();
            var results = await _dbHandler.SaveTheme(theme);
            // The id returned by the handler overwrites the one sent, so callers see whatever id
            // the store holds for the theme.
            theme.ConnectThemeId = results.ConnectThemeId;
            return results; 
        }

        public async Task<QuickConnectTheme?> FetchByTenantId(string tenantId)
        {
            if (string.IsNullOrWhiteSpace(tenantId))
                throw new ArgumentNullException(nameof(tenantId));
            return await _dbHandler.FetchByTenantId(tenantId);
        }

        public async Task<QuickConnectThemeWithImages?> FetchByTenantIdWithImages(string tenantId)
        {
            if (string.IsNullOrWhiteSpace(tenantId))
                throw new ArgumentNullException(nameof(tenantId));
            return await _dbHandler.FetchByTenantIdWithImages(tenantId);
        }

        public async Task<byte[]?> FetchSplashScreenForTenant(string tenantId)
        {
            if (string.IsNullOrWhiteSpace(tenantId))
                throw new ArgumentNullException(nameof(tenantId));
            return await _dbHandler.FetchSplashScreenForTenant(tenantId);
        }

        public async Task<List<ConnectSplashScreenHash>> FetchSplashScreenHashes()
        {
            return await _dbHandler.FetchSplashScreenHashes();
        }

        public async Task<QuickConnectThemeWithImages?> FetchByThemeIdWithImages(string themeId)
        {
            if (string.IsNullOrWhiteSpace(themeId))
                throw new ArgumentNullException(nameof(themeId));
            // The theme id is resolved to its tenant first; an unknown theme id returns null
            // without a second query.
            var tenantId = await _dbHandler.FetchTenantId(themeId);
            if (tenantId == null) return null;
            return await _dbHandler.FetchByTenantIdWithImages(tenantId);
        }

        public async Task DeleteTheme(string tenantId)
        {
            if (string.IsNullOrWhiteSpace(tenantId))
                throw new ArgumentNullException(nameof(tenantId));
            await _dbHandler.DeleteTheme(tenantId);
        }

        public async Task SaveTheme(QuickConnectTheme theme)
        {
            if (theme == null) throw new ArgumentNullException(nameof(theme));
            // Copies the plain theme into the with-images type with the image properties unset, so
            // the same validation and id handling apply.
            var themeWithImages = await SaveThemeOnlyInternal(new QuickConnectThemeWithImages
            {
                TenantId = theme.TenantId,
                ConnectThemeId = theme.ConnectThemeId,
                AccentColor = theme.AccentColor,
                BackgroundColor = theme.BackgroundColor,
                FontColor = theme.FontColor,
                ShowConnectingDialog = theme.ShowConnectingDialog,
                Suffix = theme.Suffix,
                CreatedBy = theme.CreatedBy
            });
            // Writes the stored id back onto the caller's object, so a new theme gains its
            // generated id.
            theme.ConnectThemeId = themeWithImages.ConnectThemeId;
        }

        public async Task<string?> FetchTenantId(string? themeId)
        {
            // Only null is rejected here; an empty or blank theme id goes to the handler.
            if (themeId == null)
                throw new ArgumentNullException(nameof(themeId));
            return await _dbHandler.FetchTenantId(themeId);
        }

        public async Task<List<QuickConnectTheme>> FetchThemesForAllTenants()
        {
            return await _dbHandler.FetchThemesForAllTenants();
        }

        public async Task<List<QuickConnectThemeMappings>> FetchThemeMappingsForAllTenants()
        {
            return await _dbHandler.FetchThemeMappingsForAllTenants();
        }

        public async Task<string?> FetchThemeId(string tenantId)
        {
            // There is no argument check here; tenantId goes to the handler as given.
            return await _dbHandler.FetchThemeId(tenantId);
        }
    }
}
