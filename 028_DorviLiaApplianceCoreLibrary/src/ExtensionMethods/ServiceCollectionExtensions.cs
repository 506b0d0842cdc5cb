/*
 * Dependency-injection helpers. One adds a scoped service run through a hosted wrapper, one swaps
 * existing registrations for a fixed instance, and one checks whether a service type is
 * registered.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DorviLia.Appliance.Core.Library.ExtensionMethods;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddScopedHostedService<T>(this IServiceCollection serviceCollection) where T : class, IHostedService
    {
        serviceCollection.AddScoped<T>();
        // T itself is registered as scoped. The hosted service added is the ScopedHostedService<T>
        // wrapper, not T.
        serviceCollection.AddHostedService<ScopedHostedService<T>>();
        return serviceCollection;
    }

    public static IServiceCollection Replace<TService>(this IServiceCollection services, TService implementationInstance)
    {
        // A null instance leaves the collection untouched. Otherwise at least one registration
        // must already exist, or the method throws.
        if (implementationInstance == null) return services;
        List<ServiceDescriptor> list = services.Where((ServiceDescriptor descriptor) => descriptor.ServiceType == typeof(TService)).ToList();
        if (list.Count == 0)
        {
            throw new ArgumentException("Service instance of type '" + typeof(TService).Name + "' was not found");
        }

        foreach (ServiceDescriptor item in list)
        {
            services.Remove(item);
        }

        // All matching registrations are replaced by a single one returning this instance, with
        // the first match's lifetime.
        services.Add(new ServiceDescriptor(typeof(TService), (IServiceProvider _) => implementationInstance, list[0].Lifetime));
        return services;
    }

    public static bool HasService<TService>(this IServiceCollection services)
    {
        return services.Any((ServiceDescriptor descriptor) => descriptor.ServiceType == typeof(TService));
    }
}
