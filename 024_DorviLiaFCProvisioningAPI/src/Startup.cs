/*
 * Sets up the service's dependency injection and its HTTP request pipeline; the ASP.NET Core host
 * calls ConfigureServices first and then Configure. ConfigureServices builds the shared
 * Models.Config from the JSON "config" setting and the decrypted system bootstrap, then registers
 * the repositories, handlers, RabbitMQ receivers and publishers, validators and background hosted
 * services. Most services are singletons, so one instance is shared for the life of the process,
 * while the FluentValidation validators are scoped to a request. Configure then orders the custom
 * middleware around routing and maps the controllers and the health endpoint.
 */
using FluentValidation;
using HealthChecks.UI.Client;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Npgsql;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Audit;
using DorviLia.Appliance.Core.Library.Connect.Certificates;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Database.Diagnostics;
using DorviLia.Appliance.Core.Library.Healthchecks;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallEvent;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallHeartbeat;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallMeetingDetails;
using DorviLia.Appliance.Core.Library.CallTelemetry;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallTelemetry;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.FC.ProvisioningAPI.Authentication;
using DorviLia.FC.ProvisioningAPI.Bridges;
using DorviLia.FC.ProvisioningAPI.CustomAttributes;
using DorviLia.FC.ProvisioningAPI.Database;
using DorviLia.FC.ProvisioningAPI.Fromatters;
using DorviLia.FC.ProvisioningAPI.Helpers;
using DorviLia.FC.ProvisioningAPI.InputValidators;
using DorviLia.FC.ProvisioningAPI.Middleware;
using DorviLia.FC.ProvisioningAPI.Models;
using DorviLia.FC.ProvisioningAPI.Models.Provisioning.v3;
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.Logging;
using DorviLia.FC.Database;
using DorviLia.FC.Library.Database;
using DorviLia.FC.Library.Helpers;
using DorviLia.FC.Library.ConnectConfiguration.Database;
using DorviLia.FC.Library.ConnectConfiguration.Handlers;
using DorviLia.FC.Library.ConnectConfiguration.RabbitMq;
using DorviLia.FC.Library.ConnectConfiguration.Repositories;
using DorviLia.FC.Library.Models;
using Microsoft.AspNetCore.Mvc.Versioning;
using DorviLia.FC.Library;
using DorviLia.FC.ProvisioningAPI.Controllers;
using DorviLia.FC.ProvisioningAPI.Hosting;


namespace DorviLia.FC.ProvisioningAPI
{
    /// <summary>
    /// Startup
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="configuration"></param>
        public Startup(IConfiguration configuration)
        {
            // Kept so ConfigureServices can read the "config" section from it.
            Configuration = configuration;
        }

        /// <summary>
        /// Configuration
        /// </summary>
        public IConfiguration Configuration { get; }

        /// <summary>
        /// This method gets called by the runtime. Use this method to add services to the container.
        /// </summary>
        /// <param name="services"></param>
        public void ConfigureServices(IServiceCollection services)
        {
            // Registers the real system clock, so any service that takes a TimeProvider gets the
            // current time.
            services.AddSingleton(TimeProvider.System);
            services.AddDorviLiaRabbitMqClient(Configuration); //singleton

            services.AddSingleton<IAuditLogWriter, AuditLogWriterJalvivia>();
            services.AddSingleton<IAuditLogger, AuditLogger>();
            services.AddSingleton<IPapiAuditHelper, PapiAuditHelper>();

            // This turns off the automatic 400 response for invalid model state, so invalid bodies
            // still reach the actions and must be checked by the registered validators or the
            // middleware in Configure.
            services.AddControllers().ConfigureApiBehaviorOptions(options => options.SuppressModelStateInvalidFilter = true);
            // Transient, so each resolution gets a new DataContext.
            services.AddTransient<Middleware.DataContext>();
            services.AddSingleton<ITokenHandler, PapiTokenHandler>();
            services.AddSingleton<IClientSecretValidator, ClientSecretValidator>();
            services.AddSingleton<AuthorizeTenantIdAttribute>();
            services.AddHttpContextAccessor();
         
            // The decrypted bootstrap is read once here and registered as a single shared
            // instance.
            var systemBootstrap = StaticConfigurations.GetDecryptedSystemBootstrap;
            services.AddSingleton(systemBootstrap);

            // The "config" setting holds a JSON string. If it is missing, Value is null and
            // JsonConvert throws at startup. If it is the JSON literal null, _config is null and
            // the next line throws.
            Models.Config _config = JsonConvert.DeserializeObject<Models.Config>(Configuration.GetSection("config").Value);
            // The bootstrap does not survive the JSON round trip (its databases have private setters).
            _config.BootstrapPersistentData = systemBootstrap;
            // Binds the whole configuration as options of a string dictionary, so
            // IOptions<Dictionary<string, string>> can be injected.
            services.Configure<Dictionary<string, string>>(Configuration);
            // The same _config object set up above is registered, so every consumer of
            // IConfig<Models.Config> sees the bootstrap that was set on it.
            services.AddSingleton<IConfig<Models.Config>>(_config);

            services.AddSingleton<IDbConnectionFactory, DBconnectionService>();

            services.AddSingleton<ISecretProviderClusterId, SecretProviderClusterId>();
            services.AddSingleton<ISynergyConnectRepository, SynergyConnectRepository>();
            services.AddSingleton<ConnectUriHelper>();
            services.AddSingleton<IProvisioningDbHelper, ProvisioningDbHelper>();
            services.AddSingleton<IGatewayCallsBridge, GatewayCallsBridge>();

            // Fully qualified to pick the DorviLia.FC.Database type. It is resolved as its own
            // concrete type, separate from the ISynergyConnectRepository mapping above.
            services.AddSingleton<DorviLia.FC.Database.SynergyConnectRepository>();
            // One CancellationTokenSource is shared by everything that resolves it, so cancelling
            // it reaches every holder of its token.
            services.AddSingleton<CancellationTokenSource>();
            services.AddSingleton<TenantmonitoringconfigHandler>();
            services.AddSingleton<PeriodicWebMethodCallLogger>();
            services.AddSingleton<CallRecordsRepository>();
            services.AddSingleton<IDeviceCertsRepository, DeviceCertsRepository>();
            services.AddSingleton<ILobbyCertsRepository, LobbyCertsRepository>();
            services.AddSingleton<CertificateLoader>();
            // Registers the PostgreSQL check under the name "Postgresql". When the check fails it
            // reports Unhealthy, and the /_health endpoint mapped in Configure reports that
            // result.
            services.AddHealthChecks().AddCheck<PostgresqlHealtCheck>("Postgresql", failureStatus: HealthStatus.Unhealthy);

            services.AddSingleton<ICallEventReceiver, CallEventReceiver>();
            services.AddSingleton<ICallHeartbeatReceiver, CallHeartbeatReceiver>();
            services.AddSingleton<ICallMeetingDetailsReceiver, CallMeetingDetailsReceiver>();

            services.AddSingleton<ICallTelemetrySink, BufferedCallTelemetrySink>();
            services.AddSingleton<ICallTelemetryPublisher, RabbitCallTelemetryPublisher>();

            services.AddSingleton<IStigHelper, StigHelper>();
            // Hosted services are started by the host at startup and stopped at shutdown, and they
            // run alongside request handling.
            services.AddHostedService<UpdateConcurrencyReport>();

            services.AddSingleton<ICustomerSipDomainRawSqlHandler, CustomerSipDomainRawSqlHandler>();
            services.AddSingleton<ICustomerSipDomainRepository, CustomerSipDomainRepository>();
            services.AddSingleton<ICustomerSipDomainApiHandlerV4, CustomerSipDomainApiHandlerV4>();
            services.AddSingleton<ICallingSipWhitelistRawSqlHandler, CallingSipWhitelistRawSqlHandler>();
            services.AddSingleton<ICallingSipWhitelistRepository, CallingSipWhitelistRepository>();
            services.AddSingleton<ICallingSipWhitelistApiHandlerV4, CallingSipWhitelistApiHandlerV4>();
            services.AddSingleton<ITenantInfoApiHandlerV4, TenantInfoApiHandlerV4>();
            services.AddSingleton<ITenantSettingsRawSqlHandler, TenantSettingsRawSqlHandler>();
            services.AddSingleton<ITenantSettingsRepository, TenantSettingsRepository>();
            services.AddSingleton<ITenantSettingsApiHandlerV4, TenantSettingsApiHandlerV4>();
            services.AddSingleton<IThemeRawSqlHandler, ThemeRawSqlHandler>();
            services.AddSingleton<DorviLia.Appliance.Core.Library.QuickConnect.IThemeRepository, ThemeRepository>();
            services.AddSingleton<IThemeApiHandlerV4, ThemeApiHandlerV4>();
            services.AddSingleton<ICustomerSipDomainApiHandlerV1, CustomerSipDomainApiHandlerV1>();
            services.AddSingleton<ICallingSipWhitelistApiHandlerV1, CallingSipWhitelistApiHandlerV1>();

            services.AddSingleton<ITenantConfigurationRequestHandler, TenantConfigurationRequestHandler>();


            services.AddSingleton<ILobbyEnabledDevicesRepository, LobbyEnabledDevicesRepository>();
            services.AddSingleton<IConnectDevicesRepository, ConnectDevicesRepository>();
            // Like the other hosted services, this one is started and stopped by the host.
            services.AddHostedService<TenantConfigurationRabbitApi>();

            // Request version selection: the version comes from the x-api-version header. A
            // request without that header is treated as version 1.0. ReportApiVersions makes
            // responses list the supported and deprecated versions in headers.
            services.AddApiVersioning(config =>
            {
                config.DefaultApiVersion = new ApiVersion(1, 0);
                config.AssumeDefaultVersionWhenUnspecified = true;
                config.ReportApiVersions = true;
                config.ApiVersionReader = new HeaderApiVersionReader("x-api-version");
            });

            services.AddMvc(options =>
            {
                // MVC tries input formatters in list order and uses the first one that can read
                // the request's content type. Inserting at index 0 puts this JsonInputFormatter
                // ahead of the default ones.
                options.InputFormatters.Insert(0, new JsonInputFormatter());
            });

            // Validators are scoped, so one instance is created per request scope and they must be
            // resolved from a request's services, not from the root provider.
            services.AddScoped<IValidator<GatewayPayloadRequest_v2>, GatewayPayloadRequestValidator_v2>();
            services.AddScoped<IValidator<SaveGatewayInputV3>, SaveGatewayInputV3Validator>();
            services.AddScoped<IValidator<SaveGatewayBulkInputItemV3>, BulkSaveGatewayInputItemV3Validator>();
            // Unlike the others, the delete validator is registered under its own interface, so
            // consumers must ask for IDeleteGatewayInputV3Validator, not IValidator<T>.
            services.AddScoped<IDeleteGatewayInputV3Validator, DeleteGatewayInputV3Validator>();

            services.AddScoped<IValidator<DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4.DeviceCertSaveRequestV4>, DeviceCertSaveRequestV4Validator>();
            services.AddScoped<IValidator<DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4.DeviceCertGetRequestV4>, DeviceCertGetRequestV4Validator>();
            services.AddScoped<IValidator<DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4.DeviceCertDeleteRequestV4>, DeviceCertDeleteRequestV4Validator>();
            services.AddScoped<IValidator<DorviLia.Appliance.Core.Library.Connect.ConfigApi.DeviceCerts.V4.DeviceCertUpdateRequestV4>, DeviceCertUpdateRequestV4Validator>();

            services.AddScoped<IValidator<DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1.LobbyCertSaveRequestV1>, LobbyCertSaveRequestV1Validator>();
            services.AddScoped<IValidator<DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1.LobbyCertGetRequestV1>, LobbyCertGetRequestV1Validator>();
            services.AddScoped<IValidator<DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1.LobbyCertDeleteRequestV1>, LobbyCertDeleteRequestV1Validator>();
            services.AddScoped<IValidator<DorviLia.Appliance.Core.Library.Connect.ConfigApi.LobbyCerts.V1.LobbyCertUpdateRequestV1>, LobbyCertUpdateRequestV1Validator>();

            services.AddScoped<IValidator<DorviLia.Appliance.Core.Library.Connect.ConfigApi.Devices.V4.ConnectDevicesSaveRequestV4>, ConnectDevicesV4Validator>();

            // A single WebCallMetrics instance is shared by every service that resolves it.
            services.AddSingleton<WebCallMetrics>();
            services.AddSingleton<IWebCallEndpointKeyResolver, DefaultWebCallEndpointKeyResolver>();
            services.AddHostedService<WebCallMetricsHostedService>();
            services.AddSingleton<IDatabaseDiagnosticsRawSqlPart, DatabaseDiagnosticsRawSqlPart>();
            services.AddHostedService<DatabaseDiagnostics>();
        }

        /// <summary>
        /// This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        /// </summary>
        /// <param name="app"></param>
        /// <param name="env"></param>
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // The detailed exception page is shown only when the host environment is Development.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Order matters here. UseRouting must come first so the matched endpoint is known to
            // the middleware that follows, and UseAuthorization must sit between UseRouting and
            // UseEndpoints.
            app.UseRouting();
            app.UseMiddleware<AuthMiddleware>();
            app.UseAuthorization();
            app.UseMiddleware<WebCallMetricsMiddleware>();
            // Middleware runs in registration order on the way in and in reverse on the way out.
            // Whatever ErrorHandler does around its call to the next delegate therefore covers
            // only RequestPayloadValidator and the endpoints, not AuthMiddleware or the metrics
            // middleware above it.
            app.UseMiddleware<ErrorHandler>();
            app.UseMiddleware<RequestPayloadValidator>();

            app.UseEndpoints(endpoints =>
            {
                // The predicate accepts every registered check. The response is written in the
                // HealthChecks UI JSON format, not as plain text.
                endpoints.MapHealthChecks("/_health", new HealthCheckOptions()
                {
                    Predicate = (_) => true,
                    ResponseWriter = UIResponseWriter.WriteHealthCheckUIResponse
                });
                // Maps all attribute-routed controllers. Their version is then chosen by the
                // x-api-version header rules set in ConfigureServices.
                endpoints.MapControllers();
            });
        }
    }
}
