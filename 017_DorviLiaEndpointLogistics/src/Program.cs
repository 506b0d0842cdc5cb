/*
 * Entry point that builds and runs the web host: it adds the product logger, serves the Startup
 * pipeline through Kestrel on localhost port 7008, and injects heartbeat settings as in-memory
 * configuration, which Startup later binds from the "heartbeat" section.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.DalroTra.Client;
using DorviLia.EndpointLogistics.Config;
using DorviLia.EndpointLogistics.Models;
using System.Collections.Generic;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.EndpointLogistics;

public class Program
{
    public static void Main(string[] args)
    {
        // The helper is constructed for its side effects only; the instance itself is discarded.
        _ = new SynergyServicesStartupHelper(ProgramVersion.Version, args);
        var host = LoggerBuilderExtensions.AddDorviLiaLogger(Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder(args), ProgramVersion.Version)
            .ConfigureWebHostDefaults(webBuilder => { webBuilder.UseKestrel().UseStartup<Startup>().UseUrls("http://localhost:7008"); })
            .ConfigureAppConfiguration(
                (hosting, config) =>
                {
            var bootstrapData = Appliance.Core.Library.Database.StaticConfigurations.GetDecryptedSystemBootstrap;

                    var configModel = new ConfigModel()
                    {
                        bootstrapData = bootstrapData
                    };

                    // Keys use the "heartbeat:" prefix so the configuration binder treats them as
                    // members of the heartbeat section.
                    config.AddInMemoryCollection(GetHeartBeatConfig());
                        
                });
        using var ret = host.Build();
            ret.Run();
        }
    
    private static Dictionary<string, string?> GetHeartBeatConfig()
    {
        // The machine id is looked up once, while configuration is assembled, and is reported with
        // the fixed service identity below.
        string machineId = GatsbyClient.GetCurrentMachineIdGenerator().FindSystemID();
        var config = new Dictionary<string, string> {
            { "heartbeat:ServiceId", "822bd82b-aae6-474f-ba7c-50f722044573"},
            { "heartbeat:Name", "Synergy Endpoint Logistics"},
            { "heartbeat:Type", "endpointlogistics" },
            { "heartbeat:Role", "master"},
            { "heartbeat:Version", ProgramVersion.Version.GetVersion() },
            { "heartbeat:MachineId", machineId }
        };
        return config;
    }
}
