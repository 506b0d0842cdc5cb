/*
 * Starts the service host. It runs the startup helper, reads the decrypted bootstrap data, and
 * registers that data, the connection factory, the three adapters, the fetcher and the repository
 * as singletons. It then runs Worker as a hosted service until the host stops.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.lorravoadapter;
using DorviLia.lorravoadapter.DataAdapters;
using DorviLia.lorravoadapter.DataPipes;

public class Program
{
    static void Main(string[] args)
    {
        new SynergyServicesStartupHelper(ProgramVersion.Version, args);
        BootstrapPersistentData bsd = StaticConfigurations.GetDecryptedSystemBootstrap;
        var builder = Host.CreateDefaultBuilder(args).AddDorviLiaLogger(ProgramVersion.Version);
        builder.ConfigureServices(services =>
        {
            services.AddSingleton(bsd);
            services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();
            services.AddSingleton<JoinDataAdapter>();
            services.AddSingleton<GraphMailboxMessageDataAdapter>();
            services.AddSingleton<EndpointEventsDataAdapter>();
            // The container builds DataFetching through its two-argument constructor, because both
            // of its parameters are registered.
            services.AddSingleton<IDataFetching, DataFetching>();

            // Repositories ------------
            services.AddSingleton<IEndpointStatusRepository, EndpointStatusRepository>();
            services.AddHostedService<Worker>();
        });

        var host = builder.Build();

        host.Run();
    }
}
