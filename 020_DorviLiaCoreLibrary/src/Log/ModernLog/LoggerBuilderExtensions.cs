/*
 * Connects the DorviLia console logging to each kind of .NET host builder and provides a
 * standalone logger host that is already started. Every AddDorviLiaLogger overload first gets a
 * debug-mode notifier and adds a DynamicLoggingConfigurationProvider bound to it to the
 * configuration. It then registers that same notifier as a singleton and calls AddServices, which
 * registers the remaining services and the console formatter. The IHostBuilder and IWebHostBuilder
 * overloads do this in two deferred callbacks that share a captured local, which relies on
 * configuration callbacks running before service callbacks.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;

namespace DorviLia.Core.Library.Log.ModernLog
{
    public static class LoggerBuilderExtensions
    {
        /// <summary>
        /// isServiceApp, dataProtectionToo, resetSerilogLogFile and fullConfigLogging are the
        /// programs' requests for the file logging of the full library; this library logs only to
        /// the console (and debug), so they change nothing here.
        /// </summary>
        public static IHostBuilder AddDorviLiaLogger(this IHostBuilder hostBuilder, IVersionInfo versionInfo, ILogTextWriter? logRawWriterOverload = null, bool consoleLogWhenDebugModeChanges = true,
            bool isServiceApp = false, bool dataProtectionToo = false, bool resetSerilogLogFile = false, bool fullConfigLogging = false)
        {
            // The configuration callback assigns this and the services callback reads it; the
            // order in which the host runs its callbacks links the two.
            IOldDebugModeChangedNotifier debugModeNotifier = null!;
            hostBuilder.ConfigureAppConfiguration((context, config) =>
            {
                // A throwaway collection used only to build the notifier; the app's collection
                // receives it through the AddSingleton in the services callback.
                var tempServices = new ServiceCollection();
                debugModeNotifier = CreateAndAddOldDebugModeChangedNotifier(tempServices, config, consoleLogWhenDebugModeChanges);
            });

            hostBuilder.ConfigureServices((context, services) =>
            {
                if (debugModeNotifier == null)
                {
                    throw new Exception("debugModeNotifier not set");
                }

                // Registering this instance before AddServices turns that method's TryAddSingleton
                // for the notifier into a no-op, so the configuration provider and the app share
                // one notifier.
                services.AddSingleton<IOldDebugModeChangedNotifier>(debugModeNotifier!);
                AddServices(services, versionInfo, logRawWriterOverload ?? new ConsoleLogTextWriter());
            });
            return hostBuilder;
        }

        public static IWebHostBuilder AddDorviLiaLogger(this IWebHostBuilder hostBuilder, IVersionInfo versionInfo, ILogTextWriter? logRawWriterOverload = null, bool consoleLogWhenDebugModeChanges = true)
        {
            IOldDebugModeChangedNotifier debugModeNotifier = null!;
            hostBuilder.ConfigureAppConfiguration((context, config) =>
            {
                var tempServices = new ServiceCollection();
                debugModeNotifier = CreateAndAddOldDebugModeChangedNotifier(tempServices, config, consoleLogWhenDebugModeChanges);
            });

            hostBuilder.ConfigureServices((context, services) =>
            {
                if (debugModeNotifier == null)
                {
                    throw new Exception("debugModeNotifier not set");
                }

                services.AddSingleton<IOldDebugModeChangedNotifier>(debugModeNotifier!);
                AddServices(services, versionInfo, logRawWriterOverload ?? new ConsoleLogTextWriter());
            });
            return hostBuilder;
        }

        public static HostApplicationBuilder AddDorviLiaLogger(this HostApplicationBuilder builder,
            IVersionInfo versionInfo, ILogTextWriter? logRawWriterOverload = null, bool consoleLogWhenDebugModeChanges = true)
        {
            // The helper's type registrations go into the app's own collection. The AddSingleton
            // that follows adds the built instance after them, and resolving a single service
            // takes the last registration, so the app gets the notifier that the configuration
            // provider listens to.
            var debugModeNotifier = CreateAndAddOldDebugModeChangedNotifier(builder.Services, builder.Configuration,
                consoleLogWhenDebugModeChanges); // Similar to hostBuilder.ConfigureAppConfiguration

            builder.Services.AddSingleton<IOldDebugModeChangedNotifier>(debugModeNotifier!);
            AddServices(builder.Services, versionInfo, logRawWriterOverload ?? new ConsoleLogTextWriter());
            return builder;
        }

        /// <summary>
        /// writeToConsole: the lines go to the console writer when no other writer is given, which is
        /// what this library always does.
        /// </summary>
        public static WebApplicationBuilder AddDorviLiaLogger(this WebApplicationBuilder builder,
            IVersionInfo versionInfo, ILogTextWriter? logRawWriterOverload = null, bool consoleLogWhenDebugModeChanges = true, bool writeToConsole = true)
        {
            var debugModeNotifier = CreateAndAddOldDebugModeChangedNotifier(builder.Services, builder.Configuration,
                consoleLogWhenDebugModeChanges); // Similar to hostBuilder.ConfigureAppConfiguration

            builder.Services.AddSingleton<IOldDebugModeChangedNotifier>(debugModeNotifier!);
            AddServices(builder.Services, versionInfo, logRawWriterOverload ?? new ConsoleLogTextWriter());
            return builder;
        }

        /// <summary>
        /// Builds a host that contains only this logging and starts it, so its hosted services
        /// subscribe and run; the caller is left to stop and dispose it.
        /// </summary>
        public static async Task<IHost> GetIndependentLoggerHost(this IVersionInfo versionInfo, ILogTextWriter? logRawWriterOverload = null)
        {
            var builder = Host.CreateApplicationBuilder();
            var hostBuilder = AddDorviLiaLogger(builder, versionInfo, logRawWriterOverload);
            var host = hostBuilder.Build();
            await host.StartAsync();
            return host;
        }

        private static void AddServices(IServiceCollection services, IVersionInfo versionInfo,
            ILogTextWriter logTextWriter)
        {
            // Registering the IOldDebugModeChangedNotifier service as a singleton to ensure only one instance shared across app
            services.TryAddSingleton<IOldDebugFileChecker, OldDebugFileChecker>();
            // Skipped whenever an overload has already registered the notifier instance, which
            // each of them does before calling this method.
            services.TryAddSingleton<IOldDebugModeChangedNotifier, OldDebugModeChangedNotifier>();

            // Versioning and log mode checking services
            services.TryAddSingleton<IVersionInfo>(versionInfo);
            services.TryAddSingleton<ILogModeChecker, LogModeChecker>();

            // Register OldDebugModeChangedNotifier as a hosted service
            services.AddHostedService<OldDebugModeChangedNotifier>(provider => (OldDebugModeChangedNotifier)provider.GetRequiredService<IOldDebugModeChangedNotifier>());

            // Register DebugModeOverride
            services.AddHostedService<DebugModeOverrideLogger>();

            // Configure logging to use the custom formatter.
            services.TryAddSingleton<ILogTextWriter>(logTextWriter);

            // ClearProviders removes the default providers, so entries reach only the console,
            // through the JalviVia formatter, and the debug output. The formatter is built from
            // the container, which supplies its version info, checker and ILogTextWriter.
            services.AddLogging(logging =>
            {
                logging.ClearProviders();
                logging.AddConsole(options =>
                {
                    // Selects the formatter by its registered name; without this setting the
                    // console provider would use its default formatter.
                    options.FormatterName = LogFormatterForOldJalviViaFormat.FormatterName;
                }).AddConsoleFormatter<LogFormatterForOldJalviViaFormat, ConsoleFormatterOptions>();
                // Debug output does not go through the JalviVia formatter.
                logging.AddDebug();
            });
        }

        /// <summary>
        /// Builds a short-lived provider to create the notifier early, because configuration
        /// sources must be added before the app's container exists; that provider is disposed on
        /// return.
        /// </summary>
        private static IOldDebugModeChangedNotifier CreateAndAddOldDebugModeChangedNotifier(IServiceCollection services,
            IConfigurationBuilder config, bool consoleLogWhenDebugModeChanges)
        {
            services.TryAddSingleton<IOldDebugFileChecker, OldDebugFileChecker>();
            services.TryAddSingleton<IOldDebugModeChangedNotifier, OldDebugModeChangedNotifier>();
            using var provider = services.BuildServiceProvider();
            var debugModeNotifier = provider.GetRequiredService<IOldDebugModeChangedNotifier>();
            // The configuration provider subscribes in its constructor, so each later toggle
            // rewrites the 'DorviLia' root level and reloads the configuration.
            config.Add(new DynamicLoggingConfigurationProvider(debugModeNotifier, consoleLogWhenDebugModeChanges));

            return debugModeNotifier;
        }

        /// <summary>
        /// Returns null when host is null; otherwise it throws if no ILoggerFactory is registered.
        /// </summary>
        public static ILogger<T>? GetLogger<T>(this IHost host)
        {
            return host?.Services.GetRequiredService<ILoggerFactory>().CreateLogger<T>();
        }
    }
}
