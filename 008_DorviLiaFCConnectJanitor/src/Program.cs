/*
 * Builds the generic host with the product logger, then registers the decrypted system bootstrap,
 * a bootstrap-based connection factory, the connect repository and the janitor as a hosted
 * service. It then runs until shutdown. Any exception from building or running is logged as
 * critical, and the process exits with code 1.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Database;
using DorviLia.FC.Library.Helpers;
using System;
using System.Threading.Tasks;
using DorviLia.Core.Library.Log;

namespace DorviLia.FC.ConnectJanitor
{
    public static class ProgramVersion
    {
        /// <summary>
        /// Passed both to the startup helper and to the logger setup.
        /// </summary>
        public static StaticVersionInfo Version = new StaticVersionInfo("ConnectJanitor", "34.04.236", "911556163", "GA");
    }
    public class Program
    {
        public static async Task Main(string[] args)
        {
            // Stays null until the host has been built, because the logger comes from the host's
            // service provider.
            ILogger? loggerToUseIfMainCrash = null;
            try
            {
                new SynergyServicesStartupHelper(ProgramVersion.Version, args);
                var host = Host.CreateDefaultBuilder(args)
                          .AddDorviLiaLogger(
                              ProgramVersion.Version)
                          .ConfigureServices(services =>
                          {
                              services.AddSingleton(StaticConfigurations.GetDecryptedSystemBootstrap);
                              services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();
                              services.AddSingleton<ConnectUriHelper>();
                              services.AddSingleton<ISynergyConnectRepository, SynergyConnectRepository>();
                              // Registered through the dependency-injection container.
                              services.AddHostedService<ConnectJanitorBackgroundService>();
                          })
                          .Build();
                loggerToUseIfMainCrash = host.Services.GetRequiredService<ILogger<Program>>();
                await host.RunAsync();
            }
            catch (Exception e)
            {
                loggerToUseIfMainCrash.JalviviaCritical(e);
                // Sets the exit code rather than rethrowing, so Main completes normally but the
                // process still reports failure.
                Environment.ExitCode = 1;
            }
        }
    }
}
