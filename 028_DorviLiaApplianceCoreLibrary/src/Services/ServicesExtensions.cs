using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using DorviLia.Appliance.Core.Library.DateAndTime;

namespace DorviLia.Appliance.Core.Library.Services
{
	public static class ServicesExtensions
	{
		/// <summary>
		/// Provides a service that is only initiated once on-demand
		/// </summary>
		public static IServiceCollection AddSingletonWithTrace<TInterface, TImplementation>(
			this IServiceCollection services,
			Func<IServiceProvider, TImplementation> factory)
			where TInterface : class
			where TImplementation : class, TInterface
		{
			// Register the interface as a singleton directly
			services.AddSingleton<TInterface>(provider =>
			{
				// The logger is optional. Without one, the timing is measured but not written.
				var logger = provider.GetService<ILogger<TImplementation>>();
				var stopwatch = Stopwatch.StartNew();

				// Create the singleton instance on demand (e.g., first resolution of TInterface)
				var instance = factory(provider);

				stopwatch.Stop();
				logger?.LogTrace("Initialization of singleton '{ServiceName}' completed in {RunTime}.", typeof(TImplementation).Name, DatetimeStringHelper.TimespantoCompact(stopwatch.Elapsed));

				return (TInterface)instance; // Cast to ensure the interface type is returned
			});

			return services;
		}

		/// <summary>
		/// Provides a service that is only initiated once on-demand
		/// </summary>
		public static IServiceCollection AddSingletonWithTrace<TInterface, TImplementation>(this IServiceCollection services)
			where TInterface : class
			where TImplementation : class, TInterface
		{
			// Generate a unique key for the keyed service
			var key = $"SingletonWithTrace_{Guid.NewGuid()}";

			// Register the implementation type as a keyed singleton
			services.AddKeyedSingleton<TImplementation>(key);

			// Register the interface to resolve the keyed singleton
			return  AddSingletonWithTrace<TInterface, TImplementation>(services, provider => provider.GetRequiredKeyedService<TImplementation>(key));
		}

		/// <summary>
		/// Provides a service that is only initiated once on-demand
		/// </summary>
		public static IServiceCollection AddSingletonWithTrace<TImplementation>(this IServiceCollection services)
			where TImplementation : class
		{
			// Registers the type as both service and implementation.
			return AddSingletonWithTrace<TImplementation, TImplementation>(services);
		}
	}
}
