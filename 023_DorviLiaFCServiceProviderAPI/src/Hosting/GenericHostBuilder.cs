using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.ServiceProviderAPI.ConfigManagement;

namespace DorviLia.FC.ServiceProviderAPI.Hosting
{
    /// <summary>
    /// The outer host: it holds the bootstrap and the config supplier, which starts the web host.
    /// </summary>
    public class GenericHostBuilder
    {
        public IHostBuilder Builder { get; set; }
        public GenericHostBuilder(string[] args)
        {
            Builder = Host.CreateDefaultBuilder(args);
        }

        public IHostBuilder SetupServer()
        {
            Builder
                .AddDorviLiaLogger(ProgramVersion.Version)
                .ConfigureServices((host, services) =>
                {
                    services.AddSingleton(StaticConfigurations.GetDecryptedSystemBootstrap);
                    services.AddSingleton<HostTokenManagerService>();
                    services.AddSingleton<IHostedService>(g => g.GetService<HostTokenManagerService>());

                    services.AddSingleton<WebHostStarter>();

                    services.AddSingleton<ConfigSupplier>();
                    services.AddSingleton<IHostedService>(s => s.GetService<ConfigSupplier>());

                    services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();
                });

            return Builder;
        }
    }
}
