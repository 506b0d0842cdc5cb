using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.ConferenceControl.ConfigManagement;
using DorviLia.Core.Library.Log.ModernLog;
using Newtonsoft.Json;

namespace DorviLia.ConferenceControl;

public class Program
{
    public static async Task Main(string[] args)
    {
        using SynergyServicesStartupHelper _ = new(ProgramVersion.Version, args);
        IHostBuilder hostBuilder = CreateHostBuilder(args);
        if (hostBuilder != null)
        {
            await hostBuilder.Build().RunAsync();
        }
    }

    /// <summary>
    /// Reads the config once from the database before the host is built and hands it to Startup as
    /// one JSON string under the key "config", with the heartbeat keys beside it. ConfigSupplier
    /// stops the program when the stored config changes later. Null when the config is not valid.
    /// </summary>
    public static IHostBuilder CreateHostBuilder(string[] args)
    {
        BootstrapPersistentData bootstrap = StaticConfigurations.GetDecryptedSystemBootstrap;
        using IHost loggerHost = ProgramVersion.Version.GetIndependentLoggerHost().GetAwaiter().GetResult();
        ILoggerFactory loggerFactory = loggerHost.Services.GetRequiredService<ILoggerFactory>();
        ILogger logger = loggerFactory.CreateLogger<Program>();

        var configSet = new ConfigReader(bootstrap, loggerFactory.CreateLogger<ConfigReader>()).GetConfigDirect();
        var config = new ConfigAdapter(loggerFactory.CreateLogger<ConfigAdapter>(), bootstrap).GetConfig(configSet.ConfigurationSettings);
        Helpers.Helpers.DecryptConfigPasswords(config, logger);
        if (!Helpers.Helpers.ConfigIsValid(config, logger))
        {
            return null;
        }

        return Host.CreateDefaultBuilder(args).ConfigureWebHost(webHostBuilder =>
        {
            webHostBuilder.AddDorviLiaLogger(ProgramVersion.Version).UseStartup<Startup>().UseUrls("http://localhost:5005").UseKestrel();
            webHostBuilder.ConfigureAppConfiguration((hosting, configBuilder) =>
            {
                configBuilder.AddInMemoryCollection(new Dictionary<string, string> { { "config", JsonConvert.SerializeObject(config) } });
                configBuilder.AddInMemoryCollection(Helpers.Helpers.GetHeartBeatConfig());
            });
        });
    }
}
