/*
 * Hosted service that subscribes to call heartbeat messages from RabbitMQ and forwards valid ones
 * to the call state notifier. StartAsync registers the handler before the base start runs
 * ExecuteAsync, which only idles in a five-second delay loop until stopping; all real work happens
 * in the handler callbacks.
 */
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.Models;
using RabbitMQ.Client.Events;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallHeartbeat;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConnectWebSites.Services
{
    public class HeartbeatReceiverBackgroundService : BackgroundService
    {
        private readonly ILogger<HeartbeatReceiverBackgroundService> _logger;
        private readonly TimeSpan _workerLoopInterval;

        private readonly ICallHeartbeatReceiver _callHeartbeatReceiver;
        private readonly IRabbitClient _rabbitClient;

        private readonly ICallStateNotifier _callStateNotifier;


        public HeartbeatReceiverBackgroundService(
            IRabbitClient rabbitClient, ICallStateNotifier callStateNotifier,
            ICallHeartbeatReceiver callHeartbeatReceiver, ILogger<HeartbeatReceiverBackgroundService> logger)
        {
            // Only used as the idle loop's delay; it does not pace message handling.
            _workerLoopInterval = TimeSpan.FromSeconds(5);

            _rabbitClient = rabbitClient;
            _callHeartbeatReceiver = callHeartbeatReceiver;
            _callStateNotifier = callStateNotifier;

            _logger = logger;
        }

        /// <summary>
        /// Accepts only messages with version 1 or lower and content type CallHeartbeat; others are
        /// logged and dropped. Exceptions are logged, never rethrown, so a bad message does not
        /// propagate to the receiver.
        /// </summary>
        private Task HeartbeatEventHandler(object sender, BasicDeliverEventArgs args)
        {
            try
            {
                var message = _rabbitClient.ParseReceivedMessage<CallMonitorDataClass>(args);
                if (message.Version > 1)
                {
                    _logger.JalviviaWarning($"Received heartbeat message with version {message.Version}, ignoring...");

                    return Task.CompletedTask;
                }

                if (message.ContentType != "CallHeartbeat")
                {
                    _logger.JalviviaWarning("Received heartbeat message with content type " + message.ContentType + ", ignoring...");

                    return Task.CompletedTask;
                }

                var callHeartbeat = message.Content;
                // The envelope timestamp overwrites the content's own TimeStamp before caching, so
                // the stored heartbeat carries the message time.
                callHeartbeat.TimeStamp = message.Timestamp;

                _logger.JalviviaDebug("Received new heartbeat event from call: " + callHeartbeat.GatewayCallActivityID);

                _callStateNotifier.HandleNewCallHeartbeat(callHeartbeat);
            }
            catch (Exception e)
            {
                _logger.JalviviaError("An error occured while trying to parse call heartbeat " + e.Message);
            }


            return Task.CompletedTask;
        }


        public override async Task StartAsync(CancellationToken cancellationToken)
        {
            // The handler is registered before base.StartAsync so listening begins before
            // ExecuteAsync is launched.
            await _callHeartbeatReceiver.ListenForConnectMessage(HeartbeatEventHandler);

            await base.StartAsync(cancellationToken);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.JalviviaInformation("Starting connect end reason service");

            // The loop keeps the service alive; cancellation makes Task.Delay throw, which the
            // catch absorbs so the loop exits by re-checking the token.
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(_workerLoopInterval, stoppingToken);
                }
                catch (Exception)
                {
                    // needed to gracefully stop when cancellation is requested on Task.Delay
                }
            }
        }


    }
}
