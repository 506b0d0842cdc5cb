/*
 * Builds the dependency-injection container and the HTTP request pipeline for the web host.
 * ConfigureServices reads a decrypted bootstrap record and a JSON "config" section, then uses the
 * flags in that config to pick profiled or plain database and profiler implementations, set up
 * CORS and register two named HTTP clients. Configure deserializes the same section again to
 * switch CORS and the profiler middleware on, then sets the middleware order: routing, custom
 * authentication, authorization, MVC routes, and a fallback to index.html.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Audit;
using DorviLia.Appliance.Core.Library.Caching;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Appliance.Core.Library.RabbitMQ;
using DorviLia.Appliance.Core.Library.Security;
using DorviLia.Appliance.Core.Library.StatusUpdating;
using DorviLia.Appliance.Core.Library.UsageReport;
using DorviLia.Core.Integrations;
using DorviLia.Core.Library;
using DorviLia.ConferenceControl.Authentication;
using DorviLia.ConferenceControl.Authorization;
using DorviLia.ConferenceControl.Caching;
using DorviLia.ConferenceControl.ConfigManagement;
using DorviLia.ConferenceControl.Extensions;
using DorviLia.ConferenceControl.EndpointsManagement;
using DorviLia.ConferenceControl.Graph;
using DorviLia.ConferenceControl.Helpers;
using DorviLia.ConferenceControl.Licensing;
using DorviLia.ConferenceControl.MeetingProcessing;
using DorviLia.ConferenceControl.Models.Bridge;
using DorviLia.ConferenceControl.NotificationsManagement;
using DorviLia.ConferenceControl.Models.Config;
using DorviLia.ConferenceControl.CoreBridge;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge;

namespace DorviLia.ConferenceControl
{
    using Config = DorviLia.ConferenceControl.Models.Config.Config;
	public class Startup
	{
		public Startup(IConfiguration configuration)
		{
			Configuration = configuration;
		}

		public IConfiguration Configuration { get; }

		public void ConfigureServices(IServiceCollection services)
		{
			// The bootstrap record is registered as a singleton and also supplies the profiler
			// database credentials further down.
			BootstrapPersistentData bootstrap = StaticConfigurations.GetDecryptedSystemBootstrap;

			services.AddSingleton(bootstrap);
			services.AddSingleton<VideoSystemReader>();

			// The "config" entry holds a JSON string, not a nested section, so it is read through
			// Value and deserialized; this instance is the one registered as the Config singleton.
			Config config = JsonConvert.DeserializeObject<Config>(Configuration.GetSection("config").Value);

			services.Configure<Dictionary<string, string>>(Configuration);

			services.AddSingleton(config);
			services.AddSingleton<SecretKeyProvider>();
			services.AddSingleton<JwtTokenHandler>();

			services.AddTransient<LoggingHttpRequestHandler>();

			// The policy trusts only the OAuth server instance as an origin, and Configure applies
			// it only when UseOAuth is true.
			services.AddCors(options => options.AddPolicy("CorsPolicy", builder =>
			{
				builder.WithOrigins(
					config.OAuthServerConfig.Instance
				)
				.AllowAnyMethod()
				.AllowAnyHeader();
			}));

			// The comparison with true means a false or unset flag leaves the profiler off; the
			// same check gates the profiler middleware and the IMiniProfiler choice below.
			if (config.IsMiniprofilerOn == true)
			{
				string profilerConnectionString = SQLConnectionString.Create(
					bootstrap.DatabaseHostname,
					bootstrap.DatabaseMain.DatabaseUsername,
					bootstrap.DatabaseMain.DatabasePasswordDecrypted,
					bootstrap.DatabaseMain.DatabaseName,
					useTls: bootstrap.DatabaseTLS,
					applicationName: "CongtrolPostgresMiniProfiler"
				);

				// Traces are stored in PostgreSQL under /profiler; requests for images, fonts,
				// scripts, stylesheets and sockjs-node paths are not profiled.
				services.AddMiniProfiler(options =>
				{
					options.RouteBasePath = new PathString("/profiler");
					options.TrackConnectionOpenClose = false;
					options.Storage = new StackExchange.Profiling.Storage.PostgreSqlStorage(profilerConnectionString);
					options.IgnoredPaths.Add(".svg");
					options.IgnoredPaths.Add(".png");
					options.IgnoredPaths.Add(".woff");
					options.IgnoredPaths.Add(".js");
					options.IgnoredPaths.Add(".css");
					options.IgnoredPaths.Add("sockjs-node");
				});
			}

			// UseMvc in Configure requires endpoint routing to be off; the later AddMvc call does
			// not reset this option.
			services.AddMvc(option => option.EnableEndpointRouting = false);

			services.AddLazyCache();

			// The "default" client sends no Expect: 100-continue header and gives up after 30
			// seconds; each request also passes through LoggingHttpRequestHandler.
			services.AddHttpClient(
				"default",
				client =>
				{
					client.DefaultRequestHeaders.ExpectContinue = false;
					client.Timeout = TimeSpan.FromSeconds(30);
				}
			).ConfigurePrimaryHttpMessageHandler(() =>
			{
				var handler = new HttpClientHandler();

				// Enable CRL revocation check if set
				handler.CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false);

				// Do not validate the server certificate only if CRL is set to false
				if (!handler.CheckCertificateRevocationList)
				{
					handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
				}

				return handler;
			}).AddHttpMessageHandler<LoggingHttpRequestHandler>();

			services.AddHttpClient(
				"WebexClient"
			).ConfigurePrimaryHttpMessageHandler((serviceProvider) =>
			{
				// This second named client keeps the framework's 100-second timeout and sends
				// traffic through a proxy only when the factory returns one that has an address.
				HttpClientHandler handler = new();

				// Enable CRL revocation check if set
				handler.CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false);

				// Get config for web proxy check
				Config configForProxyInfo = serviceProvider.GetRequiredService<Config>();

				// Get web proxy if used
				WebProxy? webProxy = ConfigManagement.WebProxyFactory.CreateWebProxyForWebex(configForProxyInfo);

				// Set it to the handler
				if (webProxy?.Address != null)
				{
					handler.UseProxy = true;
					handler.Proxy = webProxy;
				}

				return handler;
			}).AddHttpMessageHandler<LoggingHttpRequestHandler>();

			// Remove ALL IHttpMessageHandlerBuilderFilter (including logging ones)
			services.Remove<IHttpMessageHandlerBuilderFilter>();

			// Add services to the container
			services.AddMvc();

			services.AddControllers();

			services.AddRazorPages();

			// An "ApiAuth" request must be authenticated and must also pass
			// EmptyRequirementHandler, which is registered a few lines below.
			services.AddAuthorization(options =>
			{
				options.AddPolicy("ApiAuth", policy =>
				{
					policy.RequireAuthenticatedUser();
					policy.AddRequirements(new EmptyRequirement());
				});
			});

			services.AddScoped<IGraphApiClientFactory, GraphApiClientFactory>();

			services.AddScoped<IAuthorizationHandler, EmptyRequirementHandler>();
			services.AddScoped<EndpointStatusChecker>();
			services.AddScoped<IEndpointConfigInformation, EndpointConfigInformation>();
			services.AddSingleton<IBridgeFactory, BridgeFactory>();

			// The profiled connection factory is used only when both the profiler and SQL
			// profiling are on; any other combination gets the plain factory.
			if (config.IsMiniprofilerOn == true && config.IsSqlProfilerOn == true)
			{
				services.AddScoped<IDbConnectionFactory, ProfiledBootstrapDbConnectionFactory>();
			}
			else
			{
				services.AddScoped<IDbConnectionFactory, BootstrapDbConnectionFactory>();
			}

			services.AddScoped<ICoreMeetingsBridgeFactory<CoreMeetingsBridgeFactory, CoreMeetingsBridgeClient>, CoreMeetingsBridgeFactory>();

			services.AddScopedHostedService<ControlHeartBeatService>();
			services.AddScopedHostedService<VideoSystemsReaderService>();

			services.AddSingleton<HealthStatusService>();
			services.AddScopedHostedService<HealthStatusServiceRefresher>();
			services.AddScoped<StatusDataManager>();
			services.AddSingleton<EndpointHelper>();
			services.AddSingleton<Cache>();
			services.AddSingleton<ActiveCallsSearchCache>();
			services.AddScoped<ActiveCallsSearchCacheWrapper>();
			services.AddScoped<ScheduledConferencesCache>();
			services.AddScopedHostedService<ActiveCallsSearchCacheRefresher>();
			services.AddSingleton<LicenseChecker>();
			services.AddScopedHostedService<LicenseSupplier>();
			services.AddScopedHostedService<PolyStatusChecker>();
			services.AddSingleton<GeneratedIdCache>();

			services.AddScoped<MeetingMerger>();
			services.AddScoped<MeetingProcessors>();

			// Resolving IEnumerable<IMeetingProcessor> yields these processors in registration
			// order, and resolving a single IMeetingProcessor yields the last one registered.
			services.AddScoped<IMeetingProcessor, SkypeGruuChannelsMerger>();
			services.AddScoped<IMeetingProcessor, ClusteredConferencesMerger>();
			services.AddScoped<IMeetingProcessor, GatewayCallMerger>();
			services.AddScoped<IMeetingProcessor, ScheduledMeetingMatcher>();
			services.AddScoped<IMeetingProcessor, TimeBasedScheduledMeetingStarter>();
			
			// This flag comes from the root configuration, not from the deserialized Config; when
			// it is true, HideAdHocConferences is appended after the other processors.
			if (Configuration.GetValue<bool>("HideAdHocConferences") == true)
			{
				services.AddScoped<IMeetingProcessor, HideAdHocConferences>();
			}

			services.AddScoped<CoreMeetingRepository>();
			services.AddScoped<ApplicationProxySettings>();
			services.AddScoped<Engine>();
			services.AddScoped<LicenseRepository>();
			services.AddScoped<ILicenseReader, LicenseReader>();
			services.AddScoped<IProvisionedGatewayRepository, ProvisionedGatewayRepository>();
			services.AddScoped<GatewayUriCache>();
			services.AddScoped<EndpointCommands>();

			services.AddSingleton<IRabbitClient, RabbitClient>();
			services.AddSingleton<IStigHelper, StigHelper>();

			services.AddSingleton<IAuditLogWriter, AuditLogWriterJalvivia>();
			services.AddSingleton<IAuditLogger, AuditLogger>();
			services.AddScoped<SetLastlogin>();

			// All three senders are registered under one interface, so a consumer receives them
			// together as a collection in this order.
			services.AddScoped<IEndpointCommandsSender, CiscoEndpointCommandsSender>();
			services.AddScoped<IEndpointCommandsSender, WebexEndpointCommandsSender>();
			services.AddScoped<IEndpointCommandsSender, PolyEndpointCommandsSender>();

			services.AddSingleton<PolyEndpointStatusCache>();
			services.AddSingleton<PolyEndpointStatusChecker>();

			// The null profiler stands in when profiling is off, so consumers can always resolve
			// IMiniProfiler.
			if (config.IsMiniprofilerOn == true)
			{
				services.AddScoped<IMiniProfiler, PostgresMiniProfiler>();
			}
			else
			{
				services.AddScoped<IMiniProfiler, NullMiniProfiler>();
			}

			services.AddSingleton<IConfigReader, ConfigReader>();
			services.AddSingleton<ConfigAdapter>();
			services.AddHostedService<ConfigSupplier>();

			// Registering the system clock lets consumers take TimeProvider as a dependency
			// instead of reading the time directly.
			services.AddSingleton(TimeProvider.System);

			services.AddSingleton<UsageTracker>();
			services.AddScoped<UsageReportRepository>();
			services.AddScopedHostedService<UsageReportWriteService>();
		}

		public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
		{
			// This is a separate deserialization of the same JSON, not the singleton instance
			// built in ConfigureServices.
			Config config = JsonConvert.DeserializeObject<Config>(Configuration.GetSection("config").Value);

			// Outside Development, unhandled exceptions are re-executed at /Home/Error and HSTS
			// headers are added.
			if (env.IsDevelopment())
			{
				app.UseDeveloperExceptionPage();
			}
			else
			{
				app.UseExceptionHandler("/Home/Error");
				app.UseHsts();
			}

			if (config.UseOAuth == true)
			{
				// CORS runs before routing, so preflight requests are answered before
				// authentication runs.
				app.UseCors("CorsPolicy");
			}

			app.UseRouting();
			// The custom authentication middleware sits between routing and authorization, so the
			// route is already selected when it runs and its result is in place before policies
			// such as "ApiAuth" are evaluated.
			app.UseMiddleware<Authentication.CustomAuthMiddleware>();
			app.UseAuthorization();
			app.UseStatusCodePages();
			app.UseStaticFiles();

			if (config.IsMiniprofilerOn == true)
			{
				// The profiler middleware is placed after authorization, so it only sees requests
				// that got past the earlier middleware.
				app.UseMiniProfiler();
			}

			// Conventional MVC routing defaults to Home/Index with an optional id.
			app.UseMvc(routes =>
			{
				// Fallback route
				routes.MapRoute(
					name: "default",
					template: "{controller=Home}/{action=Index}/{id?}");
			});

			// Requests that match no MVC route, controller or static file are answered with
			// index.html.
			app.UseEndpoints(endpoints =>
			{
				endpoints.MapFallbackToFile("index.html");
			});
		}
	}
}
