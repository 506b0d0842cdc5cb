/*
 * Background service that subscribes to gateway responses and stores each parsed one in the shared
 * GetGatewayCache, keyed by its original message id. ExecuteAsync registers the handler once
 * through the publisher, then waits in a one-second delay loop until the host stops it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client.Events;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallAllocation;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using System;
using System.Threading;
using System.Threading.Tasks;
using static DorviLia.Core.Library.Log.ModernLog.LoggerMethodnameExtensions;

namespace DorviLia.FC.ResourceManagerAPI;

public class GetGatewayResponseWorker : BackgroundService
{
    private readonly ILogger<GetGatewayResponseWorker> _logger;
    private IGetGatewayPublisher _getGatewayPublisher;
    private GetGatewayCache _getGatewayCache;
    private readonly IRabbitClient _rabbitClient;

    public GetGatewayResponseWorker(
        IRabbitClient rabbitClient,
        IGetGatewayPublisher getGatewayPublisher,
        GetGatewayCache getGatewayCache,
        ILogger<GetGatewayResponseWorker> logger)
    {
        _getGatewayPublisher = getGatewayPublisher;
        _getGatewayCache = getGatewayCache;
        _logger = logger;
        _rabbitClient = rabbitClient;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _getGatewayPublisher.ListenForResponses(new AsyncEventHandler<BasicDeliverEventArgs>((sender, args) =>
        {
            try
            {
                var response = _rabbitClient.ParseReceivedMessage<GetGatewayResponse>(args);
                var getGatewayResponse = response.Content;

                // The indexer overwrites, so a later response for the same original message id
                // replaces the earlier one.
                _getGatewayCache.MessageIdToGetGatewayResponse[getGatewayResponse.OriginalMessageId] = getGatewayResponse;
            }
            catch (Exception ex)
            {
                // Parse or store failures are only logged, and the handler still returns a
                // completed task.
                _logger.JalviviaError(ex, "An error occured while handling get gateway response");
            }
            return Task.CompletedTask;
        }));

        // Keep the service running until stopped
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Cancellation makes the delay throw. The empty catch swallows it, and the loop
                // condition then ends the method.
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
            }
            catch { } // cancelled
        }
    }
}
