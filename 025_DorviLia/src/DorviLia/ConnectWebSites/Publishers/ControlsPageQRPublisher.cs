/*
 * Builds a QR code that points at the quick-connect controls page for a call, and publishes it
 * over RabbitMQ as a base64 PNG. PublishControlsPageQr opens one channel and declares the exchange
 * on first use. It then wraps the result of GenerateControlsPageQRImage in a version 2 message
 * with content type SplashScreenInfo. A failure to generate the image surfaces as an exception,
 * which the publish method catches and logs, so nothing is sent for that call.
 */
using System.Drawing;
using SkiaSharp;
using DorviLia.Appliance.Core.Library.Helpers.Images;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.ConnectWebSites.Models;
using RabbitMQ.Client;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConnectWebSites.Publishers;

public class ControlsPageQRPublisher : IDisposable, IControlsPageQRPublisher
{
    private readonly IRabbitClient _rabbitClient;
    private readonly GoConfig _config;
    private readonly IWebHostEnvironment _webEnv;
    private readonly ILogger<ControlsPageQRPublisher> _logger;
    private const int Version = 2;
    private const string MessageContentType = "SplashScreenInfo";
    /// <summary>
    /// Created lazily by the first publish and disposed in Dispose.
    /// </summary>
    private RabbitMQ.Client.IChannel? _channel;

    public ControlsPageQRPublisher(IRabbitClient rabbitClient, GoConfig config, IWebHostEnvironment webEnv,
        ILogger<ControlsPageQRPublisher> logger)
    {
        _rabbitClient = rabbitClient;
        _config = config;
        _webEnv = webEnv;
        _logger = logger;
        // Side length handed to the QR helper. It defaults to 250 and can be changed through the
        // property before publishing.
        QrCodeSize = 250;
    }

    public uint QrCodeSize { get; set; }


    public async Task PublishControlsPageQr(string callId, string tenantId)
    {
        try
        {
            if (_channel == null)
            {
                _channel = await _rabbitClient.CreateNewChannel();
                await ExchangeHelper.DeclareControlsPageQrExchange(_channel);
            }

            var message = new Message<ControlsPageQRInfo>
            {
                Id = Guid.NewGuid().ToString(),
                Timestamp = DateTimeOffset.UtcNow,
                Version = Version,
                ContentType = MessageContentType,
                Content = GenerateControlsPageQRImage(callId, tenantId)
            };

            // Publishes under the name call_controls_page_qr and passes the call id as the final
            // argument.
            await _rabbitClient.PublishMessage(message, "call_controls_page_qr", _channel, callId);
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex,
                $"[controls_page_qr_overlay]: Failed to publish controls page qr info info for call id: {callId}");
        }
    }

    /// <summary>
    /// Returns the encoded image, or throws when the helper yields null or fails. Its caller
    /// therefore never receives a message with empty content.
    /// </summary>
    private ControlsPageQRInfo GenerateControlsPageQRImage(string callId, string tenantId)
    {
        try
        {
            var logoPath = Path.Combine(_webEnv.WebRootPath, "img", "logo3.png");
            using var qrCode = VeldelorQrCodeHelper.CreateQrCodeAdvancedImage(
                $"https://{_config.QuickConnectAddress}/controls/{callId}/{true}/{tenantId}", QrCodeSize,
                Color.White, Color.Black, true, logoPath);
            // A null image skips the return and falls through to the throw at the end.
            if (qrCode != null)
            {
                // The PNG is encoded at quality 100, and the bitmap is disposed by the using
                // declaration when the method exits.
                var result = new ControlsPageQRInfo(qrCode.ToBase64(SKEncodedImageFormat.Png, 100));
                _logger.JalviviaDebug(
                    $"[controls_page_qr_overlay]: Generated Controls Page QR image for: https://{_config.QuickConnectAddress}/controls/{callId}/{true}/{tenantId}");
                return result;
            }
        }
        catch (Exception ex)
        {
            _logger.JalviviaError(ex,
                $"[controls_page_qr_overlay]: Failed to load controls page qr info info for call id: {callId}");
        }

        // Reached when the helper returns null, or after its exception has been logged. The throw
        // stops PublishControlsPageQr before anything is sent.
        throw new Exception($"[controls_page_qr_overlay]: Unable to load controls page qr info info for call id: {callId}");
    }

    public void Dispose()
    {
        _channel?.Dispose();
    }
}
