/*
 * Queue and binding settings read by QueueHelper.CreateAndBindQueue. The defaults give a
 * server-named, non-durable, exclusive, auto-deleting queue with automatic acknowledgement.
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ.Models;

public class ReceiverInfo
{
    public string ExchangeName { get; set; }
    public string ExchangeType { get; set; }
    public string QueueName { get; set; } = "";
    public string QueueBindingKey { get; set; } = "";
    public bool DurableQueue { get; set; } = false;
    public bool ExclusiveQueue { get; set; } = true;
    public bool AutoDeleteQueue { get; set; } = true;
    public bool AutoAck { get; set; } = true;
    public bool RequiredSubscription { get; set; } = false;
}
