using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.ServiceProviderAPI.Models;

namespace DorviLia.FC.ServiceProviderAPI.Hosting
{
    /// <summary>
    /// Starts the web host on the first call and restarts it with the given config on later calls.
    /// When the web host stops, the generic host's token is cancelled, so the process ends.
    /// </summary>
    public class WebHostStarter
    {
        public WebHostStarter(HostTokenManagerService hostTokenManagerService)
        {
            HostTokenManagerService = hostTokenManagerService;
        }

        public async Task HandleWebHost(Models.Config cfg)
        {
            if (HostIsRunning)
            {
                await StopWebHost();
            }

            try
            {
                HostIsRunning = true;
                Host = new WebHostBuilderHTTP(HostTokenManagerService.GetArgs(), cfg, Helpers.Helpers.GetHeartBeatConfig()).SetupServer().Build();

                var logger = Host.Services.GetRequiredService<ILogger<WebHostStarter>>();
                Host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.Register(() =>
                {
                    logger.JalviviaInformation("Webhost is stopping. Will cancel generic host token.");
                    HostTokenManagerService.GetCancellationTokenSource().Cancel();
                });

                logger.JalviviaInformation($"Starting the Web host on {cfg.HostBindTo} ...");
                await Host.StartAsync(HostTokenManagerService.GetGenericHostCancelToken());
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Could not start the Web host, {ex}");
                HostTokenManagerService.GetCancellationTokenSource().Cancel();
                HostIsRunning = false;
            }
        }

        public async Task StopWebHost()
        {
            if (Host is null)
            {
                return;
            }

            try
            {
                await Host.StopAsync(HostTokenManagerService.GetGenericHostCancelToken());
                HostIsRunning = false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Could not stop the Web host! {ex}");
            }
        }

        private HostTokenManagerService HostTokenManagerService;
        private IHost Host;
        private bool HostIsRunning;
    }
}
