/*
 * Publishes each call telemetry item on its own as soon as it is emitted, without queueing or
 * batching.
 */
using Microsoft.Extensions.Logging;

namespace DorviLia.Appliance.Core.Library.CallTelemetry;

public class DirectCallTelemetrySink : ICallTelemetrySink
{
    private ICallTelemetryPublisher _publisher;

    private ILogger<DirectCallTelemetrySink> _logger;

    public DirectCallTelemetrySink(ICallTelemetryPublisher publisher, ILogger<DirectCallTelemetrySink> logger)
    {
        _publisher = publisher;
        _logger = logger;
    }

    public void Emit(CallTelemetry telemetry)
    {
        // Fire-and-forget: Emit returns before Send completes. Any exception from Send is caught
        // inside Publish and logged as a warning, so it never reaches the caller.
        _ = Publish(telemetry);
    }

    private async Task Publish(CallTelemetry telemetry)
    {
        try
        {
            await _publisher.Send(telemetry);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to publish call telemetry.");
        }
    }
}
