/*
 * Entry point that configures logging, the RabbitMQ client, the status receiver, the database
 * connection factory, the decrypted bootstrap configuration and the repository. It then registers
 * exactly one hosted service chosen by the --mode argument and runs the host until it stops. Both
 * modes receive all of these registrations, whether the chosen service uses them or not.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Container;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.RabbitMQ.ContainerStatus;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Library.Helpers;

namespace DorviLia.ContainerUpgrader;

public class Program
{
    public static async Task Main(string[] args)
    {
        new SynergyServicesStartupHelper(ProgramVersion.Version, args);
        var builder = Host.CreateApplicationBuilder(args)
                          .AddDorviLiaLogger(ProgramVersion.Version);

        DeferredLogger.JalviviaInformation<Program>("Starting container upgrader");

        // Runs before the host is built, so any variables it sets are visible when services are
        // constructed, such as the writer's read of CONTAINER_MODE.
        ContainerTools.LoadEnvsFileAndSetEnvironmentVariables();
        RabbitClientHelper.AddDorviLiaRabbitMqClient(builder.Services);
        builder.Services.AddSingleton<IContainerStatusReceiver, ContainerStatusReceiver>();

        builder.Services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();
        builder.Services.AddSingleton(StaticConfigurations.GetDecryptedSystemBootstrap);
        builder.Services.AddSingleton<ConnectUriHelper>();
        builder.Services.AddSingleton<DorviLia.FC.Database.SynergyConnectRepository>();

        var programOptions = ProgramOptionsParser.ParseProgramOptions(args);
        DeferredLogger.JalviviaInformation<Program>($"Running in {programOptions.ProgramMode} mode");

        // With no --mode argument ProgramMode keeps its enum default, ContainerStatusWriter.
        // Invalid strings throw in the parser, so the default branch is reached only by values
        // outside the two members.
        switch (programOptions.ProgramMode)
        {
            case ProgramModes.ContainerStatusWriter:
                builder.Services.AddHostedService<ContainerStatusWriter>();
                break;
            case ProgramModes.ContainerStatusWorker:
                builder.Services.AddHostedService<ContainerStatusWorker>();
                break;
            default:
                Console.WriteLine("No known program mode was provided.");
                return;
        }

        await builder.JalviViaBuild().RunAsync();
    }
}
