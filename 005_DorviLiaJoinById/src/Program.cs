/*
 * Starts the Join by ID service as a .NET generic host. Configuration is read once, before the
 * host is built, because its validity decides which services get registered. When the
 * configuration is invalid, only the configuration services and the change handler run. Otherwise
 * the host also gets Graph calendar fetching, group and calendar sync, provisioning, metrics and
 * database diagnostics. It also gets a named HttpClient for the Connect API, with optional proxy
 * and revocation settings, and then runs until shutdown.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Integrations;
using DorviLia.Core.Integrations.GraphCalendarFetcher;
using DorviLia.JoinById;
using Microsoft.Extensions.DependencyInjection;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Database.Diagnostics;
using DorviLia.Appliance.Core.Library.Metrics;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using EnvironmentVariable = DorviLia.Core.Library.EnvironmentVariable;

public class Program
{
    private static async Task Main(string[] args)
    {
        // Constructed only for what its constructor does; the instance is discarded.
        _ = new SynergyServicesStartupHelper(ProgramVersion.Version, args);

        var builder = Host.CreateApplicationBuilder(args);
        builder.AddDorviLiaLogger(ProgramVersion.Version);

        // The same bootstrap data is used to read configuration now and is registered as a
        // singleton below.
        BootstrapPersistentData bpd = StaticConfigurations.GetDecryptedSystemBootstrap;

        // A separate, short-lived host supplies a logger factory, because the main builder cannot
        // be built before the configuration is known; it is disposed once the config has been
        // read.
        var fa = await ProgramVersion.Version.GetIndependentLoggerHost();
        var ff = fa.Services.GetRequiredService<ILoggerFactory>();
        var smm = new ConfigReader(bpd, ff.CreateLogger<ConfigReader>());
        var cset = smm.GetConfigDirect();
        var config = new ConfigAdapter(smm).GetConfig(cset);
        fa.Dispose();

        builder.Services.AddSingleton(bpd);
        builder.Services.AddSingleton<IConfigReader, ConfigReader>();
        // The config instance read above is what services receive. ConfigChangeHandler is
        // registered before the validity check, so it runs in both branches.
        builder.Services.AddSingleton(config);
        builder.Services.AddSingleton<ConfigAdapter>();
        builder.Services.AddHostedService<ConfigChangeHandler>();

        // On invalid config the host is still built and run, so the process stays up with only the
        // config services. The return stops any of the remaining services from being registered.
        if (!config.IsValid())
        {
            var host = builder.Build();
            var logger = host.Services.GetRequiredService<ILogger<ConfigChangeHandler>>();
            logger.JalviviaInformation("Missing Join by ID calendar groups or Graph API connection");
            await host.RunAsync();
            return;
        }

        // Credentials are registered only once the config has passed validation.
        builder.Services.AddSingleton(config.GraphApiCredentials);
        
        // Calendar sync settings map directly onto the fetcher options: the thread count becomes
        // ConcurrentBatches.
        GraphCalendarMeetingFetcherOptions options = new GraphCalendarMeetingFetcherOptions()
        {
            ConcurrentBatches = config.CalendarSyncThreads,
            MaxMeetingBodySizeBytes = config.CalendarSyncMaxBodySizeBytes
        };
        builder.Services.AddSingleton(options);
        
        // SuiteCloud requisites.
        builder.Services.AddSingleton<ICredentialsManager, CredentialsManager>();
        builder.Services.AddSingleton<ILicenseReader, LicenseReader>();
        builder.Services.AddSingleton<LicenseRepository>();
        builder.Services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();

        builder.Services.AddSingleton<IDatabaseDiagnosticsRawSqlPart, DatabaseDiagnosticsRawSqlPart>();
        builder.Services.AddHostedService<DatabaseDiagnostics>();
        
        builder.Services.AddSingleton(TimeProvider.System);
        // The engine is created by a factory that uses the logger factory from the container, not
        // through a constructor.
        builder.Services.AddSingleton<Engine>(sp => Engine.GetJoinbyidturboEngine(sp.GetRequiredService<ILoggerFactory>()));
        builder.Services.AddSingleton<MicrosoftGraphApiClient>();
        builder.Services.AddSingleton<IGraphCalendarMeetingFetcher, GraphCalendarMeetingFetcher>();
        builder.Services.AddSingleton<IM365GroupReader, M365GroupReader>();
        builder.Services.AddSingleton<IMeetingTracker, HashingMeetingTracker>();   // implementation of IMeetingTracker we want to use
        builder.Services.AddHostedService<M365GroupSyncService>();
        builder.Services.AddHostedService<CalendarSyncService>();
        builder.Services.AddHostedService<GatewayProvisioningService>();
        builder.Services.AddMemoryCache();
        // There is one shared instance, so every service that resolves it sees and changes the
        // same list.
        builder.Services.AddSingleton<CalendarsToReadFrom>();
        builder.Services.AddSingleton<ProvisioningQueue>();
        builder.Services.AddSingleton<IConnectApiClient, ConnectApiClient>();
        builder.Services.AddSingleton<IConnectApiClientWrapperJoinById, ConnectApiClientWrapperJoinById>();
        // Transient, so each built HttpClient handler pipeline gets its own logging handler.
        builder.Services.AddTransient<LoggingHttpRequestHandler>();
        builder.Services.AddSingleton<JoinByIdMetrics>();
        builder.Services.AddSingleton<CalendarSyncMetrics>();
        builder.Services.AddSingleton<IDashboardMetricsRepository, DashboardMetricsRepository>();
        builder.Services.AddHostedService<JoinByIdMetricsSaveService>();
        builder.Services.AddSingleton<ISuiteCloudHelper, SuiteCloudHelper>();
     
        // The default factory serves unnamed clients; the named client below is the one
        // ConnectApiClient uses.
        builder.Services.AddHttpClient();
        builder.Services
            .AddHttpClient(ConnectApiClient.HttpclientName)
            .ConfigurePrimaryHttpMessageHandler(serviceProvider =>
            {
                // The lambda runs each time the factory builds a primary handler, and it reads the
                // config captured at startup.
                var handler = new HttpClientHandler();

                // Default is to not check the server certificate revocation list (it wastes time and bandwidth).
                // People can set the app config value to re-enable this functionality if desired.
                var checkCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false);
                handler.CheckCertificateRevocationList = checkCertificateRevocationList;

                // PAPI_PROXY_ADDRESS
                var proxy = config.PapiProxy;
                // A proxy is set only when it carries an address; a null proxy or address leaves
                // the handler's default proxy behaviour.
                if (proxy?.Address != null)
                {
                    handler.UseProxy = true;
                    handler.Proxy = proxy;
                }

                return handler;
            })
            .AddHttpMessageHandler<LoggingHttpRequestHandler>();
        
        // This second build includes all the registrations made after the validity check.
        var host2 = builder.Build();
        
        await host2.RunAsync();
    }
}
