/*
 * Envelope that wraps any payload with an id, sender, content type tag and timestamp; Version
 * starts at 1.
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ.Models;

public class Message<T>
{
    public string Id { get; set; }
    public int Version { get; set; } = 1;
    public string SenderId { get; set; }
    public string ContentType { get; set; }
    public DateTimeOffset Timestamp { get; set; }
    public T Content { get; set; }
}
