/*
 * Registers the store as a singleton and reads the current snapshot once per scope, so a request
 * keeps one configuration and its matching settings even if a newer one is published meanwhile.
 */
using DorviLia.SMS.Library;

namespace DorviLia.JOIN.Webserver;

public static class JoinWebServerConfigurationServices
{
    public static IServiceCollection AddJoinWebServerConfiguration(
        this IServiceCollection services,
        ApplicationSettings settings)
    {
        services.AddSingleton(new JoinWebServerConfigurationStore(settings));
        services.AddScoped(sp => sp.GetRequiredService<JoinWebServerConfigurationStore>().Current);
        services.AddScoped(sp => sp.GetRequiredService<JoinWebServerConfiguration>().Settings);
        return services;
    }
}
