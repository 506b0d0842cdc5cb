using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.FC.Database;
using DorviLia.FC.ServiceProviderAPI.Bridges;
using DorviLia.FC.ServiceProviderAPI.DB;
using DorviLia.FC.ServiceProviderAPI.Fromatters;
using DorviLia.FC.ServiceProviderAPI.Helpers;

namespace DorviLia.FC.ServiceProviderAPI
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // The "config" key holds the Config that ConfigSupplier built, as JSON.
            var config = JsonConvert.DeserializeObject<Models.Config>(Configuration.GetSection("config").Value);
            // The bootstrap does not survive the JSON round trip (its databases have private setters).
            config.BootstrapPersistentData = StaticConfigurations.GetDecryptedSystemBootstrap;
            services.AddSingleton(config);

            services.AddSingleton<IDbConnectionFactory, DBconnectionService>();
            services.AddSingleton<ISynergyConnectRepository, SynergyConnectRepository>();
            services.AddSingleton<TenantBridge>();

            // Its random generator is made in StartAsync, so it is a hosted service and the same
            // instance is injected.
            services.AddSingleton<RandomNumberGeneratorService>();
            services.AddSingleton<IHostedService>(s => s.GetService<RandomNumberGeneratorService>());

            // Every action takes the body as a string.
            services.AddControllers(options => options.InputFormatters.Insert(0, new JsonInputFormatter()));
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            app.UseRouting();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
