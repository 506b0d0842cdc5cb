/*
 * Describes where a message is published: the exchange name and type, a routing key that is empty
 * by default, and the properties attached to each message.
 */
using RabbitMQ.Client;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Models;

public class PublisherInfo
{
    public string ExchangeName { get; set; }
    public string ExchangeType { get; set; }
    public string RoutingKey { get; set; } = "";
    public BasicProperties PublishProperties { get; set; }

    /// <summary>
    /// Copies the exchange name, type and routing key; PublishProperties stays null in the new
    /// instance.
    /// </summary>
    public PublisherInfo(PublisherInfo other)
    {
        ExchangeName = other.ExchangeName;
        ExchangeType = other.ExchangeType;
        RoutingKey = other.RoutingKey;
    }

    public PublisherInfo()
    {
    }
}
