/*
 * Starts, stops and restarts the web host built by WebHostBuilderHTTP, taking command-line
 * arguments and a cancellation token source from HostTokenManagerService. HandleWebHost chooses
 * between a fresh start and a restart from the HostIsRunning flag. A restart stops the current
 * host, waits three seconds and starts a new one with the given config. Stop and restart read
 * services from the built host, so a start must have built it first.
 */
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.ProvisioningAPI.Helpers;
using DorviLia.FC.ProvisioningAPI.Models;

namespace DorviLia.FC.ProvisioningAPI.Hosting;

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
            await ScheduleRestart(cfg);
        }
        else
        {
            await StartWebHost(cfg);
        }
    }

    private async Task StartWebHost(Models.Config cfg)
    {
        try
        {
            if (cfg == null)
            {
                Console.WriteLine("Can not start the Web host, no configuration is provided");
                return;
            }

            // Set before building; if building or starting throws, the catch clears it and cancels
            // the shared token source.
            HostIsRunning = true;
            Host = CreateHostBuilder(HostTokenManagerService.GetArgs(), cfg).Build();

            var logger = Host.Services.GetRequiredService<ILogger<WebHostStarter>>();
            var lifetime = Host.Services.GetRequiredService<IHostApplicationLifetime>();

            // Whenever the host begins stopping, for any reason, the shared generic host token
            // source is cancelled.
            lifetime.ApplicationStopping.Register(() =>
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
        try
        {
            var logger = Host.Services.GetRequiredService<ILogger<WebHostStarter>>();
            logger.JalviviaInformation("Stopping the Web host...");
            await Host.StopAsync(HostTokenManagerService.GetGenericHostCancelToken());
            // Stays true when stopping throws, so the next HandleWebHost still takes the restart
            // path.
            HostIsRunning = false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Could not stop the Web host! {ex}");
        }
    }

    private async Task ScheduleRestart(Models.Config cfg)
    {
        // With no config, the running host is left untouched.
        if (cfg == null)
        {
            Console.WriteLine("Can not restart the Web host, no configuration is provided");
            return;
        }

        var logger = Host.Services.GetRequiredService<ILogger<WebHostStarter>>();
        logger.JalviviaInformation("Scheduling restart of the Web host ...");

        await StopWebHost();
        await Task.Delay(3000);
        await StartWebHost(cfg);
    }

    public IHostBuilder CreateHostBuilder(string[] args, Models.Config cfg)
    {
        // Each call creates a new builder with a fresh heartbeat dictionary.
        var webHostBuilderHttp = new WebHostBuilderHTTP(args, cfg, HeartbeatHelper.GetHeartBeatConfig());
        return webHostBuilderHttp.SetupServer();
    }

    private HostTokenManagerService HostTokenManagerService;
    private IHost Host;
    private bool HostIsRunning;
}
