using Blazor.Analytics;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.ApplianceSetup;
using DorviLia.Appliance.Core.Library.Caching;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.FeatureFlags;
using DorviLia.Appliance.Core.Library.Models.QuickConnect;
using DorviLia.Appliance.Core.Library.QuickConnect;
using DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.BlazorComponentLibrary.Services;
using DorviLia.ConnectWebSites.Backgroundservices;
using DorviLia.ConnectWebSites.ComponentTestMode;
using DorviLia.ConnectWebSites.Models;
using DorviLia.ConnectWebSites.Services;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using Unleash;
using DorviLia.FC.Database;
using DorviLia.FC.Library.ConnectConfiguration.Database;
using DorviLia.FC.Library.ConnectConfiguration.Repositories;
using DorviLia.Appliance.Core.Library.Connect.Theme;
using DorviLia.BlazorComponentLibrary;
using DorviLia.Appliance.Core.Library.CallTelemetry;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallHeartbeat;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallAction;
using DorviLia.Appliance.Core.Library.RabbitMQ.CallTelemetry;
using DorviLia.FC.Library.Services;

namespace DorviLia.ConnectWebSites;

public class Program
{
	/// <summary>
	/// Any exception, including a configuration failure at startup, ends up in the catch below. It
	/// is printed only when ShouldLogException allows, and Main then returns normally.
	/// </summary>
	public static async Task Main(string[] args)
	{
		try
		{
			GoConfig config;
			// The startup helper is disposed only after the web app stops running.
			using (new SynergyServicesStartupHelper(ProgramVersion.Version, args))
			{
				var builder = WebApplication.CreateBuilder(args).AddDorviLiaLogger(ProgramVersion.Version, writeToConsole: true);

				// Add services to the container.
				config = ConfigHelper.GetConfig(builder.Configuration);

				// Component test mode skips the broker client and the database-backed services;
				// mocks are registered in their place further down.
				if (!config.IsComponentTestMode)
				{
					builder.Services.AddDorviLiaRabbitMqClient(builder.Configuration);
				}
				builder.Services.AddSingleton<IRabbitmqRequestReplyIdentifier, RabbitmqRequestReplyIdentifier>();
				var bootstrap = StaticConfigurations.GetDecryptedSystemBootstrap;
				builder.Services.AddSingleton(bootstrap);
				builder.Services.AddSingleton<ILicenseReader, LicenseReader>();
				builder.Services.AddSingleton<IConfigReader, ConfigReader>();
				builder.Services.AddTransient<LoggingHttpRequestHandler>();
				builder.Services.AddScoped<IBelnoRixtectedSessionStorage, BelnoRixtectedSessionStorage>();

				// Register database services
				if (!config.IsComponentTestMode)
				{
					
					builder.Services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();
					builder.Services.AddSingleton<ITenantSettingsRawSqlHandler, TenantSettingsRawSqlHandler>();
					builder.Services.AddSingleton<ITenantSettingsRepository, TenantSettingsRepository>();
					// One instance is registered three ways so the injected interface and the
					// hosted background service share the same cache. Registering the interface
					// with its own type would create a separate instance from the one the host
					// runs.
					builder.Services.AddSingleton<TenantSettingsCachingService>();
					builder.Services.AddSingleton<ITenantSettingsCachingService>(sp => sp.GetRequiredService<TenantSettingsCachingService>());
					builder.Services.AddHostedService(sp => sp.GetRequiredService<TenantSettingsCachingService>());
					builder.Services.AddSingleton<IThemeManager, ThemeManagerDb>();
					builder.Services.AddSingleton<IThemeRawSqlHandler, ThemeRawSqlHandler>();
					builder.Services.AddSingleton<IThemeRepository, ThemeRepository>();
					builder.Services.AddSingleton<IRatingFeedbackRegistry, RatingFeedbackRegistry>();
					builder.Services.AddScoped<IFeedbackSaver, FeedbackSaver>();
					builder.Services.AddHostedService<ThemeProviderService>();
					builder.Services.AddHostedService<SplashScreenDiskCacheService>();
					builder.Services.AddSingleton<SplashScreenDiskCache>();
					builder.Services.AddSingleton(new SplashScreenDiskCacheOptions { CachePath = "/usr/local/etc/dorvilia/splash_screen_cache" });

					// Add Google Analytics with your Measurement ID
					builder.Services.AddGoogleAnalytics(measurementId: "G-XXXXXXXXXX");

					// Same single-instance pattern as the tenant settings cache.
					builder.Services.AddSingleton<StartedMeetingsCachingService>();
					builder.Services.AddSingleton<IStartedMeetingsCachingService>(provider => provider.GetRequiredService<StartedMeetingsCachingService>());
					builder.Services.AddHostedService(sp => sp.GetRequiredService<StartedMeetingsCachingService>());
				}
				else
				{
					ComponentTestModeServiceConfiguration.ConfigureMockServicesForComponentTestMode(builder.Services);
				}

				builder.Services.AddScoped<IThemeStateService, ThemeStateService>();
				builder.Services.AddDorviLiaUnleash("ConnectWebSites");

				builder.Services.AddSingleton(config);
				builder.Services.AddSingleton<TimeProvider>(TimeProvider.System);
				builder.Services.AddSingleton<ISplashScreenCreator, SplashScreenCreator>();

				builder.Services.AddSingleton<IDefaultSplashScreenHandler, DefaultSplashScreenHandler>();
				builder.Services.AddHostedService<DefaultSplashScreenEarlyCreationService>();

				builder.WebHost.ConfigureKestrel(options =>
				{
					// Listens on port 5000 on all addresses. HTTPS is used only when both PEM
					// files exist at startup; otherwise the same port serves plain HTTP.
					options.ListenAnyIP(5000, listenOptions =>
					{
						// Mount certificates if available
						var certPath = "/certs/cert.pem";
						var keyPath = "/certs/key.pem";
						if (File.Exists(certPath) && File.Exists(keyPath))
						{
							var cert = System.Security.Cryptography.X509Certificates.X509Certificate2.CreateFromPemFile(certPath, keyPath);
							listenOptions.UseHttps(cert);
						}
					});
				});
				builder.Services.AddSingleton<ICallHeartbeatReceiver, CallHeartbeatReceiver>();

				// CallReliabilityTest repository
				builder.Services.AddSingleton<IMeetingControlRepository, MeetingControlRepository>();

				builder.Services.AddScoped<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler, EventCircuitHandler>();
				builder.Services.AddScoped<ConnectionStateService>();

				builder.Services.AddSingleton<ICallActionsPublisher, CallActionsPublisher>();

				builder.Services.AddSingleton<ICallTelemetryPublisher, RabbitCallTelemetryPublisher>();
				builder.Services.AddSingleton<ICallTelemetrySink, BufferedCallTelemetrySink>();

				// This test must stay in step with the one before component mapping below. The
				// no-credential branch registers Razor components and pages directly.
				if (config.AzureAdCredentials?.HasConfiguration == true)
				{
					//if we have the azure ad credentials, then we go the quickconnect services way
					//this enables the full quick connect mode feature set
					QuickConnectServicesConfiguration.SetupQuickConnectServices(builder.Services, config, config.IsComponentTestMode);
				}
				else
				{
					//we don't have the azure ad credentials, so we enable general connect website services that don't require
					//direct talking with azure
					builder.Services.AddRazorComponents().AddInteractiveServerComponents();
					builder.Services.AddRazorPages();
				}

				WebApplication app = builder.Build();

				app.Use(async (context, next) =>
				{
					context.Request.Scheme = config.QuickConnectAddress!.ToLower().Contains("localhost") ? "http" : "https";
					context.Request.Host = new HostString(config.QuickConnectAddress ?? string.Empty);
					await next();
				});

				// Block /testing/ URLs
				app.Use(async (context, next) =>
				{
					// The check runs before routing, so no endpoint under /testing/ is reachable.
					// "/testing" without the trailing slash does not match.
					if (context.Request.Path.Value?.StartsWith("/testing/") == true)
					{
						context.Response.StatusCode = 403;
						await context.Response.WriteAsync("Testing pages are only available in Debug builds");
						return;
					}
					await next();
				});

				// Configure the HTTP request pipeline.
				if (!app.Environment.IsDevelopment())
				{
					// Outside Development, unhandled errors are re-executed at /Error in a fresh
					// service scope.
					app.UseExceptionHandler("/Error", createScopeForErrors: true);
					// The default HSTS value is 30 days. You may want to change this for production scenarios, see https://aka.ms/aspnetcore-hsts.
					app.UseHsts();
				}

				app.UseSynergyShutdownFix();

				app.UseHttpsRedirection();
				app.MapControllers();
				app.MapStaticAssets();

				// Use routing middleware to enable both controllers and static files
				app.UseRouting();
				// Authentication and authorization sit after UseRouting and before antiforgery, so
				// endpoint metadata is available to them.
				app.UseAuthentication();
				app.UseAuthorization();
				app.UseAntiforgery();

				var logger = app.Services.GetRequiredService<ILogger<Program>>();
				// App is mapped only when directory credentials exist; AppNoAuth otherwise,
				// matching the services registered earlier.
				if (config.AzureAdCredentials?.HasConfiguration == true)
				{
					//if we have the azure ad credentials, then we go the quickconnect services way
					//this enables the full quick connect mode feature set
					logger.JalviviaInformation("Starting in normal mode");
					app.MapRazorComponents<Components.App>().AddInteractiveServerRenderMode();
				}
				else
				{
					//we don't have the azure ad credentials, so we enable general connect website services that don't require
					//direct talking with azure
					logger.JalviviaInformation("Starting without Azure AD configuration.");
					app.MapRazorComponents<Components.AppNoAuth>().AddInteractiveServerRenderMode();
				}

				await app.RunAsync();
			}
		}
		catch (Exception ex)
		{
			//In many cases just hitting control-c and causing the app to stop to
			//stopping results in an exception.  We don't want to log that exception
			//because it causes the app to look like it is failing.  We also don't want to log an exception
			// at the end of the program.
			if(ExceptionHelper.ShouldLogException(ex))
			{
				Console.WriteLine($"ConnectWebSites landing pages are stopping due to failing with '{ex.Message}'. {ex}");
			}
		}
	}
}
