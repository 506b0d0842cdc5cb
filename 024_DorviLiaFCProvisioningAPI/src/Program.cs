using Microsoft.AspNetCore.Hosting;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library;
using DorviLia.FC.ProvisioningAPI.Models;
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Threading.Tasks;
using DorviLia.FC.ProvisioningAPI.Hosting;

namespace DorviLia.FC.ProvisioningAPI;

/// <summary>
/// Program
/// </summary>
public class Program
{
    /// <summary>
    /// Main entry point
    /// </summary>
    /// <param name="args"></param>
    public static async Task Main(string[] args)
    {
        //This ensures we can load the SKY licenses
        SynergyServicesStartupHelper _ = new(ProgramVersion.Version, args, testMode: true);

        // The check runs before the host is built, so a missing cluster identity stops the process
        // before any hosted service or endpoint starts.
        AssertThatClusterIdHasBeenConfigured();
        
        //Building the host with generic method
        var host = CreateGenericHostBuilder(args)
            .JalviViaBuild();

        // Resolved here, outside the callback, so the shutdown callback below can use it after the
        // host has started running.
        var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();

        // Cancelling this token ends the service: the callback stops the application, which makes
        // RunAsync return.
        var tokenManagerService = host.Services.GetRequiredService<HostTokenManagerService>();
        var token = tokenManagerService.GetGenericHostCancelToken();

        // Register a callback to handle the cancellation
        token.Register(() =>
        {
            Console.WriteLine("The generic host cancellation token was cancelled. Shutting down...");
            // Stops the host gracefully, so hosted services get their stop calls before RunAsync
            // completes.
            lifetime.StopApplication();
        });

        await host.RunAsync();
    }

    ///Kept for compatibility with edge and some tests (for example check edge tunnel main program, program.cs of tunnel server projects...)
    public static IHostBuilder CreateHostBuilder(string[] args)
    {
        // Main does not use this builder. It serves HTTP on port 5050 on all interfaces.
        IHostBuilder hostBuilder = new WebHostBuilderHTTP(args, new Models.Config(), new Dictionary<string, string>())
                .SetupServer()
                .ConfigureWebHost(webHostBuilder =>
                {
                    webHostBuilder
                        .UseStartup<Startup>()
                        .UseUrls("http://*:5050;")
                        .UseKestrel()
                        .ConfigureAppConfiguration((hosting, config) =>
                        {
                            //Modify web host appBuilder if you need to set configuration sources differently
                        });
                });
        return hostBuilder;
    }


    private static IHostBuilder CreateGenericHostBuilder(string[] args)
    {
        var hostBuilder = new GenericHostBuilder(args);
        return hostBuilder.SetupServer();
    }

    /// <summary>
    /// This method is here to protect us from running with a wrong config
    /// </summary>
    private static void AssertThatClusterIdHasBeenConfigured()
    {
        string CLUSTER_ID = "CLUSTER_ID";
        string clusterIdentity = Environment.GetEnvironmentVariable(CLUSTER_ID);

        // An empty or whitespace-only value counts as unset.
        if (string.IsNullOrWhiteSpace(clusterIdentity))
        {
            throw new Exception($"Required config '{CLUSTER_ID}' is not set. Check config file.");
        }
    }
}
