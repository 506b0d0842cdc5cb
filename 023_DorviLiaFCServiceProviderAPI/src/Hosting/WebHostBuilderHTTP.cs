using Newtonsoft.Json;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.ServiceProviderAPI.Models;

namespace DorviLia.FC.ServiceProviderAPI.Hosting
{
    /// <summary>
    /// The web host: Kestrel on Config.HostBindTo, with the Config as JSON under the key "config" and
    /// the heartbeat keys.
    /// </summary>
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
                    config.AddInMemoryCollection(new Dictionary<string, string> { { "config", JsonConvert.SerializeObject(Config) } });
                    config.AddInMemoryCollection(HeartBeatConfig);
                });
            });
            return Builder;
        }

        private Models.Config Config;
        private readonly Dictionary<string, string> HeartBeatConfig;
    }
}
