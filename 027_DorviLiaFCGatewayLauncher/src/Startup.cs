/*
 * Registers the launcher's services with the dependency injection container. These cover the
 * RabbitMQ client and telemetry publishing, database access from the decrypted bootstrap, the
 * Podman API client, certificate loading, health checks, header-based API versioning, feature
 * flags and controllers. Several background workers run as hosted services: the container
 * gatekeeper, the janitor, the gateway request worker and the splash screen cache sync, which
 * relies on the theme manager, cache and cache options registered here.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Healthchecks;
using Microsoft.AspNetCore.Mvc.Versioning;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using ApiVersion = Microsoft.AspNetCore.Mvc.ApiVersion;
using RabbitMQClientHelper = DorviLia.Appliance.Core.Library.RabbitMQ.Helpers.RabbitClientHelper;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.CallTelemetry;
using DorviLia.Appliance.Core.Library.QuickConnect;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallTelemetry;
using DorviLia.FC.GatewayLauncher.BackgroundServices;
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;
using DorviLia.FC.Library.Apis.Podmanapi;
using Podmanapi = DorviLia.FC.Library.Apis.Podmanapi;
using DorviLia.Appliance.Core.Library.FeatureFlags;
using DorviLia.Appliance.Core.Library.Audit;
using DorviLia.Appliance.Core.Library.Connect.Certificates;
using DorviLia.Appliance.Core.Library.Caching;
using DorviLia.Appliance.Core.Library.RabbitMQ.Theming;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallAllocation;
using DorviLia.FC.Library.Helpers;
using DorviLia.FC.Library.Models;

namespace DorviLia.FC.GatewayLauncher;

public class Startup
{
    public static void ConfigureServices(IServiceCollection services)
    {   
        // Rabbit
        ICloudpropertiesFilehandler? cloudpropertiesFilehandler = CloudpropertiesFilehandler.GetReadonlyfilehandler_andReadfileNow();
        RabbitMQClientHelper.AddDorviLiaRabbitMqClient(services);
        //rabbitmq specific services
        services.AddSingleton(cloudpropertiesFilehandler); // allows us to get serial number and if a node is in a deployment.
        services.AddSingleton<IStigHelper, StigHelper>();
        services.AddSingleton<IAuditLogWriter, AuditLogWriterJalvivia>();
        services.AddSingleton<IAuditLogger, AuditLogger>();
        // Passing the method as a factory means the bootstrap is decrypted when it is first
        // resolved, not at registration.
        services.AddSingleton<BootstrapPersistentData>(StaticConfigurations.GetDecryptedSystemBootstrap);
        services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();
        services.AddSingleton<IPodmanapiClient, PodmanapiClient>();
        services.AddSingleton<CertificateLoader>();
        services.AddSingleton<ContainerGatekeeper>();
        // Resolving the hosted service from the ContainerGatekeeper singleton makes the running
        // background service and every injected ContainerGatekeeper one object;
        // AddHostedService<ContainerGatekeeper> alone would create a second instance.
        services.AddHostedService(provider => provider.GetRequiredService<ContainerGatekeeper>());
        // Hosted services start in the order they are registered, so the gatekeeper starts before
        // the janitor.
        services.AddHostedService<GatewayJanitor>();
        //Service used in QuickConnect page for gateway mapping
        services.AddSingleton<IBubbaBrokerClient, BubbaBrokerClient>();
        
        services.AddHttpContextAccessor();
        services.AddHttpClient();
        
        // healthchecks
        services.AddHealthChecks().AddCheck<PostgresqlHealtCheck>("Postgresql", HealthStatus.Unhealthy);
        
        services.AddApiVersioning(config =>
        {
            config.DefaultApiVersion = new ApiVersion(1, 0);
            config.AssumeDefaultVersionWhenUnspecified = true;
            config.ReportApiVersions = true;
            // Requests without a version header are treated as version 1.0, and responses report
            // the supported versions.
            config.ApiVersionReader = new HeaderApiVersionReader(HttpContextHelper.HEADER_VERSION);
        });
        
        //call telemetry
        services.AddSingleton<ICallTelemetrySink, BufferedCallTelemetrySink>();
        services.AddSingleton<ICallTelemetryPublisher, RabbitCallTelemetryPublisher>();

        //Cpu pool for C# call controlls
        services.AddSingleton<CpuPool>();

        //Rabbitmq message sender
        services.AddSingleton<RabbitMqServiceMessageHelper>();
        
        //Allocatte gateway rabbit
        services.AddSingleton<IGetGatewayPublisher,GetGatewayPublisher>();
        services.AddHostedService<GetGatewayRequestWorker>();
        services.AddSingleton<IThemeManager, ThemeManagerRabbit>();
        
        // splash screen diskcache
        services.AddHostedService<BackgroundServices.SplashScreenDiskCacheService>();
        // SplashScreenDiskCacheService needs IThemeManager, SplashScreenDiskCache and its options.
        // Registration order does not matter here because the container is built only after all of
        // them are added.
        services.AddSingleton<SplashScreenDiskCache>();
        // Points the splash screen cache at the gateway folder path that GatewayLogBundleCollector
        // skips, so cached images are not moved with log bundles.
        services.AddSingleton<SplashScreenDiskCacheOptions>(new SplashScreenDiskCacheOptions { CachePath = Helpers.GatewayLauncherPathHelper.SplashScreenCacheFolderPath });
        
        // unleash
        services.AddDorviLiaUnleash("gateway-launcher");
        
        // controllers
        services.AddControllers();
    }
}
