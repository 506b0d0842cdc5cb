/*
 * Serves tenant themes and images from an IThemeRepository, mostly by forwarding calls to it and
 * adding fallbacks. DefaultTheme is built in the constructor from the default splash and logo
 * bitmaps, which are encoded and then disposed. It stands in for empty ids and failed loads. The
 * image loaders find a theme record, pick an image array and turn it into a bitmap, or return the
 * default image when nothing usable is found or an error occurs. The plain SaveTheme logs and
 * swallows errors, while the image-carrying SaveTheme rethrows them.
 */
using Microsoft.Extensions.Logging;
using SkiaSharp;
using DorviLia.Appliance.Core.Library.Connect.Theme;
using DorviLia.Appliance.Core.Library.Helpers.Images;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.QuickConnect
{
    public class ThemeManagerDb : IThemeManager
    {
        private IThemeRepository _themeRepository;
        private ILogger<ThemeManagerDb> _logger;

        public ThemeManagerDb(IDefaultSplashScreenHandler defaultImages, IThemeRepository themeRepository, ILogger<ThemeManagerDb> logger)
        {
            _themeRepository = themeRepository;
            _logger = logger;
            // Placeholder tenant id, splash as JPEG at quality 90, logo as PNG at quality 100, and
            // no original image.
            DefaultTheme = new QuickConnectThemeWithImages(
                new QuickConnectTheme
                {
                    TenantId = "unknown-tenant-id"
                },
                GetSplashScreenBytes(defaultImages.SplashJoinScreen),
                GetLogoBytes(defaultImages.ImageLogo),
                null);
        }

        private static byte[] GetSplashScreenBytes(SKBitmap image) => GetImageBytes(image, SKEncodedImageFormat.Jpeg, 90);
        private static byte[] GetLogoBytes(SKBitmap image) => GetImageBytes(image, SKEncodedImageFormat.Png, 100);

        /// <summary>
        /// Disposes the bitmap it is given once that bitmap has been encoded.
        /// </summary>
        private static byte[] GetImageBytes(SKBitmap image, SKEncodedImageFormat format, int quality)
        {
            using(image)
            {
                return image.ToByteArray(format, quality);
            }
        }

        public QuickConnectThemeWithImages DefaultTheme { get; }

        /// <summary>
        /// Failures are only logged, so a caller sees success even when the repository write fails.
        /// </summary>
        public async Task SaveTheme(QuickConnectTheme theme)
        {
            try
            {
                await _themeRepository.SaveTheme(theme);
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Failed to save theme '{theme.ConnectThemeId}' to repository: " + e.Message);
            }
        }

        public async Task<QuickConnectThemeWithImages> LoadThemeWithImagesByTenantId(string tenantId)
        {
            return await _themeRepository.FetchByTenantIdWithImages(tenantId);
        }

        public async Task<byte[]> FetchSplashScreenForTenant(string tenantId)
        {
            return await _themeRepository.FetchSplashScreenForTenant(tenantId);
        }

        public async Task<List<ConnectSplashScreenHash>> FetchSplashScreenHashes()
        {
            return await _themeRepository.FetchSplashScreenHashes();
        }

        /// <summary>
        /// An empty tenant id is replaced on the caller's own object before saving. An error whose
        /// message reports a duplicate key on a unique constraint is rethrown as a plain Exception
        /// saying the dial suffix is not unique. Any other error is rethrown as it is.
        /// </summary>
        public async Task SaveTheme(QuickConnectThemeWithImages theme)
        {
            try
            {
                if (string.IsNullOrEmpty(theme.TenantId))
                {
                    theme.TenantId = "unknown-tenant-id";
                }
                await _themeRepository.SaveThemeWithImages(theme);
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Failed to save images for '{theme.ConnectThemeId}' to repository: " + e.Message);
                if(e.Message.Contains("duplicate key value violates unique constraint"))
                    throw new Exception($"Dial suffix is not unique.");
                throw;
            }
        }

        /// <summary>
        /// A null or empty id returns DefaultTheme without touching the repository. An error is
        /// logged and also yields DefaultTheme; otherwise the repository result is returned as is.
        /// </summary>
        public async Task<QuickConnectTheme> LoadThemeFromTenantId(string tenantId)
        {
            if (string.IsNullOrEmpty(tenantId))
            {
                return DefaultTheme;
            }

            try
            {
                var theme = await _themeRepository.FetchByTenantIdWithImages(tenantId);
                return theme;
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Failed to load theme '{tenantId}' from repository: " + e.Message);
                return DefaultTheme;
            }
        }

        /// <summary>
        /// On failure an empty list is returned, so callers cannot tell an error from having no
        /// themes.
        /// </summary>
        public async Task<List<QuickConnectTheme>> LoadAllThemes()
        {
            try
            {
                return await _themeRepository.FetchThemesForAllTenants();
            }
            catch (Exception e)
            {
                _logger.JalviviaError("Failed to all themes from repository: " + e.Message);
                return new List<QuickConnectTheme> { };
            }
        }

        /// <summary>
        /// The id is first looked up as a theme id to find its tenant; if that finds nothing, the
        /// id itself is tried as a tenant id. Trace: "abc" with no tenant found becomes tenant
        /// "abc". A whitespace-only id passes the first empty check, fails the second and gets the
        /// default splash.
        /// </summary>
        public async Task<SKBitmap> LoadOriginalImage(string themeId, bool showConnectingDialog = false)
        {
            try
            {
                if (string.IsNullOrEmpty(themeId))
                {
                    return DefaultTheme.SplashScreen.Decode();
                }

                var tenantId = await _themeRepository.FetchTenantId(themeId);

                if (string.IsNullOrWhiteSpace(tenantId))
                {
                    tenantId = themeId;
                }

                if (string.IsNullOrWhiteSpace(tenantId))
                {
                    return DefaultTheme.SplashScreen.Decode();
                }

                var theme = (await _themeRepository.FetchByTenantIdWithImages(tenantId));
                // A non-empty original image is chosen over the splash screen.
                var data = theme?.OriginalImage?.Length > 0 ? theme.OriginalImage : theme?.SplashScreen;

                if (data == null || data.Length == 0)
                {
                    return DefaultTheme.SplashScreen.Decode();
                }

                return data.Decode();
            }
            catch (Exception e)
            {
                // Logs with the exception object and then falls through to the default splash
                // below.
                _logger.JalviviaError(e, $"Failed to load splash image for '{themeId}' from repository: " + e.Message);
            }

            return DefaultTheme.SplashScreen.Decode();
        }

        /// <summary>
        /// Falls back to the default logo for a whitespace id, a missing theme or logo, or any
        /// error; each path returns a new bitmap.
        /// </summary>
        public async Task<SKBitmap> LoadLogo(string tenantId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(tenantId))
                {
                    return DefaultTheme.Logo.Decode();
                }

                var theme = await _themeRepository.FetchByTenantIdWithImages(tenantId);

                if (theme?.Logo == null)
                {
                    return DefaultTheme.Logo.Decode();
                }
                return theme.Logo.Decode();
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Failed to load logo for tenant '{tenantId}' from repository: " + e.Message);
                return DefaultTheme.Logo.Decode();
            }
        }

        /// <summary>
        /// Yields the default PNG bytes or the tenant logo re-encoded as PNG, with a PNG data URI
        /// prefix.
        /// </summary>
        public async Task<string> LoadLogoAsDataString(string tenantId)
        {
            string data;
            if (string.IsNullOrEmpty(tenantId))
            {
                data = Convert.ToBase64String(DefaultTheme.Logo);
            }
            else
            {
                using var bitmap = await LoadLogo(tenantId);

                data = bitmap.ToBase64(SKEncodedImageFormat.Png, 100);
            }

            return "data:image/png;base64," + data;
        }
    }
}
