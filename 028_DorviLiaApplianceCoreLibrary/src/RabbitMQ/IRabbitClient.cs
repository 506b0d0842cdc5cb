using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;

namespace DorviLia.Appliance.Core.Library.RabbitMQ;

public interface IRabbitClient : IDisposable
{
    /// <summary>
    /// Keeps trying to connect until it succeeds, timeoutSeconds passes (120 by default) or the
    /// token is cancelled.
    /// </summary>
    Task TryInitializeConnectionUntilTimout(RabbitMqCredentials rabbitMqCredentials, CancellationToken cancellationToken = default, int timeoutSeconds = 120);

    /*
     * I'd LIKE IRabbitClient TO BE AS BARE-BONES AS POSSIBLE, ONLY EXPOSING WHAT IS NEEDED FOR EXTERNAL USERS... HOWEVER...
     *
     * THIS IS A C# AND RABBIT MQ CLIENT IS COMPLICATED - PROBABLY BECAUSE RABBIT MQ MODELS COMPLEX BEHAVIOUR ABSTRACTLY, ANYWAY.
     *
     * LEAVING THIS HERE FOR NOW.
     */
    bool ConnectionIsOpen { get; set; }

    void RegisterSubscription(RabbitSubscriptionState subscription);
    void UnregisterSubscription(Guid subscriptionId);
    List<RabbitSubscriptionState> GetSubscriptions();

    /// <summary>
    /// The caller owns the returned channel and must dispose it.
    /// </summary>
    Task<IChannel> CreateNewChannel(CreateChannelOptions options = null);

    public Task PublishMessage<T>(Message<T> message, string exchangeName, 
        IChannel channel,
        string routingKey = "",
        BasicProperties basicProperties = null, 
        bool mandatory = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Publishes a string as is, unlike PublishMessage, which takes a typed Message.
    /// </summary>
    Task Publish(IChannel channel, string exchangeName, string content, string routingKey = "");

    /// <summary>
    /// Also acknowledges the delivery on channel. ParseReceivedMessage leaves the acknowledgement
    /// to the caller.
    /// </summary>
    Task<Message<T>> ParseReceivedMessageAndSendAck<T>(IChannel channel, BasicDeliverEventArgs eventArgs);

    Message<T> ParseReceivedMessage<T>(BasicDeliverEventArgs eventArgs);
}
