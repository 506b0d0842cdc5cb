/*
 * Removes every registration whose service type is exactly T, ignoring the implementation type,
 * and returns the same collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Linq;

namespace DorviLia.ConferenceControl.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection Remove<T>(this IServiceCollection services)
        {
            // Copied to a list first, since removing from the collection while enumerating it
            // would throw.
            var serviceDescriptors = services.Where(descriptor =>
                    descriptor.ServiceType == typeof(T)).ToList();

            foreach (var serviceDescriptor in serviceDescriptors)
            {
                services.Remove(serviceDescriptor);
            }

            return services;
        }
    }
}
