/*
 * Builds a ConfigReader of its own and registers every injected change handler before the host
 * starts it. It then ties the reader's Start and Stop to the host's start and stop calls.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;


namespace DorviLia.Appliance.Core.Library.Config;

/// <summary>
///     Class that connects to the database and checks the config.
/// </summary>
public class ConfigReaderService : IHostedService
{
  private readonly ConfigReader configReader;

  public ConfigReaderService(BootstrapPersistentData bootstrapData, IEnumerable<IConfigChangeHandler> configChangeHandlers, ILogger<ConfigReader> logger)
  {
    // Handlers are added here, before StartAsync, because the first config read inside Start
    // throws when no handler is registered. Start also runs that read synchronously, with its
    // retries, so StartAsync returns only after it finishes.
    configReader = new ConfigReader(bootstrapData, logger);
    foreach (IConfigChangeHandler handler in configChangeHandlers)
      configReader.AddChangeHandler(handler);
  }

  Task IHostedService.StartAsync(CancellationToken cancellationToken)
  {
    configReader.Start();
    return Task.CompletedTask;
  }

  Task IHostedService.StopAsync(CancellationToken cancellationToken)
  {
    configReader.Stop();
    return Task.CompletedTask;
  }

}
