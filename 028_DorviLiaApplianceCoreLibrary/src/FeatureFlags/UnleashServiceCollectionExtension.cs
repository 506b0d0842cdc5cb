using Microsoft.Extensions.DependencyInjection;
using Unleash;

namespace DorviLia.Appliance.Core.Library.FeatureFlags;

/// <summary>
/// A new context is built on every read, so the callback can fill in values per call.
/// </summary>
public class DorviLiaUnleashContextProvider : IUnleashContextProvider
{
    /*
    - https://github.com/Unleash/unleash-dotnet-sdk?tab=readme-ov-file#customizing-the-unleash-context
    */
    
    private readonly Action<UnleashContext>? _configureContext;

    public DorviLiaUnleashContextProvider(Action<UnleashContext>? configureContext)
    {
        _configureContext = configureContext;
    }

    public UnleashContext Context
    {
        get
        {
            UnleashContext unleashContext = new UnleashContext();
            _configureContext?.Invoke(unleashContext);
            return unleashContext;
            
        }
    }
}

public static class UnleashServiceCollectionExtension
{
    /// <summary>
    /// Set environment variables for UNLEASH_URL and UNLEASH_APIKEY to enable Unleash integration, or run with offline flags by leaving either variable empty.
    /// If left undefined, the system will default to functioning in offline mode with a default flag value of 'false'
    /// </summary>
    public static IServiceCollection AddDorviLiaUnleash(
        this IServiceCollection services,
        string appName, 
        Action<UnleashContext>? configureContext = null)
    {
        var unleashUrlvar = Environment.GetEnvironmentVariable("UNLEASH_URL"); 
        var unleashApikeyvar = Environment.GetEnvironmentVariable("UNLEASH_APIKEY"); 

        
        // Both variables must be non-empty. If either is missing, the offline client is used
        // instead, and it reads the FEATUREFLAG_ variables.
        if (string.IsNullOrEmpty(unleashUrlvar) || string.IsNullOrEmpty(unleashApikeyvar))
        {
            // Always register some value as IUnleash, so advanced offline-logic can still be used...
            services.AddSingleton<IUnleash, OfflineFeatureFlagClient>();
            return services;
        }
        
        
        
        // A malformed UNLEASH_URL makes new Uri throw, at registration time.
        var unleashSettings = new UnleashSettings()
        {
            AppName = appName,
            UnleashApi = new Uri(unleashUrlvar),
            CustomHttpHeaders = new Dictionary<string, string>() { { "Authorization", unleashApikeyvar! } },
            UnleashContextProvider = new DorviLiaUnleashContextProvider(configureContext),
        };

        // The client is created here, at registration, not lazily by the container. The same
        // instance is returned to every consumer.
        var unleash = new DefaultUnleash(unleashSettings);
        services.AddSingleton<IUnleash>(_ => unleash);
        
        return services;
    }
}
