/*
 * Starts the job handler as a long-running service: creates the startup helper, builds a generic
 * host with the logger and Startup's registrations, and blocks in Run until shutdown. Any
 * exception from setup or running is printed to the console, and Main then returns normally.
 */
using System;
using Microsoft.Extensions.Hosting;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.DonMordgudJobhandler;

namespace DorviLia.DonMordgudJobhandler
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // Only the constructor's side effect matters here; the instance is discarded.
                SynergyServicesStartupHelper _ = new SynergyServicesStartupHelper(ProgramVersion.Version, args, preventAutoConfig: true );

                var startup = new Startup(StaticConfigurations.GetDecryptedSystemBootstrap);
                using var host = Host
                .CreateDefaultBuilder()
                .AddDorviLiaLogger(ProgramVersion.Version, null, isServiceApp: true)
                .ConfigureServices(startup.ConfigureServices)
                .Build();
                host.Run();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"DonmordgudJobhandler failed with '{ex.Message}' in Program.Main and is exiting. {ex}");
            }
        }
    }
}
