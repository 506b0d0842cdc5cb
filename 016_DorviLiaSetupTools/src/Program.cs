/*
 * Entry point of the setup tool. Main runs the startup helper and optionally pauses for a
 * debugger. It then builds a generic host that registers logging, RabbitMQ, HTTP, certificate,
 * license and database services, plus one keyed ISetupCommand per mode name. The raw arguments go
 * to SetupToolDispatcher, and a false result ends the process with exit code 1 after the host is
 * disposed.
 */
using DorviLia.SetupTools;
using DorviLia.SetupTools.Commands;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.OperatingSystems;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.GenericServiceMessage;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Appliance.Core.Library.Certificates;
using DorviLia.Appliance.Core.Library.Connect.Certificates;
using DorviLia.Appliance.Core.Library.ApplianceSetup;
using DorviLia.Config.Library.DB;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

public class Program
{
    private static async Task Main(string[] args)
    {
        // Fixed to true, so the startup helper gets quiet mode, AddDorviLiaLogger gets false as
        // its last argument, and the ModernLog namespace is filtered to errors only.
        bool quietLogging = true;
        // Created only for the work its constructor does; the instance is not kept.
        new SynergyServicesStartupHelper(ProgramVersion.Version, args, null, false, quietLogging);

        // The pause comes before the host is built, so an attached debugger sees all of setup.
        // ParseArguments also drops --debugging, so commands never see it.
        if (ProgramStartupHelper.WasStartedWithArgument_debugging(args))
        {
            string hashLine = new string('*', 20);
            Console.WriteLine(
                Environment.NewLine +
                hashLine +
                Environment.NewLine +
                "To give you time to attach an REMOTE DEBUGGER," + Environment.NewLine +
                "the application is now PAUSED, and is waiting for an KEY PRESS." + Environment.NewLine +
                Environment.NewLine +
                "PRESS ANY KEY TO CONTINUE" + Environment.NewLine +
                hashLine +
                Environment.NewLine
            );
            Console.ReadKey();
        }

        // ContentRootPath is pinned to the application's directory, so content lookups do not
        // depend on the shell's working directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory
        });

        builder.AddDorviLiaLogger(ProgramVersion.Version, null, !quietLogging);
        if (quietLogging)
        {
            builder.Logging.AddFilter("DorviLia.Core.Library.Log.ModernLog", LogLevel.Error);
        }
        builder.Services.AddSingleton<SetupToolDispatcher>();
        builder.Services.AddSingleton<IRabbitClient, RabbitClient>();
        builder.Services.AddHttpClient();
        builder.Services.AddSingleton<IStigHelper, StigHelper>();
        builder.Services.AddSingleton<ISuiteCloudHelper, SuiteCloudHelper>();
        builder.Services.AddSingleton<CertificateLoader>();
        builder.Services.AddSingleton<IConnectApiClient, ConnectApiClient>();
        builder.Services.AddSynergyCredentialsManager();
        builder.Services.AddSingleton<ILicenseReader, LicenseReader>();
        builder.Services.AddSingleton<LicenseRepository>();
        builder.Services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();
        // The factory runs on first resolution, so the bootstrap is read through this registration
        // only if some resolved service needs it.
        builder.Services.AddSingleton<BootstrapPersistentData>(_ => StaticConfigurations.GetDecryptedSystemBootstrap);
        builder.Services.AddSingleton<IConfigReader, ConfigReader>();
        builder.Services.AddSingleton<CertificateGenerator>();
        builder.Services.AddSingleton<IDbHandlerConfigV1, DbHandler>();
        builder.Services.AddSingleton<ILobbyCertificateRepo, LobbyCertificateRepo>();
        builder.Services.AddSingleton<IVideoSystemDeviceCertificatesRepo, VideoSystemDeviceCertificatesRepo>();

        // Transient because the HttpClient factory needs a fresh delegating handler each time it
        // builds a handler pipeline.
        builder.Services.AddTransient<LoggingHttpRequestHandler>();
        // Both settings read CERTIFICATE_REVOCATION_CHECK, which defaults to false. When it is
        // true, revocation lists are checked and standard certificate validation applies.
        // Otherwise revocation is not checked and the accept-any validator replaces validation.
        builder.Services.AddHttpClient(ConnectApiClient.HttpclientName)
            .ConfigurePrimaryHttpMessageHandler(() =>
                new HttpClientHandler
                {
                    CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false),
                    ServerCertificateCustomValidationCallback = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false)
                        ? null
                        : HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
                })
            .AddHttpMessageHandler<LoggingHttpRequestHandler>();

        // Commands
        builder.Services.AddKeyedTransient<ISetupCommand, SetLicenseCommand>("setlicense");
        // Each key is a value for --m. The dispatcher looks it up with GetKeyedService, where
        // string keys match exactly and case-sensitively. Transient registration gives a new
        // command per lookup.
        builder.Services.AddKeyedTransient<ISetupCommand, KeycloakSetupCommand>("keycloaksetup");
        builder.Services.AddKeyedTransient<ISetupCommand, InitDatabaseCommand>("initdatabase");
        builder.Services.AddKeyedTransient<ISetupCommand, MigrateDatabaseCommand>("migratedatabase");
        builder.Services.AddKeyedTransient<ISetupCommand, CreateTenantCommand>("tenantcreate");
        builder.Services.AddKeyedTransient<ISetupCommand, TestPostgresCommand>("testpostgresconnection");
        builder.Services.AddKeyedTransient<ISetupCommand, TestRabbitMqCommand>("testrabbitmqconnection");
        builder.Services.AddKeyedTransient<ISetupCommand, EncryptPasswordCommand>("encrypt");
        builder.Services.AddKeyedTransient<ISetupCommand, EncryptBootstrapCommand>("encryptbootstrap");
        builder.Services.AddKeyedTransient<ISetupCommand, GatewayStopListenerCommand>("gwlstoplistener");
        builder.Services.AddKeyedTransient<ISetupCommand, GetMigrationScriptsCommand>("getconnectmigrationscripts");
        builder.Services.AddKeyedTransient<ISetupCommand, ContainerConfigMapCommand>("connectcontainerconfigmap");
        builder.Services.AddKeyedTransient<ISetupCommand, CreateEnvsFileCommand>("createenvsfile");
        builder.Services.AddKeyedTransient<ISetupCommand, TeamsCertificateUploadCommand>("teamscertificateupload");
        builder.Services.AddKeyedTransient<ISetupCommand, LobbyAutoAdmitCertificateUploadCommand>("lobbyautoadmitcertificateupload");

        // The host is built but never started; only its service provider is used.
        IHost host = builder.JalviViaBuild();

        bool hasStatedSuccessfull = await host.Services.GetRequiredService<SetupToolDispatcher>().Execute(args);

        // Disposed before the exit check because Environment.Exit would end the process without
        // reaching any later code, so singletons are disposed on failure too.
        host.Dispose();
        if (!hasStatedSuccessfull)
        {
            // On success, Main simply returns, giving exit code 0.
            Environment.Exit(1);
        }
    }
}
