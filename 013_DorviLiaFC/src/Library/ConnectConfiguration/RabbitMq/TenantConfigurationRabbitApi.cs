/*
 * Hosts the tenant configuration RPC endpoint over RabbitMQ as a hosted service. The constructor
 * describes the exchange and queue and builds an RPC server on the given client. StartAsync then
 * registers the request handler's ProcessRequest as the callback, so incoming requests flow from
 * the queue into that handler and its reply goes back through the RPC server. StopAsync does no
 * cleanup.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Appliance.Core.Library.RabbitMQ.Rpc;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.Library.ConnectConfiguration.RabbitMq;

public class TenantConfigurationRabbitApi : IHostedService
{
  private readonly ILogger<TenantConfigurationRabbitApi> _logger;
  private readonly IRabbitRpcServer _rabbitRpcServer;
  private readonly ITenantConfigurationRequestHandler _tenantConfigurationRequestHandler;

  public TenantConfigurationRabbitApi(IRabbitClient rabbitClient,
    ITenantConfigurationRequestHandler tenantConfigurationRequestHandler,
    ILoggerFactory loggerFactory)
  {
    // A fanout exchange sends every published message to all bound queues regardless of routing
    // key; the queue is durable, shared between consumers and kept when they disconnect.
    var receiverInfo = new ReceiverInfo
    {
      ExchangeName = "tenant_configuration",
      QueueName = "tenant_configuration",
      ExchangeType = "fanout",
      DurableQueue = true,
      ExclusiveQueue = false,
      AutoDeleteQueue = false
    };

    _tenantConfigurationRequestHandler = tenantConfigurationRequestHandler;
    _logger = loggerFactory.CreateLogger<TenantConfigurationRabbitApi>();
    _rabbitRpcServer = new RabbitRpcServer(rabbitClient, receiverInfo, loggerFactory);
  }

  public async Task StartAsync(CancellationToken cancellationToken)
  {
    try
    {
      _logger.JalviviaInformation("Starting tenant configuration rabbit api");
      await _rabbitRpcServer.RegisterRequestHandler(_tenantConfigurationRequestHandler.ProcessRequest);
    }
    catch (Exception e)
    {
      _logger.JalviviaError(e,$"Failed with '{e.Message}' when trying to starting tenant configuration rabbit api, will exit.");
      // Rethrowing makes host startup fail instead of running without a listener.
      throw;
    }
  }

  public Task StopAsync(CancellationToken cancellationToken)
  {
    return Task.CompletedTask;
  }
}
