/*
 * Holds the address that replies are sent back to; the parameterless constructor generates a fresh
 * GUID string for it.
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ.Models;

public class RabbitmqRequestReplyIdentifier : IRabbitmqRequestReplyIdentifier
{
    public RabbitmqRequestReplyIdentifier(string receiverId)
    {
        ReplyToAddress = receiverId;
    }

    public RabbitmqRequestReplyIdentifier() : this(Guid.NewGuid().ToString())
    {
    }
    public string ReplyToAddress { get; }
}
