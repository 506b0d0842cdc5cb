/*
 * Picks a splash screen image by screen name, pairs it with the tenant's theme colors and
 * publishes it over RabbitMQ as a version 2 SplashScreenInfo message. PublishSplashScreen opens a
 * channel and declares the exchange on first use, then builds the content on the thread pool
 * through GetSplashScreenImage. That method loads the tenant's theme, falling back to the default
 * theme. It then either picks one of three stock images and encodes it as JPEG, or returns an
 * empty placeholder for the join screen. Any failure is logged and nothing is published.
 */
using SkiaSharp;
using DorviLia.Appliance.Core.Library.Connect.Theme;
using DorviLia.Appliance.Core.Library.Helpers.Images;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.QuickConnect;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.ConnectWebSites.Models;
using RabbitMQ.Client;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConnectWebSites.Publishers;

public class SplashScreenPublisher : IDisposable, ISplashScreenPublisher
{
    private readonly IRabbitClient _rabbitClient;
    private readonly IThemeManager _themeManager;
    private readonly ISplashScreenCreator _splashscreenCreator;
    private readonly IDefaultSplashScreenHandler _defaultSplashScreenHandler;
    private readonly ILogger<SplashScreenPublisher> _logger;
    private const int Version = 2;
    private const string MessageContentType = "SplashScreenInfo";
    /// <summary>
    /// Null until the first publish, then reused; Dispose releases it.
    /// </summary>
    private RabbitMQ.Client.IChannel? _channel;

    public SplashScreenPublisher(IRabbitClient rabbitClient, IThemeManager themeManager,
        ISplashScreenCreator splashscreenCreator, IDefaultSplashScreenHandler defaultSplashScreenHandler
        , ILogger<SplashScreenPublisher> logger)
    {
        _rabbitClient = rabbitClient;
        _themeManager = themeManager;
        _splashscreenCreator = splashscreenCreator;
        _defaultSplashScreenHandler = defaultSplashScreenHandler;
        _logger = logger;
    }

    public async Task PublishSplashScreen(string splashScreen, string callId, string tenantId, bool isStaticMeeting)
    {
        try
        {
            if (_channel == null)
            {
                _channel = await _rabbitClient.CreateNewChannel();
                await ExchangeHelper.DeclareSplashScreenExchange(_channel);
            }

            // Task.Run moves theme loading and image encoding onto the thread pool. An exception
            // from it aborts the publish and is caught below.
            var message = new Message<SplashScreenInfo>
            {
                Id = Guid.NewGuid().ToString(),
                Timestamp = DateTimeOffset.UtcNow,
                Version = Version,
                ContentType = MessageContentType,
                Content = await Task.Run(async () =>
                    await GetSplashScreenImage(splashScreen, callId, tenantId, isStaticMeeting))
            };

            // Publishes under the name call_splashscreen and passes the call id as the final
            // argument.
            await _rabbitClient.PublishMessage(message, "call_splashscreen", _channel, callId);
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, $"Failed to publish splash screen info for call id: {callId}");
        }
    }

    private async Task<SplashScreenInfo> GetSplashScreenImage(string splashScreen, string callId, string tenantId,
        bool isStaticMeeting)
    {
        try
        {
            QuickConnectTheme? loadedTheme = await _themeManager.LoadThemeFromTenantId(tenantId);
            // A null tenant theme is replaced by the manager's default, so the colors used below
            // are always available.
            var quickConnectTheme = loadedTheme ?? _themeManager.DefaultTheme;
            // Only join_screen yields false. Every other name, including unrecognised ones, marks
            // the info as loaded from the database.
            var loadedFromDb = splashScreen != "join_screen";
            SKBitmap? splashScreenImage = null;
            var width = 0;
            var height = 0;
            var showOverlay = false;

            // Each screen has fixed dimensions: qr 1250x427, login 950x347 and select 930x332.
            // Only the QR screen turns on showOverlay.
            if (splashScreen == "qr_screen")
            {
                splashScreenImage = _defaultSplashScreenHandler.SplashQr;
                // The stock QR splash is handed to AddQrToImage together with the call, the tenant
                // and the static-meeting flag. The image it returns is the one that gets encoded.
                splashScreenImage = _splashscreenCreator.AddQrToImage(splashScreenImage, callId, tenantId, isStaticMeeting);
                width = 1250;
                height = 427;
                showOverlay = true;
            }
            else if (splashScreen == "login_screen")
            {
                splashScreenImage = _defaultSplashScreenHandler.SplashLogin;
                width = 950;
                height = 347;
            }
            else if (splashScreen == "select_screen")
            {
                splashScreenImage = _defaultSplashScreenHandler.SplashSelectMeeting;
                width = 930;
                height = 332;
            }
            else if (splashScreen == "join_screen")
            {
                // The join screen returns before any image is used. It carries empty image and
                // color strings, a width and height of 0, a QR position and size of 0, no overlay,
                // and loadedFromDb false.
                return new SplashScreenInfo("", "", "", width, height, splashScreen, 0, 0, 0, showOverlay,
                    loadedFromDb);
            }

            // An unrecognised screen name leaves the image null and falls through to the throw at
            // the end.
            if (splashScreenImage != null)
            {
                // The using block disposes whichever bitmap was chosen once the result has been
                // built.
                using (splashScreenImage)
                {
                    // Encodes as JPEG at quality 90. The QR position and size come from the splash
                    // screen creator and are sent for every image screen, not only the QR screen.
                    var result = new SplashScreenInfo(splashScreenImage.ToBase64(SKEncodedImageFormat.Jpeg, 90),
                        quickConnectTheme.BackgroundColor, quickConnectTheme.FontColor, width,
                        height, splashScreen, _splashscreenCreator.QrCodePositionX,
                        _splashscreenCreator.QrCodePositionY, _splashscreenCreator.QrCodeSize, showOverlay,
                        loadedFromDb);
                    return result;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex, $"Failed to load splash screen info for call id: {callId}");
        }

        // Reached for an unknown screen name, or after a caught error has been logged.
        // PublishSplashScreen catches this and logs it again, so a failure is logged twice.
        throw new Exception($"Unable to load splash screen info for call id: {callId}");
    }


    public void Dispose()
    {
        _channel?.Dispose();
    }
}
