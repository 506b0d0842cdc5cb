/*
 * Configures a generic host that runs the web application with the Startup class on Kestrel, bound
 * to the configured address, with the logger added.
 */
using Newtonsoft.Json;
using DorviLia.FC.ProvisioningAPI.Models;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.FC.ProvisioningAPI.Hosting;

public class WebHostBuilderHTTP
{
    public IHostBuilder Builder { get; set; }
    public WebHostBuilderHTTP(string[] args, Models.Config config, Dictionary<string, string> heartBeatConfig)
    {
        Builder = Host.CreateDefaultBuilder(args);
        Config = config;
        HeartBeatConfig = heartBeatConfig;
    }

    public IHostBuilder SetupServer()
    {
        Builder.ConfigureWebHost(webHostBuilder =>
        {
            webHostBuilder.AddDorviLiaLogger(ProgramVersion.Version).UseStartup<Startup>().UseUrls(Config.HostBindTo).UseKestrel();
            webHostBuilder.ConfigureAppConfiguration((hosting, config) =>
            {
                // The whole Config is serialized to JSON and stored under the single configuration
                // key 'config'; heartbeat pairs are added as their own keys.
                var configString = JsonConvert.SerializeObject(Config);
                config.AddInMemoryCollection(new Dictionary<string, string> { { "config", configString } });
                config.AddInMemoryCollection(HeartBeatConfig).SetBasePath(Directory.GetCurrentDirectory());
            });
        });
        return Builder;
    }

    private Models.Config Config;
    private readonly Dictionary<string, string> HeartBeatConfig;


    /// <summary>
    /// Exits the process with code 0 one second later on a background task, returning at once.
    /// </summary>
    private void ScheduleRestart()
    {
        Task.Run(async () =>
        {
            await Task.Delay(1000);
            Environment.Exit(0);
        });
    }
}
