/*
 * Background loop that, once an hour, takes the WebCallMetrics snapshot for the elapsed interval
 * and forwards per-endpoint call counts to the telemetry sink. A failure in one report is logged,
 * and the loop keeps running. Cancelling the stopping token ends the loop quietly. The first
 * report comes one interval after start, and calls still in the bucket at shutdown are not
 * reported.
 */
using DorviLia.Appliance.Core.Library.CallTelemetry;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.ProvisioningAPI.Helpers;

public sealed class WebCallMetricsHostedService : BackgroundService
{
    private WebCallMetrics webCallMetrics;
    private ICallTelemetrySink callTelemetrySink;
    private ILogger<WebCallMetricsHostedService> logger;
    private readonly TimeSpan _reportInterval;

    public WebCallMetricsHostedService(WebCallMetrics webCallMetrics, ICallTelemetrySink callTelemetrySink, ILogger<WebCallMetricsHostedService> logger)
    {
        this.webCallMetrics = webCallMetrics;
        this.callTelemetrySink = callTelemetrySink;
        this.logger = logger;
        _reportInterval = TimeSpan.FromHours(1);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(_reportInterval, stoppingToken);

                try
                {
                    IntervalSnapshot report = webCallMetrics.ReportAndReset();
                    SendTelemetry(report);
                }
                catch (Exception exception)
                {
                    logger.JalviviaError(exception, "Failed to report web call metrics.");
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private void SendTelemetry(IntervalSnapshot report)
    {
        // An empty interval sends nothing, although ReportAndReset has already logged it.
        if (!report.Endpoints.Any())
            return;

        CallTelemetry t = new CallTelemetry
        {
            Kind = "aggregate",
            DurationMs = (int)_reportInterval.TotalMilliseconds,
            Source = "connect_api",
            Timestamp = report.StoppedUtc,
            Tags =
            {
                ["hostname"] = NetworkHelper.GetHostname()
            },
            Values = report.Endpoints.ToDictionary(
                x => "apimetrics." + x.EndpointKey,
                x => new CallTelemetryValue()
                {
                    DataType = "int",
                    Value = x.CallCount.ToString()
                })
        };

        callTelemetrySink.Emit(t);
    }
}
