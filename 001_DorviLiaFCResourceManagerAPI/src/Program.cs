/*
 * Entry point that builds and runs the web host for the resource manager. Main wraps the run in a
 * startup helper whose cancellation token stops the host. CreateConfiguredHostBuilder adds the
 * logger, the Startup class, Kestrel and the console lifetime.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Threading.Tasks;
using static DorviLia.Core.Library.Log.ModernLog.LoggerMethodnameExtensions;

namespace DorviLia.FC.ResourceManagerAPI;

public class Program
{
    public static async Task Main(string[] args)
    {
        try
        {
            // Disposed only after the host, so the helper lasts for the whole run.
            using (SynergyServicesStartupHelper startupHelper = new SynergyServicesStartupHelper(ProgramVersion.Version,
                                                                                                 args))
            {
                DeferredLogger.JalviviaInformation<Program>("ResourceManager service is starting.");
                using (IHost host = DeferredLogger.JalviViaBuild(CreateConfiguredHostBuilder(args)))
                {
                    // Runs until the helper's token is cancelled or the console lifetime stops the
                    // host.
                    await host.RunAsync(startupHelper.Cancellationtokensource.Token);
                }
            }
        }
        catch (Exception ex)
        {
            // Only exceptions that ExceptionHelper selects are written to the console. The rest
            // end Main silently.
            if (ExceptionHelper.ShouldLogException(ex))
            {
                Console.WriteLine($"ResourceManager is stopping due to failing with '{ex.Message}'. {ex}");
            }
        }
    }

    private static IHostBuilder CreateConfiguredHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
        .AddDorviLiaLogger(ProgramVersion.Version, null, dataProtectionToo: true)
            .ConfigureWebHostDefaults(webBuilder =>
            {
                webBuilder.UseStartup<Startup>();

                webBuilder.UseUrls("http://*:5050;"); // failing: this will actually override the ports specified
                webBuilder.UseKestrel();
            })
    .UseConsoleLifetime();
}
