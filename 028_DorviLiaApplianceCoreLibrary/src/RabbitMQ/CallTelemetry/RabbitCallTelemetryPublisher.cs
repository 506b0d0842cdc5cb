/*
 * Publishes call telemetry to the "call_telemetry" topic exchange, either one item per message or
 * a whole batch in one message. The routing key is built from the telemetry's source and kind, so
 * consumers can bind to patterns covering a single source or a single kind.
 */
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using DorviLia.Appliance.Core.Library.CallTelemetry;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallTelemetry;

public class RabbitCallTelemetryPublisher : ConnectMessagePublisherBase, ICallTelemetryPublisher
{
    public RabbitCallTelemetryPublisher(
        IRabbitClient rabbitClient,
        ILogger<RabbitCallTelemetryPublisher> logger)
        : base(
            rabbitClient: rabbitClient,
            logger: logger,
            name: "CallTelemetry",
            exchangeName: "call_telemetry",
            exchangeType: "topic")
    {
    }

    public async Task Send(DorviLia.Appliance.Core.Library.CallTelemetry.CallTelemetry telemetry)
    {
        ArgumentNullException.ThrowIfNull(telemetry);

        // CreateRoutingKey validates before anything is sent, so telemetry without a source or
        // kind throws ArgumentException and is not published.
        string routingKey = CreateRoutingKey(telemetry);
        await base.SendGeneric(telemetry, routingKey);
    }

    public async Task Send(IReadOnlyCollection<DorviLia.Appliance.Core.Library.CallTelemetry.CallTelemetry> telemetry)
    {
        ArgumentNullException.ThrowIfNull(telemetry);
        // An empty batch publishes nothing rather than an empty message.
        if (telemetry.Count == 0)
        {
            return;
        }

        // The whole batch goes out under the first item's routing key, and only that item's source
        // and kind are validated.
        string routingKey = CreateRoutingKey(telemetry.First());
        Message<IReadOnlyCollection<DorviLia.Appliance.Core.Library.CallTelemetry.CallTelemetry>> message = new()
        {
            Id = Guid.NewGuid().ToString(),
            Timestamp = DateTimeOffset.UtcNow,
            Version = 1,
            ContentType = "CallTelemetryBatch",
            Content = telemetry
        };

        // The exchange name and type repeat the values given to the base constructor.
        PublisherInfo publisherInfo = new()
        {
            ExchangeName = "call_telemetry",
            ExchangeType = "topic",
            RoutingKey = routingKey
        };

        await SendGenericMessage(message, publisherInfo);
    }

    private static string CreateRoutingKey(DorviLia.Appliance.Core.Library.CallTelemetry.CallTelemetry telemetry)
    {
        ArgumentNullException.ThrowIfNull(telemetry);

        if (string.IsNullOrWhiteSpace(telemetry.Source))
        {
            throw new ArgumentException("Call telemetry source is required to create the routing key.", nameof(telemetry));
        }
        if (string.IsNullOrWhiteSpace(telemetry.Kind))
        {
            throw new ArgumentException("Call telemetry kind is required to create the routing key.", nameof(telemetry));
        }

        // Both parts are trimmed and lower-cased. For example, Source " Gateway " and Kind "Audio"
        // give "gateway.audio".
        return $"{telemetry.Source.Trim().ToLowerInvariant()}.{telemetry.Kind.Trim().ToLowerInvariant()}";
    }
}
