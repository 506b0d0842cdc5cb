/*
 * Enumerations with explicit values that name the service kinds and the gateway launcher message
 * codes.
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ.GenericServiceMessage;

public enum ServiceType
{
    GATEWAY_LAUNCHER = 0,
    RESOURCE_MANAGER = 1
}

public enum GatewayLauncherMessage
{
    STOP_GET_GETWAY_LISTENER = 0
}
