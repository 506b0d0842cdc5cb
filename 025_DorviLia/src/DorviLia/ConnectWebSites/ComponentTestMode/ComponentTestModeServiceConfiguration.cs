using Microsoft.Extensions.Caching.Memory;
using DorviLia.ConnectWebSites.Mocks;
using DorviLia.ConnectWebSites.Models;

namespace DorviLia.ConnectWebSites.ComponentTestMode;

/// <summary>
/// Provides helper methods for setting up services used in component test mode
/// </summary>
public class ComponentTestModeServiceConfiguration
{
    /// <summary>
    /// Has nothing to set up.
    /// </summary>
    public ComponentTestModeServiceConfiguration()
    {
    }

    /// <summary>
    /// Registers the in-memory stand-ins that component test mode uses in place of the browser's
    /// session storage and the shared memory cache.
    /// </summary>
    public static void ConfigureMockServicesForComponentTestMode(IServiceCollection services)
    {
        services.AddSingleton<IMemoryCache, MemoryCacheMock>();
        services.AddScoped<IBelnoRixtectedSessionStorage, SynergySecureStorageMock>();
        services.AddGoogleAnalytics(measurementId: "G-XXXXXXXXXX");
    }
}
