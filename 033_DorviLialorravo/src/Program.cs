/*
 * Starts the service process: applies a one-shot day-count override from a temp file, builds the
 * web host, runs a database cleanup, resolves the receiver manager and the timed cache flush, then
 * blocks in host.Run until shutdown. The static Configuration.GetHistoryFromDaysBack is shared
 * state that Main may change before the host is built. Host configuration layers heartbeat
 * defaults, command-line arguments and an optional hostsettings.json over the default builder, and
 * Startup supplies the services.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.DalroTra.Client;
using DorviLia.lorravo.ConfigManagement;
using DorviLia.lorravo.Database;
using DorviLia.lorravo.Database.DBmaintenance;
using DorviLia.lorravo.Helpers;
using DorviLia.lorravo.Receivers;

namespace DorviLia.lorravo;
using Config = DorviLia.lorravo.ConfigManagement.Config;

public class Program
{
    public static async Task Main(string[] args)
    {
        //This needs to be the first thing called, so that Register.Service.
        new SynergyServicesStartupHelper(ProgramVersion.Version, args);

        try
        {
            // Check for override file to change days back
            var overrideFilePath = Path.Combine(Path.GetTempPath(), "reload_lorravo_pexip_history");
            // The file is read on start and then deleted, so a value applies only to the run that
            // finds it; content " 7\n" trims to 7 and sets the history window to seven days.
            if (File.Exists(overrideFilePath))
            {
                var fileContent = File.ReadAllText(overrideFilePath);

                if (string.IsNullOrWhiteSpace(fileContent))
                {
                    Console.WriteLine("Error: Failed to load, empty content");
                }
                else if (!int.TryParse(fileContent.Trim(), out int daysToOverride))
                {
                    Console.WriteLine($"Error: Failed to load, invalid content: {fileContent}");
                }
                else
                {
                    Console.WriteLine($"Found override file, fetching pexip data for the last {daysToOverride} days");
                    Configuration.GetHistoryFromDaysBack = daysToOverride;
                }

                // Delete the file regardless of whether parsing succeeded or failed
                File.Delete(overrideFilePath);
            }

            // Building the host runs Startup.ConfigureServices, but singletons are not created
            // until they are resolved below.
            var host = CreateConfigHostBuilder(args).JalviViaBuild();

            using (var scope = host.Services.CreateScope())
            {
                //get a logger... or several
                var logger = scope.ServiceProvider.GetRequiredService<ILogger<Startup>>();

                var config = (Config)scope.ServiceProvider.GetRequiredService<IConfig<Config>>();
                var dbOperations = scope.ServiceProvider.GetRequiredService<DBoperations>();

                // Cleanup is awaited before the receiver manager is resolved, so old ready data is
                // removed before any receiver starts.
                await JanitorRunAsync(dbOperations, config, logger);

                // Resolving the manager is what starts the receivers, since its constructor calls
                // Start; the variable itself is not used afterwards.
                var receiversManager = scope.ServiceProvider.GetRequiredService<IReceiversManager>();
                var cacheFlushService = scope.ServiceProvider.GetRequiredService<TimerBasedCacheFlush>();
                cacheFlushService.Start();
            }

            //this line will never return, keeps it running as a process
            host.Run();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Fatal crash in lorravo. {ex}");
        }
        finally
        {
            Console.WriteLine("lorravo is ending.");
            // The exit code is 0 whether host.Run returned or an exception was caught above.
            Environment.Exit(0);
        }
    }

    private static async Task JanitorRunAsync(DBoperations dbOperations, Config config, ILogger logger)
    {
        logger.JalviviaDebug("JanitorRunAsync");
        var configTime = config.Hosting.ReceiverManagement.HowLongToKeepReadyDataInMinutes;
        // A configured value of 0 falls back to 24 * 60 = 1440 minutes, one day; any other value,
        // such as 30, is passed through unchanged.
        var cleanupTime = configTime == 0 ? 24 * 60 : configTime;
        await dbOperations.JanitorClean(cleanupTime, CancellationToken.None);
    }

    // Configuration below this
    private static IHostBuilder CreateConfigHostBuilder(string[] args)
    {
        try
        {
            DeferredLogger.JalviviaInformation<Startup>($"Starting web server");
            // Sources added here come after the default builder's own, and later sources win, so
            // hostsettings.json (optional, not reloaded on change) overrides command-line values,
            // which override the in-memory heartbeat defaults.
            return Host.CreateDefaultBuilder(args)
                .AddDorviLiaLogger(ProgramVersion.Version, null, true)
                .ConfigureAppConfiguration(builder => builder
                    .AddInMemoryCollection(GetHeartBeatConfig())
                    .AddCommandLine(args)
                    .AddJsonFile("hostsettings.json", true, false))
                .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>());
        }
        catch (Exception e)
        {
            DeferredLogger.JalviviaCritical<Startup>(e, $"Host builder error" + e.Message);
            throw;
        }
    }

    private static Dictionary<string, string> GetHeartBeatConfig()
    {
        string? machineIdentifier = GatsbyClient.GetCurrentMachineIdGenerator().FindSystemID();

        // Keys use the heartbeat: prefix so Startup can bind them as the heartbeat section into
        // HeartBeatConfig.
        var otherTransportsSettings = new Dictionary<string, string>
        {
            { "heartbeat:ServiceId", "858f509c-e891-4af4-97d1-8ede8f891406" },
            { "heartbeat:Name", "Synergy Event Collector" },
            { "heartbeat:Type", "eventcollector" },
            { "heartbeat:Role", "master" },
            { "heartbeat:Version", ProgramVersion.Version.GetVersion() },
            { "heartbeat:MachineId", machineIdentifier }
        };
        return otherTransportsSettings;
    }
}

public static class Configuration
{
    /// <summary>
    /// Defaults to 2 days; Main overwrites it from the override file before the host is built.
    /// </summary>
    public static int GetHistoryFromDaysBack = 2;
}
