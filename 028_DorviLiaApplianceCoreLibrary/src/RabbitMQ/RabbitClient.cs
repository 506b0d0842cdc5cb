/*
 * Owns the single RabbitMQ connection and hands out channels from it, along with helpers that
 * publish and parse JSON Message<T> payloads. TryInitializeConnectionUntilTimout builds the
 * connection factory and TLS settings from RabbitMqCredentials. It then retries the connection
 * every five seconds until the connection opens, the timeout passes or the token is cancelled.
 * CreateNewChannel needs that connection to exist first. A thread-safe dictionary of
 * RabbitSubscriptionState, filled by receivers, lets other code read which consumers exist and
 * what state they are in.
 */
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorviLia.Core.Library;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using System.Net.Security;

namespace DorviLia.Appliance.Core.Library.RabbitMQ
{
    public class RabbitClient : IRabbitClient, IDisposable
    {
        /// <summary>
        /// Optional extra certificate check. It is read when the connection is initialized, so set
        /// it before that call.
        /// </summary>
        public RemoteCertificateValidationCallback? RemoteCertificateValidationCallback { get; set; }

        private readonly ILogger<RabbitClient> _logger;
        private IConnection? _rabbitConnection;
        private readonly ConcurrentDictionary<Guid, RabbitSubscriptionState> _subscriptions = new ConcurrentDictionary<Guid, RabbitSubscriptionState>();

        public RabbitClient(ILogger<RabbitClient> logger)
        {
            _logger = logger;
        }

        public void RegisterSubscription(RabbitSubscriptionState subscription)
        {
            // TryAdd keeps the first state stored for an Id; a second registration with the same
            // Id is ignored.
            _subscriptions.TryAdd(subscription.Id, subscription);
        }

        public void UnregisterSubscription(Guid subscriptionId)
        {
            // Removing an Id that is not present does nothing.
            _subscriptions.TryRemove(subscriptionId, out _);
        }

        public List<RabbitSubscriptionState> GetSubscriptions()
        {
            // Returns a copy, so callers can enumerate it while receivers register or unregister.
            return _subscriptions.Values.ToList();
        }

        /// <summary>
        /// Reports false while no connection has been made yet; the interface setter throws.
        /// </summary>
        bool IRabbitClient.ConnectionIsOpen { get => _rabbitConnection?.IsOpen ?? false; set => throw new NotImplementedException(); }

        public async Task TryInitializeConnectionUntilTimout(RabbitMqCredentials rabbitMqCredentials, CancellationToken cancellationToken = default, int timeoutSeconds = 120)
        {
            _logger.JalviviaDebug($"Initializing RabbitMq connection. Config source: {rabbitMqCredentials?.CredentialsSource}" +
                               $". Host(first):{rabbitMqCredentials?.RabbitMqHosts?.First()}");
            // HostName, and through it the TLS server name, uses the first host; the full host
            // list goes to the connection call below.
            var factory = new ConnectionFactory()
            {
                HostName = rabbitMqCredentials.RabbitMqHosts[0],
                VirtualHost = rabbitMqCredentials.RabbitMqVhost,
                UserName = rabbitMqCredentials.RabbitMqUser,
                Password = rabbitMqCredentials.RabbitMqPassword,
                Port = rabbitMqCredentials.RabbitMqPort,
                ClientProvidedName = Assembly.GetEntryAssembly()?.GetName().Name
            };

            // TLS is on only when RabbitMqTls is true; revocation checking stays off unless
            // CERTIFICATE_REVOCATION_CHECK is set to true.
            var tlsOption = new SslOption(
                serverName: factory.HostName,
                certificatePath: "",
                enabled: rabbitMqCredentials.RabbitMqTls)
            {
                CheckCertificateRevocation = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false)
            };

            // With verification off, certificate name mismatches and chain errors are accepted,
            // but a missing remote certificate still fails.
            if (!rabbitMqCredentials.RabbitMqTlsVerify)
            {
                tlsOption.AcceptablePolicyErrors =
                    SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateChainErrors;
            }

            if (RemoteCertificateValidationCallback != null)
            {
                // Removing the callback before adding it keeps at most one copy of it on the
                // option.
                tlsOption.CertificateValidationCallback -= RemoteCertificateValidationCallback;
                tlsOption.CertificateValidationCallback += RemoteCertificateValidationCallback;
            }

            factory.Ssl = tlsOption;
            // Automatic and topology recovery let the client reconnect after a network failure and
            // redeclare exchanges, queues, bindings and consumers, retrying every five seconds.
            factory.AutomaticRecoveryEnabled = true;
            factory.TopologyRecoveryEnabled = true;
            factory.NetworkRecoveryInterval = TimeSpan.FromSeconds(5);
            await TryToEstablishConnectionUntilTimeout(factory, rabbitMqCredentials.RabbitMqHosts, timeoutSeconds,
                cancellationToken);
            // The same remove-then-add pattern keeps one shutdown logging handler on the
            // connection.
            _rabbitConnection.ConnectionShutdownAsync -= ConnectionShutdownHandler;
            _rabbitConnection.ConnectionShutdownAsync += ConnectionShutdownHandler;
        }

        private Task ConnectionShutdownHandler(object sender, ShutdownEventArgs args)
        {
            _logger.JalviviaInformation($"RabbitMq connection shut down by {args.Initiator}. Exception causing shutdown: {args.Exception}");
            return Task.CompletedTask;
        }

        private async Task TryToEstablishConnectionUntilTimeout(ConnectionFactory connectionFactory, List<string> rabbitMqHosts, int timeoutSeconds, CancellationToken cancellationToken)
        {
            // Example with the default 120 seconds and attempts that fail at once: tries start at
            // about 0, 5, 10 … 115 seconds, about 24 in all. After that the loop ends and the
            // check below throws.
            var startTime = DateTime.UtcNow;
            while (startTime.AddSeconds(timeoutSeconds) > DateTime.UtcNow)
            {
                // A cancelled token ends the method without throwing, even when no connection
                // exists.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                try
                {
                    await LogRabbitMqConnection(rabbitMqHosts);
                    // The factory is given the whole host list; a successful connection leaves the
                    // loop at once.
                    _rabbitConnection = await connectionFactory.CreateConnectionAsync(rabbitMqHosts, cancellationToken);
                    break;
                }
                catch (Exception e)
                {
                    // Each failure is logged, and the loop waits five seconds before the next
                    // attempt.
                    _logger.JalviviaError(e, $"Failed to establish RabbitMQ server connection. Retrying in { 5 } seconds..");
                }

                // The delay observes the token, so cancellation cuts the wait short and the next
                // check returns.
                await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).IgnoreExceptions();
            }

            // Reached after a break or after the timeout expires. A connection that was never
            // made, or that is already closed, turns into an exception here.
            if (_rabbitConnection == null || !_rabbitConnection.IsOpen)
            {
                throw new Exception($"Was not able to establish a connection to the RabbitMQ server within the given timeout ({timeoutSeconds} seconds)");
            }
        }

        private async Task LogRabbitMqConnection(List<string> rabbitMqHosts)
        {
            // Logs whether one server or a cluster is targeted, then outbound IP details for each
            // host. An empty list logs neither heading.
            if (rabbitMqHosts.Count > 1)
            {
                _logger.JalviviaInformation("Connecting to RabbitMQ cluster");
            }
            else if (rabbitMqHosts.Count == 1)
            {
                _logger.JalviviaInformation("Connecting to RabbitMQ server");
            }

            foreach (var rabbitMqHost in rabbitMqHosts)
            {
                await LogOutboundIp.LogAsync(rabbitMqHost);
            }
        }

        /// <summary>
        /// Replaces the connection that CreateNewChannel uses, without attaching the shutdown
        /// logging handler.
        /// </summary>
        public void SetConnection(IConnection connection)
        {
            _rabbitConnection = connection;
        }

        public async Task<IChannel> CreateNewChannel(CreateChannelOptions? options = null)
        {
            return await _rabbitConnection.CreateChannelAsync(options);
        }

        public async Task Publish(IChannel channel, string exchangeName, string content, string routingKey = "")
        {
            // Sends the string as UTF-8 bytes with default properties and no mandatory flag.
            var body = Encoding.UTF8.GetBytes(content);
            await channel.BasicPublishAsync(exchangeName, routingKey, body);
        }

        public async Task PublishMessage<T>(Message<T> message, string exchangeName, IChannel channel,
            string routingKey = "", BasicProperties? basicProperties = null, bool mandatory = false,
            CancellationToken cancellationToken = default)
        {
            // ISO dates with RoundtripKind keep each DateTime's UTC, local or unspecified kind in
            // the JSON, so receivers can restore it.
            var serializerSettings = new JsonSerializerSettings
            {
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind
            };
            var json = JsonConvert.SerializeObject(message, serializerSettings);
            var body = Encoding.UTF8.GetBytes(json);
            // A null argument becomes an empty BasicProperties, so the publish overload always
            // gets a properties object.
            basicProperties ??= new BasicProperties();
            await channel.BasicPublishAsync(exchangeName, routingKey, mandatory, basicProperties, body, cancellationToken);
        }

        public string ParseReceivedEventArgsAndSendAck(IChannel channel, BasicDeliverEventArgs eventArgs)
        {
            // Decodes the body as UTF-8 text and acknowledges only this delivery, then returns the
            // text unparsed.
            var body = eventArgs.Body.ToArray();
            var jsonString = Encoding.UTF8.GetString(body);
            channel.BasicAckAsync(eventArgs.DeliveryTag, false);
            return jsonString;
        }

        public Message<T>? ParseReceivedMessage<T>(BasicDeliverEventArgs eventArgs)
        {
            // Parsing is handed to RabbitmqMessageParsingHelper, and no ack is sent.
            return RabbitmqMessageParsingHelper.ParseReceivedMessage<T>(eventArgs);
        }

        public async Task<Message<T>?> ParseReceivedMessageAndSendAck<T>(IChannel channel, BasicDeliverEventArgs eventArgs)
        {
            var body = eventArgs.Body.ToArray();
            var jsonString = Encoding.UTF8.GetString(body);
            // Deserialization runs before the ack, so a body that is not valid JSON throws and the
            // message stays unacknowledged.
            var message = JsonConvert.DeserializeObject<Message<T>>(jsonString);
            await channel.BasicAckAsync(eventArgs.DeliveryTag, false);
            return message;
        }

        public async void Dispose()
        {
            try
            {
                // Closes only an open connection; errors during the close are logged rather than
                // thrown.
                if (_rabbitConnection?.IsOpen ?? false)
                {
                    await _rabbitConnection?.CloseAsync();
                }
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "An error occured while attempting to close rabbit mq server connection");
            }
        }
    }
}
