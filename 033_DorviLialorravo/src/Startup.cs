/*
 * Registers the service graph and HTTP pipeline for the web host built in Program.
 * ConfigureServices sets up two named HTTP clients with request logging, the configuration object,
 * database access, receiver, listener, processor, fetcher and subscriber singletons, hosted
 * background services and MVC controllers, while Configure wires routing to conventional MVC
 * routes. Nearly everything is a singleton, so each type is built once on first resolution and
 * shared.
 */
using System.Text.Json;
using Newtonsoft.Json.Serialization;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.StatusUpdating;
using DorviLia.Core.Integrations;
using DorviLia.Core.Library;
using DorviLia.lorravo.ConfigManagement;
using DorviLia.lorravo.Database;
using DorviLia.lorravo.Database.DBmaintenance;
using DorviLia.lorravo.Database.OtherRepositories;
using DorviLia.lorravo.Fetchers;
using DorviLia.lorravo.Helpers;
using DorviLia.lorravo.Listeners;
using DorviLia.lorravo.Processors;
using DorviLia.lorravo.Receivers;
using DorviLia.lorravo.Subscribers;

namespace DorviLia.lorravo;
using Config = DorviLia.lorravo.ConfigManagement.Config;

public class Startup
{
    public Startup(IConfiguration configuration)
    {
        Configuration = configuration;
        // Read once when Startup is created; the same object is registered below as an already
        // built singleton.
        BootstrapData = StaticConfigurations.GetDecryptedSystemBootstrap;
    }

    public IConfiguration Configuration { get; }
    private BootstrapPersistentData BootstrapData;

    //Dependency injection container
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddTransient<LoggingHttpRequestHandler>();
        // The default client turns off Expect: 100-continue, so request bodies go out without
        // waiting for an interim reply, and it times out after 30 seconds.
        services.AddHttpClient("default",
                client =>
                {
                    client.DefaultRequestHeaders.ExpectContinue = false;
                    client
                    .Timeout = TimeSpan.FromSeconds(30);
                })
        .ConfigurePrimaryHttpMessageHandler(() =>
            {
                var handler = new HttpClientHandler();
                handler.CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK");
                return handler;
            })
        .AddHttpMessageHandler<LoggingHttpRequestHandler>(); // Add Logging right before sending HTTP Request


        // No timeout is set on this client, so the HttpClient default of 100 seconds applies.
        services.AddHttpClient("WebexClient")
            .ConfigurePrimaryHttpMessageHandler(serviceProvider =>
            {
                var handler = new HttpClientHandler()
                {
                    CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK")
                };
                // Config is read each time the factory builds a handler, and handlers are rebuilt
                // when their pooled lifetime ends, so the proxy follows the config at that moment.
                var config = serviceProvider.GetRequiredService<IConfig<Config>>();
                var proxy = Helpers.Helpers.CreateWebProxyForWebex((Config)config);
                // The proxy is set only when the helper returned one with an address; otherwise
                // the handler keeps its default proxy settings.
                if (proxy?.Address != null)
                {
                    handler.UseProxy = true;
                    handler.Proxy = proxy;
                }
                return handler;
            })
            .AddHttpMessageHandler<LoggingHttpRequestHandler>(); // Add Logging right before sending HTTP Request

        services.AddSingleton<TimerBasedCacheFlush>();

        services.Configure<Dictionary<string, string>>(Configuration);
        //This way we are back to binding to the heartBeatConfig class which will read from any of the 3 config transports and precedence in config pool.
        services.Configure<HeartBeatConfig>(Configuration.GetSection("heartbeat"));

        services.AddSingleton<IStigHelper, StigHelper>();
        services.AddSingleton<IConfig<Config>, Config>();
        services.AddSingleton<DBoperations>();
        services.AddSingleton<IDbConnectionFactory, DbConnectionFactory>();
        services.AddSingleton<ScheduledMeetingRepository>();
        services.AddSingleton<EndpointRepository>();
        services.AddSingleton<IEndpointStatusValuesRepository, EndpointStatusValuesRepository>();
        services.AddSingleton<IForceObtpRepository, ForceObtpRepository>();
        services.AddSingleton<PexipCDRprocessor>();
        services.AddSingleton<CiscoEndpointsProcessor>();
        services.AddSingleton<GraphMailboxMessageProcessor>();
        services.AddSingleton<CiscoEndpointsSubscriber>();
        services.AddSingleton<CiscoEndpointsFetcher>();
        services.AddSingleton<GraphMailboxMessageFetcher>();
        services.AddSingleton<CiscoEndpointsListener>();
        services.AddSingleton<GraphMailboxMessageListener>();
        // Both IReceiver registrations are collected in this order by GetServices in
        // ReceiversManager, which keys them by class name.
        services.AddSingleton<IReceiver, CiscoEndpointsReceiver>();
        services.AddSingleton<IReceiver, GraphMailboxMessageReceiver>();
        // Because the manager starts receivers in its constructor, this registration takes effect
        // only when Program resolves it.
        services.AddSingleton<IReceiversManager, ReceiversManager>();

        services.AddSingleton(BootstrapData);
        services.AddSingleton<RawDAL>();

        //file fetching state
        services.AddSingleton<MailboxFetchingStateManager>();

        services.AddSingleton<HeartBeatDataCache>();
        // Hosted services are started by the host when Run begins, after Program's own startup
        // steps.
        services.AddHostedService<HeartBeatService>();
        services.AddHostedService<ConfigReaderService>();
        services.AddSingleton<IConfigChangeHandler, ConfigChangeHandler>();
        services.AddSingleton<StatusDataManager>();
        services.AddSingleton<IEndpointConfigInformation, EndpointConfigInformation>();

        services.AddSingleton<WebexCommandWrapper>();
        services.AddSingleton<ICiscoEndpointClient, CiscoEndpointClient>();

        // It will add all of the controllers
        services.AddControllers();

        // Adding UseMvc instead solves this issue instead of the older version
        services.AddMvc(options => { options.EnableEndpointRouting = false; })
            .AddXmlSerializerFormatters()
            .AddXmlDataContractSerializerFormatters();
        // Registering through IHostedService directly still makes the host start Janitor along
        // with the other hosted services.
        services.AddSingleton<IHostedService, Janitor>();
    }


    public void Configure(
        IApplicationBuilder app,
        IHostApplicationLifetime applicationLifetime,
        IWebHostEnvironment env)
    {
        if (env.IsDevelopment()) app.UseDeveloperExceptionPage();

        app.UseRouting();

        // use the old mvc
        app.UseMvc(routes =>
        {
            // A path with no segments maps to controller Home, action Index; the id segment is
            // optional.
            routes.MapRoute("default", "{controller=Home}/{action=Index}/{id?}");
        });
    }
}
