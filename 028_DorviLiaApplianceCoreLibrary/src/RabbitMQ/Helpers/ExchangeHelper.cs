/*
 * Holds the broker exchange names that publishers and consumers share, and declares some of those
 * exchanges on a given channel. Each declare method issues one exchange declaration with a fixed
 * type (fanout, topic or direct). Every declaration here is non-durable, so the exchange is lost
 * when the broker restarts. None is auto-deleting, so the exchange stays while no queue is bound.
 * QueueHelper binds its queues to these same names, and a binding fails while the named exchange
 * does not exist on the broker.
 */
using RabbitMQ.Client;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;

public static class ExchangeHelper
{
    /// <summary>
    /// The declare methods below and the bindings in QueueHelper both use these constants, so
    /// changing a value changes which broker exchange both sides meet on.
    /// </summary>
    public const string CallDataExchangeName = "call_data";
    public const string CallEventExchangeName = "call_events";
    public const string GetGatewayExchangeName = "get_gateway";
    public const string CallHeartbeatName = "call_heartbeat";
    public const string CallMeetingDetailsName = "call_meeting_details";
    public const string ContainerStatusExchange = "container_status";
    public const string ServiceMessageExchange = "service_message";
    public const string CallJoinDetailsExchange = "call_join_details";
    public const string CallActionsExchange = "call_actions";
    public const string CallTelemetryExchange = "call_telemetry";
    public const string SplashScreenExchange = "call_splashscreen";
    public const string ControlsPageQrExchange = "call_controls_page_qr";
    public const string QuickConnectExchange = "quick_connect";
    public const string ConnectThemeProviderExchangeName = "theme_provider";
    public const string TenantConfigurationExchange = "tenant_configuration";

    /// <summary>
    /// Redeclaring an existing exchange with a different type or durability makes the broker reject
    /// the declaration with a channel error, so these arguments must match every other declarer of
    /// the same name.
    /// </summary>
    public static async Task DeclareCallEventExchange(IChannel channel)
    {
        // A fanout exchange copies each message to every bound queue and ignores the routing key,
        // which is why CreateCallEventQueue binds with an empty key.
        await channel.ExchangeDeclareAsync(exchange: CallEventExchangeName, type: ExchangeType.Fanout, durable: false,
            autoDelete: false);
    }

    public static async Task DeclareGetGatewayExchange(IChannel channel)
    {
        // A topic exchange matches dotted routing keys against binding patterns, so gateway
        // requests reach only the queues bound with a matching key, such as the default
        // "DEFAULT.NO_GPU".
        await channel.ExchangeDeclareAsync(exchange: GetGatewayExchangeName, type: ExchangeType.Topic, durable: false,
            autoDelete: false);
    }

    public static async Task DeclareContainerStatusExchange(IChannel channel)
    {
        await channel.ExchangeDeclareAsync(exchange: ContainerStatusExchange, type: ExchangeType.Fanout, durable: false,
            autoDelete: false);
    }

    public static async Task DeclareServiceMessageExchange(IChannel channel)
    {
        // A direct exchange routes only on an exact routing key match, so each service message
        // queue receives just the key it was bound with.
        await channel.ExchangeDeclareAsync(exchange: ServiceMessageExchange, type: ExchangeType.Direct, durable: false,
            autoDelete: false);
    }
    
    public static async Task DeclareCallJoinDetailsExchange(IChannel channel)
    {
        await channel.ExchangeDeclareAsync(exchange: CallJoinDetailsExchange, type: ExchangeType.Direct, durable: false,
            autoDelete: false);
    }
    
    public static async Task DeclareCallActionsExchange(IChannel channel)
    {
        await channel.ExchangeDeclareAsync(exchange: CallActionsExchange, type: ExchangeType.Topic, durable: false,
            autoDelete: false);
    }
    
    public static async Task DeclareCallTelemetryExchange(IChannel channel)
    {
        await channel.ExchangeDeclareAsync(exchange: CallTelemetryExchange, type: ExchangeType.Topic, durable: false,
            autoDelete: false);
    }

    public static async Task DeclareSplashScreenExchange(IChannel channel)
    {
        await channel.ExchangeDeclareAsync(exchange: SplashScreenExchange, type: ExchangeType.Direct, durable: false,
            autoDelete: false);
    }

    public static async Task DeclareControlsPageQrExchange(IChannel channel)
    {
        await channel.ExchangeDeclareAsync(exchange: ControlsPageQrExchange, type: ExchangeType.Direct, durable: false,
            autoDelete: false);
    }
}
