/*
 * Entry point that builds a generic host with the product logger and registers the bootstrap data,
 * the connection factory and the repository as singletons. It adds the collector as a hosted
 * service and runs until shutdown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.CdrCollector;
using DorviLia.Core.Library.Log.ModernLog;

public class Program
{
    private static async Task Main(string[] args)
    {
        // Only the constructor's side effects matter here, because the instance is discarded.
        _ = new SynergyServicesStartupHelper(
            ProgramVersion.Version,
            args);

        var bootstrap = StaticConfigurations.GetDecryptedSystemBootstrap;

        await Host.CreateDefaultBuilder(args)
            .AddDorviLiaLogger(ProgramVersion.Version)
            .ConfigureServices(services =>
            {
                // The bootstrap data is read once before the host is built and shared as a single
                // instance for the connection factory to resolve.
                services.AddSingleton<BootstrapPersistentData>(bootstrap);
                services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();
                services.AddSingleton<ICallRecordsRepository, CallRecordsRepository>();
                // The host starts ExecuteAsync on startup and cancels its token on shutdown.
                services.AddHostedService<CdrCollector>();
            })
            .Build()
            .RunAsync();
    }
}
