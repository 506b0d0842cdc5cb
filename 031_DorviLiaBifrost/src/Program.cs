/*
 * Process entry point. It runs the startup helper, parses the startup options once, and then
 * builds and runs a generic host. The decrypted bootstrap, config, license, database connection,
 * view adapter and Postgres API are registered as singletons, with BifrostWorker as the hosted
 * service. Run blocks until the host stops, and any exception that escapes is written to the
 * console.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.OperatingSystems;
using DorviLia.Bifrost.SkynetDataAdapter;
using DorviLia.Bifrost.ViewManager;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
namespace DorviLia.Bifrost;

internal static class Program
{
    private const string ProgramName = "DorviLia Bifrost Launcher";

    public static void Main(string[] args)
    {
        try
        {
            // Only the constructor's effect is wanted; the instance is discarded.
            _ = new SynergyServicesStartupHelper(ProgramVersion.Version, args, null);

            // Parsed before the host is built, so a reset file is consumed exactly once per
            // process start.
            var startupOptions =
                BifrostStartupOptionsParser.Parse(args);
            Host.CreateDefaultBuilder(args)
                .AddDorviLiaLogger(ProgramVersion.Version)
                .ConfigureServices(services =>
                {
                    // The bootstrap is read when services are configured and registered as a
                    // ready-made instance.
                    BootstrapPersistentData bootstrap = StaticConfigurations.GetDecryptedSystemBootstrap;
                    services.AddSingleton(startupOptions);
                    services.AddSingleton(bootstrap);
                    services.AddSingleton<IConfigReader, ConfigReader>();
                    services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();
                    services.AddSingleton<ILicenseReader, LicenseReader>();
                    services.AddSingleton<LicenseRepository>();

                    services.AddSingleton<SQLViewAdapter>();
                    services.AddSingleton<SQLMatViewRuntimeObjects>();

                    services.AddSingleton<PostgresAPI>();
                    // The worker receives its constructor arguments from the singletons registered
                    // above.
                    services.AddHostedService<BifrostWorker>();
                })
                .JalviViaBuild()
                .Run();
        }
        catch (Exception ex)
        {
            // DeferredLogger setup may not be available if bootstrap fails, fallback to console temporarily
            Console.WriteLine($"Fatal crash in {ProgramName}. {ex}");            
        }
    }
}
