/*
 * Configures a generic host with the logger and the shared singletons: the decrypted bootstrap
 * configuration, the token manager, the web host starter, the config supplier and a bootstrap
 * database connection factory. SetupServer must run before the builder is built, and it returns
 * the same builder it changed. The token manager and the config supplier are each registered once
 * as themselves and then exposed as hosted services.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.ProvisioningAPI.ConfigManagement;
using System;

namespace DorviLia.FC.ProvisioningAPI.Hosting
{
    public class GenericHostBuilder
    {
        public IHostBuilder Builder { get; set; }
        public GenericHostBuilder(string[] args)
        {
            Builder = Host.CreateDefaultBuilder(args);

        }

        public IHostBuilder SetupServer()
        {


            Console.WriteLine("Generic host started!");
            Builder
                .AddDorviLiaLogger(ProgramVersion.Version)
                .ConfigureServices((host, services) =>
                {
                    // Read once, when the service registrations run, and registered as a ready
                    // instance, so every consumer gets that same object.
                    var bootstrap = StaticConfigurations.GetDecryptedSystemBootstrap;
                    services.AddSingleton(bootstrap);
                    services.AddSingleton<HostTokenManagerService>();
                    // The factory resolves the existing singleton, so the hosted service and
                    // injected consumers share one instance. Registering the type directly as
                    // IHostedService would create a second one.
                    services.AddSingleton<IHostedService>(g => g.GetService<HostTokenManagerService>());


                    // Run web host
                    services.AddSingleton<WebHostStarter>();

                    services.AddSingleton<ConfigSupplier>();
                    // Same pattern as the token manager: the host starts the one ConfigSupplier
                    // instance that other services also receive.
                    services.AddSingleton<IHostedService>(s => s.GetService<ConfigSupplier>());

                    //IDatabase bootstrap
                    services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();
                });


            return Builder;
        }
    }
}
