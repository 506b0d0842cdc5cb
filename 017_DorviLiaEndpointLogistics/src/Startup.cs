/*
 * Wires up the service's dependency injection container and HTTP request pipeline.
 * ConfigureServices registers nearly everything as a singleton, adds hosted background services
 * for heartbeat, configuration reading, API version caching and usage-report writing, and defines
 * two named HTTP clients with their own proxy and certificate-revocation setup. Configure then
 * builds the middleware chain, adding token authentication and payload validation only for the
 * endpoint interface API before requests reach the controllers. The bootstrap data is decrypted
 * once when Startup is constructed and shared as a single instance.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.EndpointLogistics.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Swashbuckle.AspNetCore.Swagger;
using System;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.UsageReport;
using DorviLia.EndpointLogistics.Wrappers;
using DorviLia.EndpointLogistics.Config;
using WebProxyFactory = DorviLia.EndpointLogistics.Config.WebProxyFactory;
using DorviLia.Core.Library;
using DorviLia.EndpointLogistics.BotManagement;
using DorviLia.Core.Integrations;
using Microsoft.Extensions.Http;
using DorviLia.EndpointLogistics.EndpointBookingMacro;
using DorviLia.EndpointLogistics.Graph;
using DorviLia.EndpointLogistics.MiddleWare;

namespace DorviLia.EndpointLogistics;

public class Startup
{
    private readonly BootstrapPersistentData _bootstrapdata;

    public Startup(IConfiguration configuration)
    {
        Configuration = configuration;
        // Read here, before ConfigureServices runs, so the same decrypted object can be registered
        // as a ready-made singleton.
        _bootstrapdata = StaticConfigurations.GetDecryptedSystemBootstrap;
    }

    public IConfiguration Configuration { get; }

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddMemoryCache();
        services.AddSingleton(_bootstrapdata);
        // Binds the heartbeat:* keys that Program adds in memory.
        services.Configure<HeartBeatConfig>(Configuration.GetSection("heartbeat"));
        services.AddSingleton<IConfigReader, ConfigReader>();
        services.AddSingleton<ConfigModel>();
        services.AddSingleton<ConfigSupplier>();
        services.AddSingleton<HeartBeatDataCache>();
        services.AddSingleton<PhonebookRepository>();
        services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();
        services.AddSingleton<CoreMeetingRepository>();
        services.AddSingleton<Phonebook>();
        services.AddHostedService<HeartBeatService>();
        services.AddSingleton<TokenAuthenticationHelper>();
        services.AddControllers().AddXmlSerializerFormatters();
        services.AddSwaggerGen(c => { c.SwaggerDoc("v1", new Microsoft.OpenApi.OpenApiInfo { Title = "EndpointLogistics", Version = "v1" }); });
        services.AddSingleton<IEndpointConfigInformation, EndpointConfigInformation>();
        services.AddSingleton<WebexCommandWrapper>();
        services.AddSingleton<IGraphCalendarAPI, GraphCalendarAPI>();
        services.AddSingleton<ParticipantCache>();
        services.AddSingleton<IBotClient, BotClient>();
        services.AddSingleton<EndpointBookingClient>();
        services.AddSingleton<EndpointBookingManager>();
        services.AddSingleton<IConfigChangeHandler, ConfigChangeHandler>();
        services.AddSingleton<LicenseRepository>();
        services.AddSingleton<ILicenseReader, LicenseReader>();
        services.AddSingleton<IProvisionedGatewayRepository, ProvisionedGatewayRepository>();
        services.AddSingleton<PemCertificateLoader>();
        services.AddSingleton<ICredentialsManager, CredentialsManager>();
        services.AddSingleton<IConnectApiClient, ConnectApiClient>();
        services.AddHostedService<ConfigReaderService>();
        services.AddSingleton<ConnectApiVersionsCacher>();
        // Registering the cacher as a singleton first and then exposing that same instance as
        // IHostedService lets other services inject it by its own type while the host still starts
        // and stops it; AddHostedService alone would not make it resolvable by its type.
        services.AddSingleton<IHostedService>(g => g.GetService<ConnectApiVersionsCacher>());
        // Transient because the HTTP client factory builds a new handler chain each time it
        // creates a primary handler, and a delegating handler instance cannot sit in more than one
        // chain.
        services.AddTransient<LoggingHttpRequestHandler>();
        services.AddSingleton<UsageTracker>();
        services.AddSingleton<UsageReportRepository>();
        services.AddSingleton<TimeProvider>(TimeProvider.System);
        services.AddHostedService<UsageReportWriteService>();

        // This named client always routes through ProxyFromConfig built from ConfigModel; the
        // callback runs when the factory creates a new primary handler, not per request.
        services.AddHttpClient(ConnectApiClient.HttpclientName)
            .ConfigurePrimaryHttpMessageHandler(serviceProvider =>
            {
                var credentialsManager = serviceProvider.GetRequiredService<ICredentialsManager>();
                var environmentVariables = serviceProvider.GetRequiredService<ConfigModel>();
                var logger = serviceProvider.GetRequiredService<ILogger<ProxyFromConfig>>();
                var httpClientHandler = new HttpClientHandler
                {
                    Proxy = new ProxyFromConfig(logger, environmentVariables)

                };
                // Revocation checking stays off unless the CERTIFICATE_REVOCATION_CHECK
                // environment variable turns it on.
                httpClientHandler.CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false);
                return httpClientHandler;
            })
            .AddHttpMessageHandler<LoggingHttpRequestHandler>();
        
        services.AddHttpClient("WebexClient")
        .ConfigurePrimaryHttpMessageHandler(serviceProvider =>
        {
            var httpClientHandler = new HttpClientHandler();
            httpClientHandler.CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false);
            var configModel = serviceProvider.GetRequiredService<ConfigModel>();
            var proxy = WebProxyFactory.CreateWebProxyForWebex(configModel);
            // The proxy is applied only when one with an address comes back; otherwise the handler
            // keeps its default proxy behaviour.
            if (proxy?.Address != null)
            {
                httpClientHandler.UseProxy = true;
                httpClientHandler.Proxy = proxy;
            }

            return httpClientHandler;
        })
        .AddHttpMessageHandler<LoggingHttpRequestHandler>();
        
        
    }

    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        // Exception details and the Swagger UI are exposed only in the Development environment.
        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
            app.UseSwagger();
            app.UseSwaggerUI(c => c.SwaggerEndpoint("/swagger/v1/swagger.json", "EndpointLogistics v1"));
        }


        app.UseWebSockets();
        app.UseRouting();


        // StartsWithSegments matches whole segments: /api/EndpointInterface and
        // /api/EndpointInterface/calls take the branch, /api/EndpointInterfaceX does not. The
        // branch rejoins the main pipeline, so after token authentication and then payload
        // validation the request continues to the controllers; it must stay before UseEndpoints to
        // run first.
        app.UseWhen(context => context.Request.Path.StartsWithSegments("/api/EndpointInterface"), appBuilder =>
        {
            appBuilder.UseMiddleware<TokenAuthentication>();
            appBuilder.UseMiddleware<RequestPayloadValidator>();
        });
        app.UseEndpoints(endpoints => { endpoints.MapControllers(); });
    }
}
