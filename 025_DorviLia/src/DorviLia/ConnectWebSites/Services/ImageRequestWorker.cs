/*
 * Listens for image requests on a shared message exchange and answers each by asking a publisher
 * for either a splash screen or a controls-page QR image for the named call. StartAsync registers
 * one handler with the base receiver. The handler parses the message and drops anything with a
 * version above 1, an unknown content type, no content or a blank call id. It then dispatches on
 * the content type. StopAsync disposes the base receiver, ending the listening.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.ConnectWebSites.Models;
using DorviLia.ConnectWebSites.Publishers;
using RabbitMQ.Client.Events;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConnectWebSites.Services;

public class ImageRequestWorker : ConnectMessageReceiverBase, IHostedService
{
    private readonly ISplashScreenPublisher _splashScreenPublisher;
    private readonly IControlsPageQRPublisher _controlsPageQRPublisher;
    private readonly ILogger<ImageRequestWorker> _logger;

    /// <summary>
    /// The requests arrive on the quick connect exchange.
    /// </summary>
    public ImageRequestWorker(IRabbitClient rabbitClient, ISplashScreenPublisher splashScreenPublisher,
        IControlsPageQRPublisher controlsPageQRPublisher, ILogger<ImageRequestWorker> logger)
        : base(ExchangeHelper.QuickConnectExchange, "fanout", true, rabbitClient, logger)
    {
        _splashScreenPublisher = splashScreenPublisher;
        _controlsPageQRPublisher = controlsPageQRPublisher;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Any failure inside the handler, whether from parsing or from either publisher, is caught
        // and logged at the bottom, so one bad message does not escape the handler.
        await base.ListenForConnectMessage(async (_, args) =>
        {
            try
            {
                Message<Models.ImageRequest> message = RabbitmqMessageParsingHelper.ParseReceivedMessage<Models.ImageRequest>(args);

                // Versions 0 and 1 pass this check; version 2 or higher is logged and dropped
                // without a reply.
                if(message.Version > 1)
                {
                    _logger.JalviviaWarning($"Received splash screen request message with version {message.Version}, ignoring...");
                    return;
                }

                // Only these two content types are accepted; they are the same two values the
                // dispatch below branches on.
                if (message.ContentType != "SplashScreenRequest" && 
                    message.ContentType != "ControlsPageQrRequest")
                {
                    _logger.JalviviaWarning("Received image request with content type " + message.ContentType +
                                          ", ignoring...");
                    return;
                }

                if (message.Content == null)
                {
                    _logger.JalviviaWarning("Received splash screen request without any content, ignoring...");
                    return;
                }

                // Null, empty and whitespace-only call ids are all rejected here, so both
                // publishers below always receive a call id with visible text.
                if (string.IsNullOrWhiteSpace(message.Content.CallId))
                {
                    _logger.JalviviaWarning("The splash screen request did not contain any CallId, ignoring...");
                    return;
                }

                var content = message.Content;

                if(String.IsNullOrEmpty(content.CallId))
                    _logger.JalviviaWarning($"The quick connect request did not contain any content");

                if(message.ContentType == "SplashScreenRequest")
                {
                    // Only splash screen requests forward the static-meeting flag, together with
                    // the fixed "qr_screen" value; the controls-page branch passes just the call
                    // id and tenant id.
                    await _splashScreenPublisher.PublishSplashScreen("qr_screen", content.CallId, content.TenantId, content.isStaticMeeting);
                    _logger.JalviviaDebug($"Received GoQrSplashScreen request and replied back for call '{content.CallId}', {nameof(content.TenantId)}:'{content.TenantId}'");
                    return;
                }

                if(message.ContentType == "ControlsPageQrRequest")
                {
                    await _controlsPageQRPublisher.PublishControlsPageQr(content.CallId, content.TenantId);
                    _logger.JalviviaDebug($"Received ControlsPageQr request and replied back for call '{content.CallId}', {nameof(content.TenantId)}:'{content.TenantId}'");
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "An error occured while trying to parse quick connect request message");
            }
        });
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        base.Dispose();
        return Task.CompletedTask;
    }
}
