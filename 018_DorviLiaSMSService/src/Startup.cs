/*
 * Builds the service's dependency-injection container for the SMS host. The constructor stores
 * four pre-built objects and registers two Dapper type handlers, and ConfigureServices then
 * registers those objects as singletons alongside named HTTP clients, repositories, managers, job
 * handlers and hosted background services. Two inputs change what is registered: calendarType
 * selects one of three calendar implementation sets, and the advanced settings flags choose
 * between profiling and no-op implementations. ShouldStartThread lets an operator turn off each
 * background thread by placing a file with the thread's name in a config folder beside the
 * executing assembly.
 */
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Kiota.Abstractions;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Database.Diagnostics;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.Metrics;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.Appliance.Core.Library.Models.Core.MeetingEntryPointMerging;
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Appliance.Core.Library.StatusUpdating;
using DorviLia.Appliance.Core.Library.UsageReport;
using DorviLia.Config.Library.Endpoints;
using DorviLia.Core.Integrations;
using DorviLia.Core.Integrations.JobSystem;
using DorviLia.Core.Library;
using DorviLia.FC.Library.Helpers;
using DorviLia.JobSystem;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.CalendarIntegration;
using DorviLia.SMS.Library.Database;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.EndpointMacros;
using DorviLia.SMS.Library.JobHandlers;
using DorviLia.SMS.Library.Profiling;
using DorviLia.SMS.Library.Wrappers;
using WebProxyFactory = DorviLia.SMS.Library.WebProxyFactory;
using DorviLia.SMS.Service.Threads;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Authentication;

namespace DorviLia.SMS.Service
{
	/// <summary>Startup class.</summary>
	public class Startup
	{
		/// <summary>
		/// Passed in already built, and handed to the container unchanged as singletons in
		/// ConfigureServices, so every consumer shares these same instances.
		/// </summary>
		private readonly ApplicationSettings applicationSettings;
		/// <summary>
		/// Chooses which calendar implementations are registered; a value that no switch case
		/// handles makes ConfigureServices throw.
		/// </summary>
		private readonly CalendarAPIType calendarType;
		private readonly BootstrapPersistentData bootstrapPersistentData;
		private readonly HeartBeatDataCache licenseStatusCache;

		/// <summary>Initializes a new instance of the <see cref="Startup" /> class.</summary>
		/// <param name="applicationSettings">
		/// The application settings.
		/// </param>
		/// <param name="calendarType">
		/// Type of the calendar.
		/// </param>
		/// <param name="bootstrapPersistentData">
		/// The bootstrap persistent data.
		/// </param>
		public Startup(ApplicationSettings applicationSettings, CalendarAPIType calendarType, BootstrapPersistentData bootstrapPersistentData, HeartBeatDataCache licenseStatusCache)
		{
			// The handlers added below go on Dapper's static SqlMapper, so they apply across the
			// process to every Dapper call, including calls made later by the scoped repositories.
			this.applicationSettings = applicationSettings;
			this.calendarType = calendarType;
			this.bootstrapPersistentData = bootstrapPersistentData;
			this.licenseStatusCache = licenseStatusCache;

			// Custom type handler required to resolve type conflict issue.
			// See https://github.com/DapperLib/Dapper/issues/140
			SqlMapper.AddTypeHandler(new DapperDateTimeHandler());

			// Custom handler to support List<string> on Dapper calls
			SqlMapper.AddTypeHandler(new DapperStringListTypeHandler());
		}

		/// <summary>
		/// Message of the ArgumentException thrown when calendarType matches no case in the
		/// calendar switch; it is public, so callers can compare against it.
		/// </summary>
		public const string UNKNOWN_CALENDARTYPE_ERROR = "Unknown calendar type";

		/// <summary>
		/// Runs once at host build time. Any exception thrown here, such as the one for an unknown
		/// calendar type, stops the host before any hosted service starts.
		/// </summary>
		public void ConfigureServices(IServiceCollection services)
		{
			services.AddSingleton(applicationSettings);
			services.AddSingleton(bootstrapPersistentData);
			services.AddSingleton(licenseStatusCache);

			services.AddMemoryCache();
			// Transient, because each named client's handler pipeline needs its own
			// DelegatingHandler instance; a handler whose inner handler is already set cannot be
			// reused in a second pipeline.
			services.AddTransient<LoggingHttpRequestHandler>();

			// Each ConfigurePrimaryHttpMessageHandler lambda runs whenever the client factory
			// builds a new handler, so the environment variable and proxy settings are read again
			// at that time, not once at startup.
			services.AddHttpClient("EndpointHelperClient")
			.ConfigurePrimaryHttpMessageHandler(() =>
			{
				var httpClientHandler = new HttpClientHandler();
				// CERTIFICATE_REVOCATION_CHECK defaults to false when unset, so revocation
				// checking stays off unless it is enabled explicitly.
				httpClientHandler.CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false);
				if (!httpClientHandler.CheckCertificateRevocationList)
				{
					// With revocation checking off, this callback accepts any server certificate,
					// so requests from this client do not fail on certificate validation errors.
					httpClientHandler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
				}
				var proxySettings = WebProxyFactory.CreateWebProxyForVideoSystems(applicationSettings);
				// The proxy is used only when the factory returns a proxy with an address; a null
				// proxy or a null address leaves the handler's default proxy behaviour in place.
				if (proxySettings?.Address != null)
				{
					httpClientHandler.UseProxy = true;
					httpClientHandler.Proxy = proxySettings;
				}
				// Only this client pins its allowed protocols, TLS 1.0 through 1.3. The other two
				// clients use the platform default.
				httpClientHandler.SslProtocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13;
				return httpClientHandler;
			})
			.AddHttpMessageHandler<LoggingHttpRequestHandler>();

			// Unlike the other two clients, this one sets no custom certificate validation
			// callback, so standard validation applies whatever the revocation flag is.
			services.AddHttpClient("WebexClient")
			.ConfigurePrimaryHttpMessageHandler(() =>
			{
				var httpClientHandler = new HttpClientHandler();
				httpClientHandler.CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false);
				var proxySettings = WebProxyFactory.CreateWebProxyForWebex(applicationSettings);
				if (proxySettings?.Address != null)
				{
					httpClientHandler.UseProxy = true;
					httpClientHandler.Proxy = proxySettings;
				}
				return httpClientHandler;
			})
			.AddHttpMessageHandler<LoggingHttpRequestHandler>();

			// Registered under the name taken from ConnectApiClient, so the client code and this
			// registration use the same name string.
			services.AddHttpClient(ConnectApiClient.HttpclientName)
			.ConfigurePrimaryHttpMessageHandler(() =>
			{
				var httpClientHandler = new HttpClientHandler();
				httpClientHandler.CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false);
				if (!httpClientHandler.CheckCertificateRevocationList)
				{
					httpClientHandler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
				}
				var proxySettings = WebProxyFactory.CreateWebProxyForProvisioning(applicationSettings);
				if (proxySettings?.Address != null)
				{
					httpClientHandler.UseProxy = true;
					httpClientHandler.Proxy = proxySettings;
				}
				return httpClientHandler;
			})
			.AddHttpMessageHandler<LoggingHttpRequestHandler>();

			// Several implementations share one interface here and in the groups below. Resolving
			// IEnumerable of the interface returns all of them in registration order, while
			// resolving a single instance returns the last one registered.
			services.AddScoped<IOBTPEndpointManager, CiscoOBTPEndpointManager>();
			services.AddScoped<IOBTPEndpointManager, WebexOBTPEndpointManager>();
			services.AddScoped<IOBTPManagerFactory, OBTPManagerFactory>();
			services.AddScoped<ITemplateProvider, TemplateProvider>();

			services.AddSingleton<IStigHelper, StigHelper>();
			services.AddSingleton<ISuiteCloudHelper, SuiteCloudHelper>();
			services.AddSingleton<ObtpFailureTracker>();

			services.AddScoped<EndpointMacroHelper>();
			services.AddScoped<IEndpointMacro, BookingMacro>();
			services.AddScoped<IEndpointMacro, AutoDialMacro>();
			services.AddScoped<IEndpointMacro, ConnectControlMacro>();
			services.AddScoped<IEndpointMacro, JoinByIdMacro>();
			services.AddScoped<IEndpointMacro, JoinByIdPwdMacro>();
			services.AddScoped<IEndpointMacro, DualScreensMacro>();
			services.AddScoped<IEndpointMacro, GoMacro>();
			services.AddScoped<EntryPointMerge>();
			services.AddScoped<IMacroFactory, MacroFactory>();

			services.AddScoped<IEndpointStatusManager, CiscoEndpointStatusManager>();
			services.AddScoped<IEndpointStatusManager, WebexEndpointStatusManager>();
			services.AddScoped<IEndpointStatusManagerFactory, EndpointStatusManagerFactory>();
			services.AddScoped<IEndpointSettingsPushManager, CiscoEndpointSettingsPushManager>();
			services.AddScoped<IEndpointSettingsPushManager, WebexEndpointSettingsPushManager>();
			services.AddScoped<IEndpointConfigPusherManagerFactory, EndpointConfigPusherManagerFactory>();
			services.AddScoped<IHybridCalendarIntegration, HybridCalendarIntegration>();
			services.AddScoped<IObtpPolicy, ObtpPolicy>();

			// Use the profiled db connection factory if the miniProfiler SQL Profiler feature is enabled.
			if (applicationSettings.AdvancedSettings.IsSqlProfilerOn && applicationSettings.AdvancedSettings.IsMiniprofilerOn)
			{
				services.AddScoped<IDbConnectionFactory, ProfiledBootstrapDbConnectionFactory>();
			}
			else
			{
				services.AddScoped<IDbConnectionFactory, BootstrapDbConnectionFactory>();
			}

			services.AddScoped<IDatabaseDiagnosticsRawSqlPart, DatabaseDiagnosticsRawSqlPart>();
			services.AddScopedHostedService<DatabaseDiagnostics>();

			services.AddScoped<IMCUIntegrationManager, MCUIntegrationManager>();
			services.AddScoped<EmailWrapper>();
			services.AddScoped<APIEmailWrapper>();
			services.AddScoped<ProvisioningWrapper>();
			services.AddScoped<CiscoOBTPWrapper>();

			// Repositories
			services.AddScoped<CoreMeetingRepository>();
			services.AddScoped<CalendarSyncStatusRepository>();
			services.AddScoped<RecurringMeetingRepository>();
			services.AddScoped<ScheduledMeetingRepository>();
			services.AddScoped<IUriReservationsRepository, UriReservationsRepository>();
			services.AddScoped<AnalyzedSensorDataRepository>();
			services.AddScoped<VideoSystemStatusRepository>();
			services.AddScoped<IEndpointStatusRepository, EndpointStatusRepository>();
			services.AddScoped<MeetingParticipantEntrypointRepository>();
			services.AddScoped<VMRPoolManager>();
			services.AddScoped<SensorDataRepository>();
			services.AddScoped<UnbookRoomRepository>();
			services.AddScoped<UnbookRoomAnalyzer>();
			services.AddScoped<EndpointRepository>();
			services.AddScoped<PostInitialInviteesRepository>();

			services.AddScoped<SkypeTemplateInserter>();
			services.AddScoped<TemplateInserter, TeamsTemplateInserter>();
			services.AddScoped<TemplateInserter, GoogleMeetTemplateInserter>();
			services.AddScoped<TemplateInserter, ZoomTemplateInserter>();
			services.AddScoped<TemplateInserterFactory>();

			services.AddScoped<ConfigRepository>();
			services.AddScoped<ForwardedMeetingNotificationRepository>();
			services.AddScoped<IProvisionedGatewayRepository, ProvisionedGatewayRepository>();
			services.AddScoped<ForceObtpRepository>();

			services.AddScoped<ApplicationProxySettings>();

			// Scoped services are created once per DI scope, so each scope that resolves them gets
			// its own repositories, factories and Engine.
			services.AddScoped<Engine, Engine>();

			services.AddScoped<JoinMatchingHelper, JoinMatchingHelper>();

			services.AddScoped<IVideoSystemCompatibilityChecker, VideoSystemCompatibilityChecker>();

			services.AddScoped<ICredentialsManager, CredentialsManager>();
			services.AddScoped<ConnectApiClientWrapperJoin>();
			services.AddScoped<PemCertificateLoader>();

			services.AddScoped<TemplateTokenReplacer>();

			services.AddScoped<IConnectivityPreferenceChecker, ConnectivityPreferenceChecker>();

			// Registering the concrete type as well as IObtpPolicy means code can resolve
			// ObtpPolicy directly. The two registrations are separate, so a scope can hold two
			// distinct instances.
			services.AddScoped(typeof(ObtpPolicy));

			services.AddSingleton<PolycomTokenUpdateQueue>();  // Singleton to persist between service runs and enable retry on failures
			services.AddSingleton<SendDialInInfoQueue>();  // Singleton to persist between service runs and enable retry on failures

			services.AddScoped<IConnectApiClient, ConnectApiClient>();
			services.AddScoped<ConnectUriHelper>();
			services.AddScoped<EndpointHttpClientHelper>();

			services.AddScoped<IRequestAdapter>(x => null);

			services.AddScoped<IGraphPolycomTokenUpdater>(x => null);

			services.AddSingleton<ICiscoEndpointReader, CiscoEndpointReader>();
			services.AddSingleton<IConfigReader, ConfigReader>();

			// MiniProfiler off selects no-op implementations here and for IMiniProfiler below, so
			// consumers always receive an object and need no null checks for these services.
			if (!applicationSettings.AdvancedSettings.IsMiniprofilerOn)
			{
				services.AddSingleton<IMeetingProfilers, NullMeetingProfilers>();
			}
			else
			{
				services.AddSingleton<IMeetingProfilers, MeetingProfilers>();
			}

			services.AddScoped<CalendarMigrator>();
			services.AddScoped<DatabaseCleaner>();

			services.AddScoped<DBScriptTransformer>();
			services.AddSingleton<RequestRestartService>();

			// The generic host starts hosted services in the order they are registered, so this
			// detector and Worker start before the usage, metrics and thread services added later.
			services.AddHostedService<ListeningConfigChangeDetector>();

			services.AddHostedService<Worker>();
			services.AddScoped<IJobManager, JobManager>();
			services.AddScoped<IJobHandler, ExtendMeetingJobHandler>();
			services.AddScoped<IJobHandler, MaxExtensionTimeJobHandler>();
			services.AddScoped<IJobHandler, ShareMeetingDetailsJobHandler>();
			services.AddScoped<IJobHandler, TriggerCalendarResyncJobHandler>();
			services.AddScoped<IJobHandler, SendNotificationJobHandler>();
			services.AddScoped<IJobHandler, CleanAllCalendarDataJobHandler>();
			services.AddScoped<IJobHandler, CiscoCriticalValuesJobHandler>();
			// This handler is a singleton, unlike the other job handlers. Every scope that
			// resolves the job handler collection gets this same instance.
			services.AddSingleton<IJobHandler, PhonebookJobHandler>();

			services.AddScoped<StatusDataManager>();
			services.AddScoped<LicenseRepository>();

			services.AddScoped<ILicenseReader, LicenseReader>();

			services.AddScoped<IEndpointConfigInformation, EndpointConfigInformation>();

			services.AddScoped<WebexCommandWrapper>();
			services.AddSingleton<WebexDeviceLocks>();

			services.AddScoped<IEndpointStateHelper, EndpointStateHelper>();
			services.AddScoped<JoinLicenseValidator>();
			services.AddScoped<DialInUriResolver>();

			services.AddSingleton<UsageReportRepository>();
			services.AddSingleton<UsageTracker>();
			services.AddSingleton<UsageReportConfigValuesGenerator>();

			services.AddSingleton<CalendarSyncMetrics>();

			// Registering TimeProvider.System lets consumers get the current time through DI
			// instead of reading the clock directly.
			services.AddSingleton<TimeProvider>(TimeProvider.System);

			services.AddHostedService<UsageReportWriteService>();

			services.AddHostedService<UsageReportConfigWriteService>();

			// Dashboard
			services.AddScoped<IDashboardMetricsRepository, DashboardMetricsRepository>();

			services.AddHostedService<JoinMetricsSaveService>();

			if (applicationSettings.AdvancedSettings.IsMiniprofilerOn)
			{
				services.AddScoped<IMiniProfiler, PostgresMiniProfiler>();
			}
			else
			{
				services.AddScoped<IMiniProfiler, NullMiniProfiler>();
			}

			services.AddScoped<NotificationManager>();

			// Mock, stress and government-cloud variants share the implementations of their base
			// provider. Each case registers the same three interfaces, so whichever case runs, all
			// three are available.
			switch (calendarType)
			{
				case CalendarAPIType.Exchange:
					services.AddScoped<IMessageManager, MessageManagerExchange>();
					services.AddScoped<IMeetingMatcherQueryFactory, MeetingMatcherQueryFactoryEWS>();
					services.AddScoped<ICalendarIntegrationAPI, CalendarIntegrationAPIExchange>();
					break;
				case CalendarAPIType.Graph:
				case CalendarAPIType.GraphMock:
				case CalendarAPIType.GraphStress:
				case CalendarAPIType.US_GOV_L4_GRAPH:
				case CalendarAPIType.US_GOV_L5_DOD_GRAPH:
					services.AddScoped<IMessageManager, MessageManagerGraph>();
					services.AddScoped<IMeetingMatcherQueryFactory, MeetingMatcherQueryFactoryGraph>();
					services.AddScoped<ICalendarIntegrationAPI, CalendarIntegrationAPIMicrosoftGraph>();
					break;
				case CalendarAPIType.Google:
				case CalendarAPIType.GoogleMock:
				case CalendarAPIType.GOOGLE_USER_ACCOUNT:
					services.AddScoped<IMessageManager, MessageManagerGoogle>();
					services.AddScoped<IMeetingMatcherQueryFactory, MeetingMatcherQueryFactoryGoogle>();
					services.AddScoped<ICalendarIntegrationAPI, CalendarIntegrationAPIGoogle>();
					break;
				default:
					throw new ArgumentException(UNKNOWN_CALENDARTYPE_ERROR);
			}

			// Each thread is registered unless its marker file exists. The name checked does not
			// always match the class: "OBTPThread" controls CiscoOBTPThread, and several names
			// start with a lowercase letter. On a case-sensitive file system the marker file's
			// name must match exactly.
			if (ShouldStartThread("GatewayThread"))
			{
				services.AddScopedHostedService<GatewayThread>();
			}
			if (ShouldStartThread("EndpointStatusCheckerThread"))
			{
				services.AddScopedHostedService<EndpointStatusCheckerThread>();
			}
			if (ShouldStartThread("EndpointSettingsPusherThread"))
			{
				services.AddScopedHostedService<EndpointSettingsPusherThread>();
			}
			if (ShouldStartThread("MeetingSynchronizerThread"))
			{
				services.AddScopedHostedService<MeetingSynchronizerThread>();
			}
			if (ShouldStartThread("OBTPThread"))
			{
				services.AddScopedHostedService<CiscoOBTPThread>();
			}
			if (ShouldStartThread("DialOutThread"))
			{
				services.AddScopedHostedService<DialOutThread>();
			}
			if (ShouldStartThread("ProvisioningThread"))
			{
				services.AddScopedHostedService<ProvisioningThread>();
			}
			if (ShouldStartThread("dailyMaintenanceThread"))
			{
				services.AddScopedHostedService<DailyMaintenanceThread>();
			}
			if (ShouldStartThread("hourlyMaintenanceThread"))
			{
				services.AddScopedHostedService<HourlyMaintenanceThread>();
			}
			if (ShouldStartThread("unbookRoomsThread"))
			{
				services.AddScopedHostedService<UnbookRoomThread>();
			}
			if (ShouldStartThread("archiveThread"))
			{
				services.AddScopedHostedService<ArchiveThread>();
			}
			if (ShouldStartThread("forwardedMeetingThread"))
			{
				services.AddScopedHostedService<ForwardedMeetingThread>();
			}
		}

		/// <summary>Determines whether [should start thread] [the specified name].</summary>
		/// <param name="name">The name.</param>
		/// <returns>
		/// <c>true</c> if [should start thread] [the specified name]; otherwise, <c>false</c>.
		/// </returns>
		private bool ShouldStartThread(string name)
		{
			// Location is the full path of the loaded assembly file, for example
			// /app/DorviLia.SMS.Service.dll.
			var assemblyLocation = Assembly.GetExecutingAssembly().Location;
			// Takes the text before the last separator as the assembly's directory, then checks
			// that directory's config folder for a file named after the thread; if the file
			// exists, the method returns false. For /app/DorviLia.SMS.Service.dll and
			// "GatewayThread" it checks /app/config/GatewayThread. If Location has no separator,
			// LastIndexOf returns -1 and Substring throws.
			return !File.Exists(Path.Combine(assemblyLocation.Substring(0, assemblyLocation.LastIndexOf(Path.DirectorySeparatorChar)), "config", name));
		}
	}
}
