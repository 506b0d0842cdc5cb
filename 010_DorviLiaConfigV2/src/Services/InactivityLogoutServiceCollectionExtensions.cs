/*
 * Registers a system TimeProvider only if none exists, one InactivityTrackingService shared by all
 * circuits, and the circuit handler as scoped so each Blazor circuit gets its own instance.
 */
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace DorviLia.ConfigV2.Services;

/// <summary>
/// Registers the cookie session inactivity redirect circuit handler.
/// </summary>
public static class InactivityLogoutServiceCollectionExtensions
{
    public static IServiceCollection AddInactivityLogout(this IServiceCollection services)
    {
        services.TryAddSingleton(TimeProvider.System);
        services.AddSingleton<InactivityTrackingService>();
        services.AddScoped<CircuitHandler, InactivityLogoutCircuitHandler>();
        return services;
    }
}
