using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.ServiceProviderAPI.Hosting;

namespace DorviLia.FC.ServiceProviderAPI;

/// <summary>
/// Runs the generic host; its ConfigSupplier starts the web host, and when the web host stops the
/// generic host stops too.
/// </summary>
public class Program
{
    public static async Task Main(string[] args)
    {
        SynergyServicesStartupHelper _ = new(ProgramVersion.Version, args);

        var host = new GenericHostBuilder(args).SetupServer().JalviViaBuild();

        var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
        var tokenManagerService = host.Services.GetRequiredService<HostTokenManagerService>();
        tokenManagerService.GetGenericHostCancelToken().Register(() =>
        {
            Console.WriteLine("The generic host cancellation token was cancelled. Shutting down...");
            lifetime.StopApplication();
        });

        await host.RunAsync();
    }
}
