/*
 * Declares queues on a channel and binds each one to an exchange from ExchangeHelper. Most helpers
 * create a server-named queue that is non-durable, exclusive and auto-deleting, so it is private
 * to the connection and removed when that connection closes. They return the QueueDeclareOk, which
 * holds the generated name the caller consumes from. The gateway queue is the exception: it is
 * named after its binding key and is durable, so several consumers share it. CreateAndBindQueue
 * takes every setting from a ReceiverInfo.
 */
using RabbitMQ.Client;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;

public static class QueueHelper
{
    public static async Task<QueueDeclareOk> CreateCallDataQueue(IChannel channel)
    {
        // An empty name asks the broker to generate one; the positional arguments are durable
        // false, exclusive true and autoDelete true.
        var queueDeclareResult =
            await channel.QueueDeclareAsync("", false, true, true);

        await channel.QueueBindAsync(queue: queueDeclareResult.QueueName,
            exchange: ExchangeHelper.CallDataExchangeName, routingKey: string.Empty);

        return queueDeclareResult;
    }

    public static async Task<QueueDeclareOk> CreateAndBindQueue(IChannel channel, ReceiverInfo receiverInfo)
    {
        // Rejects a queue that is both non-durable and non-exclusive before anything is declared;
        // the ReceiverInfo defaults are exclusive and pass this check.
        if (!receiverInfo.DurableQueue && !receiverInfo.ExclusiveQueue)
        {
            throw new InvalidOperationException(
                "Non-exclusive RabbitMQ queues must be durable. Set DurableQueue = true or use an exclusive queue.");
        }

        var queueDeclareResult = await channel.QueueDeclareAsync(receiverInfo.QueueName, receiverInfo.DurableQueue,
            receiverInfo.ExclusiveQueue, receiverInfo.AutoDeleteQueue);

        // An empty ExchangeName skips binding, so the queue is reachable only through the broker's
        // default exchange, by its own name.
        if (receiverInfo.ExchangeName != string.Empty)
        {
            await channel.QueueBindAsync(queue: queueDeclareResult.QueueName,
                exchange: receiverInfo.ExchangeName, routingKey: receiverInfo.QueueBindingKey);
        }

        return queueDeclareResult;
    }

    public static async Task<QueueDeclareOk> CreateCallEventQueue(IChannel channel)
    {
        var queueDeclareResult =
            await channel.QueueDeclareAsync("", false, true, true);

        await channel.QueueBindAsync(queue: queueDeclareResult.QueueName,
            exchange: ExchangeHelper.CallEventExchangeName, routingKey: string.Empty);

        return queueDeclareResult;
    }


    /// <summary>
    /// This is a mutable static, so changing it affects every later call that passes no binding
    /// key.
    /// </summary>
    public static string GetGatewayQueueDefaultBinding = "DEFAULT.NO_GPU";


    public static async Task<QueueDeclareOk> CreateGetGatewayQueue(IChannel channel, string bindingKey = null)
    {
        // A null or empty key falls back to the default, so the queue name and its routing key are
        // the same string, for example "DEFAULT.NO_GPU". The queue is durable, not exclusive and
        // not auto-deleted, so it outlives consumer connections and is shared by everyone using
        // that key.
        if (string.IsNullOrEmpty(bindingKey))
        {
            bindingKey = GetGatewayQueueDefaultBinding;
        }

        // We want to have one queue shared by all servers grabbing gateway requests
        var queueDeclareResult = await channel.QueueDeclareAsync(bindingKey, true, false, false);

        await channel.QueueBindAsync(queue: queueDeclareResult.QueueName,
            exchange: ExchangeHelper.GetGatewayExchangeName, routingKey: bindingKey);

        return queueDeclareResult;
    }

    public static async Task<QueueDeclareOk> CreateContainerStatusQueue(IChannel channel)
    {
        var queueDeclareResult =
            await channel.QueueDeclareAsync("", false, true, true);

        await channel.QueueBindAsync(queue: queueDeclareResult.QueueName,
            exchange: ExchangeHelper.ContainerStatusExchange, routingKey: string.Empty);

        return queueDeclareResult;
    }

    public static async Task<QueueDeclareOk> CreateServiceMessageQueue(IChannel channel, string bindingKey)
    {
        // An empty key could only match messages published with an empty routing key on the direct
        // exchange, so it is refused with a plain Exception before any declaration.
        if (string.IsNullOrEmpty(bindingKey))
        {
            throw new Exception("Binding key cannot be null when creating service message queue.");
        }

        var queueDeclareResult =
            await channel.QueueDeclareAsync("", false, true, true);

        await channel.QueueBindAsync(queue: queueDeclareResult.QueueName,
            exchange: ExchangeHelper.ServiceMessageExchange, routingKey: bindingKey);

        return queueDeclareResult;
    }
}
