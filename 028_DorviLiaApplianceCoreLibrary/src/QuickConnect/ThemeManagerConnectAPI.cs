/*
 * Serves tenant themes and their images from the Connect API through one IConnectApiClient, which
 * the factory creates in the constructor. Every read goes through GetFullThemeInfoByTenantId,
 * which sends a ThemeGetRequestV4 keyed by tenant id. The public loaders then map the response to
 * a QuickConnectTheme or pick one of its image arrays. A FileNotFoundException is treated as "no
 * theme". Other failures are logged and answered with null or with DefaultTheme, whose images are
 * built from the default splash and logo bitmaps at construction. Saves send a ThemeSaveRequestV4
 * and rethrow any failure after logging it.
 */
using Microsoft.Extensions.Logging;
using SkiaSharp;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.Theme.V4;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.Theme;
using DorviLia.Appliance.Core.Library.Helpers.Images;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.QuickConnect
{
    public class ThemeManagerConnectAPI : IThemeManager
    {
        private readonly ILogger<ThemeManagerConnectAPI> _logger;
        /// <summary>
        /// Created once per instance; every get and save call in this class goes through this
        /// client.
        /// </summary>
        private readonly IConnectApiClient _connectApiClient;

        public ThemeManagerConnectAPI(
            IDefaultSplashScreenHandler defaultImages,
            IConnectApiClientFactory connectApiClientFactory,
            ILogger<ThemeManagerConnectAPI> logger)
        {
            _logger = logger;
            _connectApiClient = connectApiClientFactory.Create();
            // The default theme has only a placeholder tenant id, the default splash encoded as
            // JPEG at quality 90, the logo as PNG at quality 100, and no original image. It is the
            // fallback for empty ids and failed loads.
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
        /// The using block disposes the bitmap once it has been encoded, so a caller must not use
        /// that bitmap afterwards.
        /// </summary>
        private static byte[] GetImageBytes(SKBitmap image, SKEncodedImageFormat format, int quality)
        {
            using (image)
            { 
                return image.ToByteArray(format, quality);
            }
        }

        public QuickConnectThemeWithImages DefaultTheme { get; }

        /// <summary>
        /// The argument is passed on as a tenant id, so this method and
        /// LoadThemeWithImagesByTenantId send the same request.
        /// </summary>
        public async Task<QuickConnectThemeWithImages> LoadThemeWithImages(string themeId)
        {
            return await GetThemeThroughConnectAPI(themeId);
        }

        public async Task<QuickConnectThemeWithImages> LoadThemeWithImagesByTenantId(string tenantId)
        {
            return await GetThemeThroughConnectAPI(tenantId);
        }

        /// <summary>
        /// Prefers the original image when it has at least one byte and otherwise takes the stored
        /// splash screen; for example, an OriginalImage of length 0 yields SplashScreen. A
        /// not-found error returns null without logging; any other error is logged and also returns
        /// null.
        /// </summary>
        public async Task<byte[]> FetchSplashScreenForTenant(string tenantId)
        {
            try
            {
                var themeGetResponse = await GetFullThemeInfoByTenantId(tenantId);
                return (themeGetResponse?.OriginalImage?.Length > 0) ? themeGetResponse.OriginalImage : themeGetResponse?.SplashScreen;
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Failed to get splash screen for tenant '{tenantId}' through Connect API, {e.Message}");
                return null;
            }
        }

        public Task<List<ConnectSplashScreenHash>> FetchSplashScreenHashes()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Combines the mapped theme fields with the three image arrays of the same response, so
        /// one request serves both.
        /// </summary>
        private async Task<QuickConnectThemeWithImages> GetThemeThroughConnectAPI(string tenantId)
        {
            try
            {
                var result = await GetFullThemeInfoByTenantId(tenantId);
                return new QuickConnectThemeWithImages(GetQuickConnectThemeFromThemeGetResponse(result), result.SplashScreen, result.Logo, result.OriginalImage);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (Exception e)
            {
                _logger.JalviviaError("Failed to get theme by tenant id through Connect API, " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// FileNotFoundException is rethrown without logging, so callers can tell a missing theme
        /// from a failure. Any other exception is logged here and rethrown, and the caller chooses
        /// the fallback.
        /// </summary>
        public async Task<ThemeGetResponseV4> GetFullThemeInfoByTenantId(string tenantId)
        {
            try
            {
                var request = new ThemeGetRequestV4
                {
                    TenantId = tenantId
                };
                return await _connectApiClient.ConfigThemeGet(request);
            }
            catch (FileNotFoundException)
            {
                throw;
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Failed to get theme '{tenantId}' from Connect Api: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// A null response maps to an empty QuickConnectTheme rather than null; otherwise only the
        /// listed fields are copied, and the images are left out.
        /// </summary>
        public QuickConnectTheme GetQuickConnectThemeFromThemeGetResponse(ThemeGetResponseV4 themeGetResponse)
        {
            if (themeGetResponse == null)
            {
                return new QuickConnectTheme();
            }

            return new QuickConnectTheme() {
                ConnectThemeId = themeGetResponse.ConnectThemeId,
                TenantId = themeGetResponse.TenantId,
                AccentColor = themeGetResponse.AccentColor,
                BackgroundColor = themeGetResponse.BackgroundColor,
                FontColor = themeGetResponse.FontColor,
                ShowConnectingDialog = themeGetResponse.ShowConnectingDialog,
                CreatedAt = themeGetResponse.CreatedAt,
                CreatedBy = themeGetResponse.CreatedBy,
                UpdatedAt = themeGetResponse.UpdatedAt,
                Suffix = themeGetResponse.Suffix
            };
        }

        public async Task SaveTheme(QuickConnectThemeWithImages theme)
        {
            try
            {
                // Missing images are sent as empty arrays instead of null.
                var themeSaveRequest = new ThemeSaveRequestV4
                {
                    TenantId = theme.TenantId,
                    AccentColor = theme.AccentColor,
                    BackgroundColor = theme.BackgroundColor,
                    FontColor = theme.FontColor,
                    ShowConnectingDialog = theme.ShowConnectingDialog,
                    CreatedBy = theme.CreatedBy,
                    Suffix = theme.Suffix,
                    SplashScreen = theme.SplashScreen ?? [],
                    Logo = theme.Logo ?? [],
                    OriginalImage = theme.OriginalImage ?? []
                };
                await _connectApiClient.ConfigThemeSave(themeSaveRequest);
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Failed to save images for '{theme.ConnectThemeId}' to Connect Api: " + e.Message);
                throw;
            }
        }

        public async Task SaveTheme(QuickConnectTheme theme)
        {
            try
            {
                // No image fields are set, so this request carries only the colors, the dialog
                // flag, the creator and the suffix.
                var themeSaveRequest = new ThemeSaveRequestV4
                {
                    TenantId = theme.TenantId,
                    AccentColor = theme.AccentColor,
                    BackgroundColor = theme.BackgroundColor,
                    FontColor = theme.FontColor,
                    ShowConnectingDialog = theme.ShowConnectingDialog,
                    CreatedBy = theme.CreatedBy,
                    Suffix = theme.Suffix
                };
                await _connectApiClient.ConfigThemeSave(themeSaveRequest);
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Failed to save theme for '{theme.ConnectThemeId}' to Connect Api: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// A null or empty id returns DefaultTheme without any request. A not-found error returns
        /// null, while any other error falls back to DefaultTheme.
        /// </summary>
        public async Task<QuickConnectTheme> LoadThemeFromTenantId(string tenantId)
        {
            try
            {
                if (string.IsNullOrEmpty(tenantId))
                {
                    return DefaultTheme;
                }
                var request = new ThemeGetRequestV4
                {
                    TenantId = tenantId
                };
                var result = await _connectApiClient.ConfigThemeGet(request);
                return GetQuickConnectThemeFromThemeGetResponse(result);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Failed to load theme '{tenantId}' from Connect Api: " + e.Message);
                return DefaultTheme;
            }
        }

        /// <summary>
        /// For an empty id, the stored default logo bytes, already PNG, are used directly.
        /// Otherwise the tenant's logo bitmap is re-encoded as PNG at quality 100. In both cases
        /// the base64 text gets a PNG data URI prefix.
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
                // The using declaration disposes the bitmap from LoadLogo once it has been
                // encoded.
                using var bitmap = await LoadLogo(tenantId);

                data = bitmap.ToBase64(SKEncodedImageFormat.Png, 100);
            }

            return "data:image/png;base64," + data;
        }

        /// <summary>
        /// The id goes to the tenant lookup; useLogo false selects the original image, or the
        /// splash screen when the original is empty.
        /// </summary>
        public Task<SKBitmap> LoadOriginalImage(string themeId, bool showConnectingDialog = false)
        {
            return LoadImageFromTheme(themeId, false);
        }

        public Task<SKBitmap> LoadLogo(string tenantId)
        {
            return LoadImageFromTheme(tenantId, true);
        }

        /// <summary>
        /// Every fallback builds a bitmap from the default bytes again, so each call returns a new
        /// bitmap that the caller must dispose. Trace for useLogo false: if OriginalImage is null
        /// and SplashScreen is empty, data has length 0 and the default splash is returned. A
        /// whitespace id skips the request entirely.
        /// </summary>
        private async Task<SKBitmap> LoadImageFromTheme(string tenantId, bool useLogo)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(tenantId))
                {
                    return (useLogo ? DefaultTheme.Logo : DefaultTheme.SplashScreen).Decode();
                }

                var theme = await GetFullThemeInfoByTenantId(tenantId);

                byte[] data = useLogo
                    ? theme?.Logo
                    : (theme?.OriginalImage?.Length > 0 ? theme.OriginalImage : theme?.SplashScreen);

                if (data == null || data.Length == 0)
                {
                    return (useLogo ? DefaultTheme.Logo : DefaultTheme.SplashScreen).Decode();
                }

                return data.Decode();
            }
            catch (FileNotFoundException)
            {
                return (useLogo ? DefaultTheme.Logo : DefaultTheme.SplashScreen).Decode();
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Failed to load {(useLogo ? "logo" : "original image")} for '{tenantId}' from Connect Api: {e.Message}");
                return (useLogo ? DefaultTheme.Logo : DefaultTheme.SplashScreen).Decode();
            }
        }
    }
}
