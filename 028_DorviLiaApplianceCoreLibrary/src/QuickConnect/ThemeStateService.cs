/*
 * Keeps the last loaded theme and the first loaded logo in memory in front of an IThemeManager, so
 * repeated lookups for the same tenant skip another load.
 */
using DorviLia.Appliance.Core.Library.Models.QuickConnect;

namespace DorviLia.Appliance.Core.Library.QuickConnect
{
    public class ThemeStateService : IThemeStateService
    {
        private IThemeManager _themeManager;
        private QuickConnectTheme _loadedTheme;
        private string _loadedLogo;

        public ThemeStateService(IThemeManager themeManager)
        {
            _themeManager = themeManager;
        }

        /// <summary>
        /// The cached theme is reused only when its TenantId equals the requested id exactly.
        /// Otherwise the theme is loaded again and replaces the cache, and a null result is turned
        /// into DefaultTheme.
        /// </summary>
        public async Task<QuickConnectTheme> GetTheme(string tenantId)
        {
            if (_loadedTheme != null)
            {
                if (_loadedTheme?.TenantId == tenantId)
                {
                    return _loadedTheme;
                }
            }

            if (string.IsNullOrWhiteSpace(tenantId))
            {
                // DefaultTheme's TenantId is a placeholder, so a blank id never matches the cache
                // and the default is assigned again on each call.
                _loadedTheme = _themeManager.DefaultTheme;
            }
            else
            {
                var theme = await _themeManager.LoadThemeFromTenantId(tenantId);
                
                _loadedTheme = theme ?? _themeManager.DefaultTheme;
            }

            return _loadedTheme;
        }

        public async Task<string> GetLogo(string tenantId)
        {
            if (_loadedLogo != null)
            {
                return _loadedLogo;
            }

            if (string.IsNullOrWhiteSpace(tenantId))
            {
                _loadedLogo = Convert.ToBase64String(_themeManager.DefaultTheme.Logo);
            }
            else
            {
                _loadedLogo = await _themeManager.LoadLogoAsDataString(tenantId);
                if (_loadedLogo == null)
                {
                    _loadedLogo = Convert.ToBase64String(_themeManager.DefaultTheme.Logo);
                }
            }

            return _loadedLogo;
        }

        /// <summary>
        /// Clears only the cached theme; the next GetTheme loads it again.
        /// </summary>
        public void ResetTheme()
        {
            _loadedTheme = null;
        }
    }
}
