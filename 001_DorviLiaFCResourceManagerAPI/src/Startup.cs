/*
 * Configures dependency injection and the HTTP pipeline for this API. ConfigureServices registers
 * database, RabbitMQ, tenant, certificate and licensing components as singletons, plus background
 * hosted services. Several of these are registered once as a concrete singleton and then exposed
 * through factories under an interface and as a hosted service, so all of them resolve to one
 * shared instance. Configure places the error, license and validation middleware before
 * authorization and endpoints. Requests are therefore gated by license state and checked for
 * required parameters, and any exception those steps throw is returned as JSON.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Versioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.CallTelemetry;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Healthchecks;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallAllocation;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallEvent;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallHeartbeat;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallMeetingDetails;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallTelemetry;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.Services;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Database;
using DorviLia.FC.Library;
using DorviLia.FC.Library.ConnectConfiguration.Database;
using DorviLia.FC.Library.ConnectConfiguration.Repositories;
using DorviLia.FC.Library.Database;
using DorviLia.FC.Library.Helpers;
using DorviLia.FC.Library.Models;
using DorviLia.FC.Library.Services;
using DorviLia.FC.ResourceManagerAPI.Helpers;
using DorviLia.FC.ResourceManagerAPI.Middleware;
using DorviLia.FC.Services;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace DorviLia.FC.ResourceManagerAPI
{
    public class Startup
    {
        private IConfiguration _configuration;

        public Startup(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddDorviLiaRabbitMqClient(_configuration);

            // Singletons //////////////////////////////////////////////
            services.AddSingleton<BootstrapPersistentData>(StaticConfigurations.GetDecryptedSystemBootstrap);
            services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();
            services.AddSingleton<ISynergyConnectRepository, SynergyConnectRepository>();
            services.AddSingleton<LicenseReader>();
            services.AddHttpContextAccessor();
            services.AddHttpClient();
            // Each check reports Unhealthy when it fails; both run from the /_health endpoint
            // mapped in Configure.
            services.AddHealthChecks()
                .AddCheck<PostgresqlHealtCheck>("Postgresql", HealthStatus.Unhealthy)
                .AddCheck<LicenseConnectHostHealtCheck>("ConnectLicense", HealthStatus.Unhealthy);


            // Requests without a version header are treated as 1.0; the version is read from the
            // header named by HttpContextHelper.HEADER_VERSION, and ReportApiVersions adds
            // supported-version headers to responses.
            services.AddApiVersioning(config =>
            {
                config.DefaultApiVersion = new ApiVersion(1, 0);
                config.AssumeDefaultVersionWhenUnspecified = true;
                config.ReportApiVersions = true;
                config.ApiVersionReader = new HeaderApiVersionReader(HttpContextHelper.HEADER_VERSION);
            });

            // Caches
            services.AddMemoryCache();

            // For retrieving database settings at runtime
            services.AddSingleton<IConfigOverrides, ConfigOverrides>();
            services.AddHostedService<LogConfigOverridesService>();

            // license check
            services.AddSingleton<LicenseCheckerService>();
            // Resolves to the same LicenseCheckerService instance, so WebservicesUpDownHandler
            // reads the state held by the very object that runs as a hosted service below.
            services.AddSingleton<IConnectLicenseState>(sp => { return sp.GetRequiredService<LicenseCheckerService>(); });
            services.AddHostedService<LicenseCheckerService>(sp => { return sp.GetRequiredService<LicenseCheckerService>(); }); // single instance, not second instance created after service do a "timer.Run()"

            // RabbitMQ 
            services.AddSingleton<IGetGatewayPublisher, GetGatewayPublisher>();
            services.AddSingleton<ICallHeartbeatPublisher, CallHeartbeatPublisher>();
            services.AddSingleton<ICallHeartbeatReceiver, CallHeartbeatReceiver>();
            services.AddSingleton<ICallEventPublisher, CallEventPublisher>();
            services.AddSingleton<ICallTelemetrySink, BufferedCallTelemetrySink>();
            services.AddSingleton<ICallTelemetryPublisher, RabbitCallTelemetryPublisher>();

            // Get-gateway response cache
            services.AddSingleton<GetGatewayCache>();

            // Configuration for QuickConnect, shared with WebAPI
            services.AddSingleton<ConnectSipUriWhitelister>();
            services.AddSingleton<ConnectUriHelper>();
            services.AddSingleton<ICustomerSipDomainRawSqlHandler, CustomerSipDomainRawSqlHandler>();
            services.AddSingleton<ICustomerSipDomainRepository, CustomerSipDomainRepository>();
            services.AddSingleton<ITenantSettingsRawSqlHandler, TenantSettingsRawSqlHandler>();
            services.AddSingleton<ITenantSettingsRepository, TenantSettingsRepository>();
            services.AddSingleton<TenantSettingsCachingService>();
            // Same forwarding pattern as the license checker: interface and hosted service share
            // the one TenantSettingsCachingService singleton.
            services.AddSingleton<ITenantSettingsCachingService, TenantSettingsCachingService>(
                sp => sp.GetRequiredService<TenantSettingsCachingService>());
            services.AddHostedService<TenantSettingsCachingService>(
                sp => sp.GetRequiredService<TenantSettingsCachingService>());
            services.AddSingleton<IDomainTenantLookupService, DomainTenantLookupService>();
            services.AddSingleton<ITenantCompactIdCacheService, TenantCompactIdCacheService>();
            services.AddSingleton<ITenantConcluder, TenantConcluder>();
            services.AddSingleton<ILicenseReader, LicenseReader>();
            services.AddSingleton<LicenseRepository>();
            // The concrete registration reuses the interface's instance through a cast, which only
            // holds while IDomainTenantLookupService stays mapped to DomainTenantLookupService;
            // otherwise the cast yields null.
            services.AddSingleton<DomainTenantLookupService>(
                sp => (sp.GetRequiredService<IDomainTenantLookupService>() as DomainTenantLookupService)!);
            services.AddHostedService<DomainTenantLookupService>(
                sp => sp.GetRequiredService<DomainTenantLookupService>());
            // Hosted registration also goes through the interface and a cast, so the running
            // background service is the same instance injected as ITenantCompactIdCacheService.
            services.AddHostedService<TenantCompactIdCacheService>(
                sp => (sp.GetRequiredService<ITenantCompactIdCacheService>() as TenantCompactIdCacheService)!);
            services.AddSingleton<GatewaycallactivityHelper>();

            // call meeting details receiver
            services.AddSingleton<ICallMeetingDetailsReceiver, CallMeetingDetailsReceiver>();

            services.AddSingleton<ISipFromUriMatcher, SipFromUriMatcher>();
            services.AddSingleton<IThemeRawSqlHandler, ThemeRawSqlHandler>();
            services.AddSingleton<Appliance.Core.Library.QuickConnect.IThemeRepository, ThemeRepository>();
            services.AddSingleton<IGatewayContentFactory, GatewayContentFactory>();

            services.AddSingleton<CallHeartbeatHandler>();
            services.AddSingleton<IDeviceCertsRepository, DeviceCertsRepository>();
            services.AddSingleton<ILobbyCertsRepository, LobbyCertsRepository>();
            services.AddSingleton<ILobbyEnabledDevicesRepository, LobbyEnabledDevicesRepository>();
            services.AddSingleton<IConnectDevicesRepository, ConnectDevicesRepository>();

            // Hosted services
            services.AddHostedService<GetGatewayResponseWorker>();
            // Background services with no interface registration; they run for the host's lifetime
            // alongside the caching services above.
            services.AddHostedService<ConnectEndReasonService>();

            // Adds MVC controllers, which MapControllers in Configure attaches to routes.
            services.AddControllers();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Developer exception page only in Development; exceptions from later middleware are
            // caught by ErrorHandler first, so this page only sees exceptions raised outside that
            // wrapper.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Routing is added before the custom middleware, which still matches on the raw
            // request path rather than on the selected endpoint.
            app.UseRouting();


            // Order matters: ErrorHandler must come first so the plain Exception thrown by
            // WebservicesUpDownHandler becomes a 500 JSON response and ArgumentException from
            // RequestPayloadValidator becomes a 400.
            app.UseMiddleware<ErrorHandler>();
            // License gate runs before validation, so while the license is not OK every call
            // except /_health fails with 500 regardless of its parameters.
            app.UseMiddleware<WebservicesUpDownHandler>();
            app.UseMiddleware<RequestPayloadValidator>();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                // Predicate true runs every registered check (Postgresql and ConnectLicense);
                // results are written in the HealthChecks UI JSON format.
                endpoints.MapHealthChecks("/_health", new HealthCheckOptions
                {
                    Predicate = _ => true,
                    ResponseWriter = HealthChecks.UI.Client.UIResponseWriter.WriteHealthCheckUIResponse
                });

                // Controllers are reached only after all three custom middleware components pass
                // the request on.
                endpoints.MapControllers();
            });
        }
    }
}
