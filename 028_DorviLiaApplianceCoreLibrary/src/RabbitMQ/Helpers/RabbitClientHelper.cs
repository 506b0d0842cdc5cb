/*
 * Registers the RabbitMQ client and its background services in a dependency injection container.
 * Credentials are resolved once, at registration time. The resulting object is added as a
 * singleton next to a singleton IRabbitClient, and the initializer and monitor hosted services
 * share that same client instance.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;

public static class RabbitClientHelper
{
    public static string RABBITMQ_CONNECTION_STRING_KEY = "RabbitmqConnectionStringOverride";

    public static void AddDorviLiaRabbitMqClient(this IServiceCollection services, IConfiguration? configuration = null, bool initializeClient = true,
        bool stopApplicationOnFailure = false)
    {

        // A null configuration or a missing key passes null to the resolver; a null result stops
        // registration with an exception instead of failing later at resolve time.
        var config = RabbitMqCredentialsHelper.RabbitMqCredentialsFromConnectionStringOrEnvironment(configuration?.GetValue<string>(RABBITMQ_CONNECTION_STRING_KEY));

        if (config == null)
        {
            throw new Exception("No RabbitMQ configuration found");
        }

        services.AddSingleton(config);
        services.AddSingleton<IRabbitClient, RabbitClient>();

        if (initializeClient)
        {
            // The host starts hosted services in registration order, so when the initializer is
            // enabled it starts before the monitor registered below.
            services.AddHostedService<RabbitInitializeClientService>();        
        }

        // The factory form is used so the plain bool stopApplicationOnFailure, which the container
        // cannot supply, can be passed along with the resolved dependencies.
        services.AddHostedService(sp =>
            new RabbitMonitorService(
                sp.GetRequiredService<IRabbitClient>(),
                sp.GetRequiredService<IHostApplicationLifetime>(),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<RabbitMonitorService>>(),
                stopApplicationOnFailure: stopApplicationOnFailure));
    }
}
