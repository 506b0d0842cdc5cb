/*
 * Runs two generic hosts side by side: a job worker host, built once, which runs the heartbeat
 * service, the job handlers and a worker; and a JOIN host, which is rebuilt from database
 * configuration on each start attempt. Start launches the job worker and then loops over JOIN
 * starts. A faulted JOIN start is logged and retried after a minute. When the job worker
 * completes, the shared token is cancelled and the loop ends. Both hosts share one
 * HeartBeatDataCache, and the config read writes the configuration version into it. Stop signals
 * both hosts but waits only for the JOIN host.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Config.Library.Endpoints;
using DorviLia.Core.Integrations;
using DorviLia.Core.Integrations.JobSystem;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Core.Library;
using DorviLia.SMS.Library;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using DorviLia.DalroTra.Client;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using DorviLia.Config.Library.Utils;
using DorviLia.Core.Library.Models.APIMeeting;
using DorviLia.JobSystem;

namespace DorviLia.SMS.Service
{
	/// <summary>
	/// There are two construction paths. The logger-only constructor keeps readConfigFromDb true,
	/// so settings are read from the config database on every JOIN start. The full constructor
	/// takes ready-made settings and a service override and switches that read off. Start replaces
	/// the bootstrap data in both cases.
	/// </summary>
	public class SchedulingServiceMain
	{
		private readonly ILogger<SchedulingServiceMain> _earlyLoggerSchedulingServiceMain;

		private ApplicationSettings appSettings;
		private BootstrapPersistentData _bootstrapData;
		/// <summary>
		/// Reassigned on every JOIN start attempt; Stop resolves services from it, so Stop requires
		/// a JOIN host to have been built first.
		/// </summary>
		public IHost joinServiceHost;
		private IHost jobWorkerHost;
		/// <summary>
		/// The default does nothing. Because it is applied last when the JOIN host's services are
		/// configured, registrations made here can override those made by Startup.
		/// </summary>
		private readonly Action<IServiceCollection> serviceConfiguration = x => { }; // mainly for unit test overriding config

		/// <summary>
		/// Only the full constructor sets this to false; that skips ReadConfigFromNewDatabase and
		/// leaves the supplied appSettings in use.
		/// </summary>
		private readonly bool readConfigFromDb = true;
		public SchedulingServiceMain(ILoggerFactory earlyLoggerFactory)
		{
			_earlyLoggerSchedulingServiceMain = earlyLoggerFactory.CreateLogger<SchedulingServiceMain>();
		}
		public SchedulingServiceMain(ApplicationSettings appSettings, BootstrapPersistentData bootstrapData, Action<IServiceCollection> serviceConfiguration, ILoggerFactory earlyLoggerFactory) : this(earlyLoggerFactory)
		{
			this.appSettings = appSettings;
			_bootstrapData = bootstrapData;
            this.serviceConfiguration = serviceConfiguration;
			readConfigFromDb = false;
		}

		#region Config stuff
		/// <summary>
		/// Converts every config row into ApplicationSettings through ConfigAdapter and stores the
		/// config version in the shared heartbeat cache. It then reorders endpoints by pool
		/// priority before logging. It runs on each JOIN start attempt, so a retry picks up
		/// whatever configuration the database holds at that moment.
		/// </summary>
		private void ReadConfigFromNewDatabase(HeartBeatDataCache heartBeatDataCache)
		{
			// Skip if someone has already provided an appSettings object
			if (!readConfigFromDb) return;

			var configRepository = new ConfigRepository(new BootstrapDbConnectionFactory(_bootstrapData));
			var configAdapter = new ConfigAdapter(new StigHelper(), new SuiteCloudHelper());

			var configValues = configRepository.GetAll();
			appSettings = configAdapter.ConvertToApplicationSettings(configValues);
			heartBeatDataCache.ConfigVersion = appSettings.ConfigVersion;

			SortEndpointsByVmrPoolPriority();

			_earlyLoggerSchedulingServiceMain.JalviviaInformation("Config populated from new config database:");
			// The regex replaces any quoted JSON string that begins with !=!enc, digits and !=!
			// with a masked value; for example "!=!enc2!=!abc" is logged as "******".
			_earlyLoggerSchedulingServiceMain.JalviviaInformation(System.Text.RegularExpressions.Regex.Replace(JsonConvert.SerializeObject(appSettings, Formatting.Indented), "\"!=!enc\\d+!=!.*?\"", "\"******\"")); // Remove encrypted strings from log
			// TypeNameHandling.Objects writes each pool object's concrete type name into the
			// output; this line is not passed through the masking regex.
			_earlyLoggerSchedulingServiceMain.JalviviaInformation(string.Format("{0}", JsonConvert.SerializeObject(appSettings.VMRPools, Formatting.Indented, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects })));
			_earlyLoggerSchedulingServiceMain.JalviviaDebug($"{JsonConvert.SerializeObject(appSettings.AdvancedSettings, Formatting.Indented)}");
			_earlyLoggerSchedulingServiceMain.JalviviaDebug($"Number of endpoints: {appSettings.endpoints.Count}");
			// Only the first 50 endpoints are serialized, with the same masking as the full
			// settings dump.
			_earlyLoggerSchedulingServiceMain.JalviviaDebug(System.Text.RegularExpressions.Regex.Replace(JsonConvert.SerializeObject(appSettings.endpoints.Take(50), Formatting.Indented), "\"!=!enc\\d+!=!.*?\"", "\"******\"")); // Remove encrypted strings from log

			// Only these three Graph types produce this log line; the two government Graph types
			// accepted in RunCalendarTypeCheck do not.
			if (appSettings.CalendarType == (int)CalendarAPIType.MicrosoftGraph || appSettings.CalendarType == (int)CalendarAPIType.O365GraphPerUserApi || appSettings.CalendarType == (int)CalendarAPIType.O365GraphAppOnlyApi)
			{
				_earlyLoggerSchedulingServiceMain.JalviviaInformation("Using Graph Api " + appSettings.MicrosoftGraphApiUrl + ", " + appSettings.MicrosoftGraphAuthUrl);
			}
		}

		/// <summary>
		/// Adds a process-wide ServicePointManager callback that returns true for every server
		/// certificate. It does so only when the calendar type is EWS or some MCU is
		/// MaestroVirtualCMA or CMB, and CERTIFICATE_REVOCATION_CHECK is not set to true (it
		/// defaults to false).
		/// </summary>
		private void AllowAllCertsForEWSAndMCUs(ApplicationSettings applicationSettings)
		{
			var hasVirtualMCUsToConfigure = applicationSettings.CalendarType == (int) CalendarAPIType.EWS || applicationSettings.GetAllMCUs().Any(x => x.MCUType == MCUType.MaestroVirtualCMA || x.MCUType == MCUType.CMB);
			var allowInvalidCerts = !EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false);

			if (hasVirtualMCUsToConfigure && allowInvalidCerts)
			{
				ServicePointManager.ServerCertificateValidationCallback += (d, e, i, m) => true; // always trust certs in the case of ews
			}
		}
		#endregion Config stuff

		/// <summary>
		/// Blocks the caller until the job worker host completes; any exception that reaches the
		/// outer catch is logged and not rethrown.
		/// </summary>
		public void Start()
		{
            try
            {
				_bootstrapData = StaticConfigurations.GetDecryptedSystemBootstrap;

				// One token source serves both hosts, so cancelling it stops a running JOIN host
				// as well as the job worker.
				CancellationTokenSource cancellationToken = new CancellationTokenSource();

				var heartBeatCtx = new HeartBeatDataCache();

				// The job worker is started once, outside the loop; only the JOIN host is
				// restarted.
				Task jobWorkerTask = StartJobWorker(cancellationToken.Token, heartBeatCtx);
				while (true)
				{
					// Start the JOIN service that will run the SMS logic. 
					Task joinServiceTask = StartJoinService(cancellationToken.Token, heartBeatCtx);
					// Returns as soon as either task ends. This includes a JOIN start that failed
					// before running, which comes back as an already-faulted task.
					var index = Task.WaitAny(jobWorkerTask, joinServiceTask);

					// If the JOB WORKER stops, we cancel the token to make sure the JOIN service will also stop and the program
					// will not run in a partially running state.
					if (jobWorkerTask.IsCompleted)
					{
						cancellationToken.Cancel();
						// Both branches leave the loop; a faulted job worker only adds an error
						// log.
						if (jobWorkerTask.IsFaulted)
						{
							_earlyLoggerSchedulingServiceMain.JalviviaError(jobWorkerTask.Exception, "Job worker failed to start");
                            break;
						}
						break;
					}

					// A JOIN task that finished without a fault skips this block, and the loop
					// immediately builds and starts a new JOIN host.
					if (joinServiceTask.IsFaulted)
					{
                        // "Unknown calendar type" is thrown if no calendar type is configured (e.g. database doesn't exist). In such case we log it as a warning and not error.
						if (joinServiceTask.Exception != null && joinServiceTask.Exception.Message.Contains("Unknown calendar type"))
                            _earlyLoggerSchedulingServiceMain.JalviviaWarning("JOIN service failed to start due to 'unknown calendartype' (missing configuration?), waiting to retry.");
                        else
                            _earlyLoggerSchedulingServiceMain.JalviviaError(joinServiceTask.Exception, "JOIN service failed to start, waiting to retry.");

						// Wait 1 minute before trying to start the JOIN service again, but don't continue to the JOIN service startup until either done or faulted
						Task.WaitAny(jobWorkerTask, Task.Delay(TimeSpan.FromMinutes(1)));

                        // If we stopped because of a JOB WORKER completed, we should break the while loop above and exit the application, a this time the token should already be cancelled
						if (jobWorkerTask.IsCompleted)
							break;
					}
				}

			}
			catch (Exception ex)
			{
				// Reached only for exceptions thrown outside the task-based error handling, for
				// example while reading the bootstrap data.
				_earlyLoggerSchedulingServiceMain.JalviviaError(ex, "Failed to start");
			}
		}


		/// <summary>
		/// Start the JOIN service.
		/// </summary>
		/// <param name="heartBeatDataCache">The heart beat context object acts as a means of communication between the heart beat service and this service</param>
		public Task StartJoinService(CancellationToken token, HeartBeatDataCache heartBeatDataCache)
		{
			_earlyLoggerSchedulingServiceMain.JalviviaInformation("Starting Synergy JOIN version: " + ProgramVersion.Version.GetVersion() + " " + ProgramVersion.Version.GetReleaseType());
			_earlyLoggerSchedulingServiceMain.JalviviaInformation($"Using database {_bootstrapData.DatabaseMain.DatabaseName} at {_bootstrapData.DatabaseHostname}:{_bootstrapData.DatabasePort}");

			// Exceptions from reading config, building the host and running the startup checks are
			// returned as a faulted task instead of being thrown, so Start can log them and retry.
			try
			{
				ReadConfigFromNewDatabase(heartBeatDataCache);
				// The calendar type is stored as an int in settings and cast to CalendarAPIType
				// for Startup.
				var startup = new Startup(appSettings, (CalendarAPIType)appSettings.CalendarType, _bootstrapData, heartBeatDataCache);

				IHostBuilder hostBuilder = Host.CreateDefaultBuilder()
					.AddDorviLiaLogger(ProgramVersion.Version, fullConfigLogging: true)
					.ConfigureServices(x =>
					{
						// Gives hosted services up to 30 seconds to stop on shutdown.
						x.Configure<HostOptions>(option =>
						{
							// override default value 5 sec with 30 sec
							option.ShutdownTimeout = System.TimeSpan.FromSeconds(30);
						});
					})
					.ConfigureServices(startup.ConfigureServices)
					.ConfigureServices(serviceConfiguration);                    // For tests only to override config

				// Each attempt builds a fresh host and replaces the previous reference.
				joinServiceHost = hostBuilder.Build();
				// These calls run after Build because they resolve services from the host, and
				// before RunAsync, so a throw aborts this attempt before anything runs. The order
				// is certificate setup, license, pending wipe, endpoint state, migration, and
				// finally the calendar type check against stored meetings.
				AllowAllCertsForEWSAndMCUs(appSettings);
				CheckLicense(joinServiceHost);
				RunDatabaseWipeIfPending(joinServiceHost);
				PopulateEndpointState(joinServiceHost);
				RunCalendarMigration(joinServiceHost);
				RunCalendarTypeCheck(joinServiceHost);

				// The returned task completes when the host stops, whether through StopApplication
				// or cancellation of the token.
				return joinServiceHost.RunAsync(token);
			}
            catch (Exception exception)
            {
                return Task.FromException(exception);
            }
		}

		/// <summary>
		/// Builds and runs the job worker host. Its heartbeat settings come from an in-memory
		/// collection and are bound to HeartBeatConfig from the "heartbeat" section.
		/// </summary>
		private Task StartJobWorker(CancellationToken token, HeartBeatDataCache heartBeatDataCache)
		{
			_earlyLoggerSchedulingServiceMain.JalviviaInformation("Starting job worker");

			try
			{
				jobWorkerHost = Host.CreateDefaultBuilder()
					.AddDorviLiaLogger(ProgramVersion.Version, fullConfigLogging: true)
					.ConfigureAppConfiguration(config => config.AddInMemoryCollection(GetHeartBeatConfig()))
					.ConfigureServices(new Action<HostBuilderContext, IServiceCollection>((hostBuilder, services) =>
					{
						services.AddTransient<LoggingHttpRequestHandler>();
						// The named client checks revocation lists only when
						// CERTIFICATE_REVOCATION_CHECK is true.
						services.AddHttpClient("WebexClient")
							.ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler()
								{ CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false) }
							)
							.AddHttpMessageHandler<LoggingHttpRequestHandler>();   // Generates a RAW http request log, we need this to get raw Webex responses

						// Create client to use in provisioning api for interacting with connect
						services.AddHttpClient(ConnectApiClient.HttpclientName)
							.ConfigurePrimaryHttpMessageHandler(() =>
							{
								var httpClientHandler = new HttpClientHandler();
								httpClientHandler.CheckCertificateRevocationList = EnvironmentVariable.GetBool("CERTIFICATE_REVOCATION_CHECK", false);

								// With revocation checking off, a certificate is accepted when
								// there are no errors at all. It is also accepted when the only
								// error is a chain error and every chain status is NoError,
								// RevocationStatusUnknown or OfflineRevocation. A chain whose only
								// status is OfflineRevocation passes. A name mismatch fails,
								// because errors must equal exactly RemoteCertificateChainErrors.
								if (!httpClientHandler.CheckCertificateRevocationList)
								{
									// ignore missing CRL on prominent connect certs
									httpClientHandler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
										errors == SslPolicyErrors.None ||
										(errors == SslPolicyErrors.RemoteCertificateChainErrors && chain != null &&
										 chain.ChainStatus.All(status => status.Status == X509ChainStatusFlags.NoError || status.Status == X509ChainStatusFlags.RevocationStatusUnknown || status.Status == X509ChainStatusFlags.OfflineRevocation));
								}

								return httpClientHandler;
							})
							.AddHttpMessageHandler<LoggingHttpRequestHandler>();   // Generates a RAW http request log, we need this to get raw requests

						services.Configure<HeartBeatConfig>(hostBuilder.Configuration.GetSection("heartbeat"));

						services.Configure<HostOptions>(option =>
						{
							option.ShutdownTimeout = System.TimeSpan.FromSeconds(30); // override default value 5 sec with 30 sec
						});

						// Start sets _bootstrapData before calling this method, so the registered
						// instance is the decrypted bootstrap data.
						services.AddSingleton(_bootstrapData);

						services.AddHostedService<Worker>();
						services.AddSingleton<IEndpointConfigInformation, EndpointConfigInformationNoConfig>();
						services.AddSingleton<IWebexIntegrationManager, WebexIntegrationManager>();
						services.AddSingleton<IJobManager, JobManager>();
						services.AddScoped<IConnectApiClient, ConnectApiClient>();

						services.AddSingleton<ICiscoEndpointReader, CiscoEndpointReader>();
						services.AddSingleton<CalendarListFetcher>();

						// Several implementations are registered under IJobHandler. Resolving
						// IEnumerable<IJobHandler> yields all of them, while a single IJobHandler
						// resolve yields the last one registered.
						services.AddSingleton<IJobHandler, SoftwareUpdatesJobHandler>();
						services.AddSingleton<IJobHandler, GetExchangeRoomsJobHandler>();
						services.AddSingleton<IJobHandler, CalendarServerTestJobHandler>();
						services.AddSingleton<IJobHandler, RoomEndpointCsvImportJobHandler>();
						services.AddSingleton<IJobHandler, WebexDevicesJobHandler>();
						services.AddSingleton<IJobHandler, FedRampWebexCreateApplicationJobHandler>();
						services.AddSingleton<IJobHandler, WebexIntegrationActivationJobHandler>();
						services.AddSingleton<IJobHandler, ConnectionTestAllJobHandler>();
						services.AddSingleton<IJobHandler, WebexDevicesCapabilitiesJobHandler>();
						services.AddSingleton<IJobHandler, GatewayConnectionTestHandler>();

						services.AddSingleton<ILicenseReader, LicenseReader>();
						services.AddSingleton<LicenseRepository>();

						services.AddHostedService<HeartBeatService>();
						services.AddSingleton<IDbConnectionFactory, BootstrapDbConnectionFactory>();
						services.AddSingleton(heartBeatDataCache); // Service part of the "communication" with JOIN service so do not create a new instance
					}))
					.Build();

				return jobWorkerHost.RunAsync(token);
			}
            catch (Exception exception)
            {
                // Logged here and also returned as faulted; Start then sees the job worker
                // completed, cancels the token and logs the exception again.
                _earlyLoggerSchedulingServiceMain.JalviviaError(exception,"Failed to start job worker");
                return Task.FromException(exception);
            }
		}

		/// <summary>
		/// Signals both hosts to stop but waits only for the JOIN host, blocking with no timeout
		/// until its ApplicationStopped fires. Both hosts must have been built.
		/// </summary>
		public void Stop()
		{
			var appHostLifetime = joinServiceHost.Services.GetRequiredService<IHostApplicationLifetime>();
			var jobWorkerApplicationLifetime = jobWorkerHost.Services.GetRequiredService<IHostApplicationLifetime>();

			// Trigger a stop in the JOIN service and wait for it to stop
			_earlyLoggerSchedulingServiceMain.JalviviaInformation("Triggering stop");
			appHostLifetime.StopApplication();
			jobWorkerApplicationLifetime.StopApplication();

			appHostLifetime.ApplicationStopped.WaitHandle.WaitOne();
			_earlyLoggerSchedulingServiceMain.JalviviaInformation("Stopped");
		}

		/// <summary>
		/// The "heartbeat:" prefix on each key is what lets GetSection("heartbeat") bind these
		/// values to HeartBeatConfig. The version value is the same one logged at JOIN start.
		/// </summary>
		private Dictionary<string, string> GetHeartBeatConfig()
		{
			var machineId = GatsbyClient.GetCurrentMachineIdGenerator().FindSystemID();
			return new Dictionary<string, string>
			{
				{ "heartbeat:ServiceId", "00000000-0000-0000-0000-000000000000" },	// Hard coding it for now since we can't dynamically generate the file with AppVeyor
				{ "heartbeat:Name", "Synergy JOIN" },
				{ "heartbeat:Type", "join" },
				{ "heartbeat:Role", "master" },
				{ "heartbeat:Version", ProgramVersion.Version.GetVersion() },
				{ "heartbeat:MachineId", machineId }
			};
		}

		/// <summary>
		/// The scope disposes scoped services such as the cleaner as soon as the wipe check
		/// finishes.
		/// </summary>
		private void RunDatabaseWipeIfPending(IHost host)
		{
			using var scope = host.Services.CreateScope();
			var dbCleaner = scope.ServiceProvider.GetRequiredService<DatabaseCleaner>();
			dbCleaner.CleanDatabaseIfPending();
		}

		/// <summary>
		/// Copies the stored sync state for each endpoint, looked up by alias, onto the in-memory
		/// endpoint. When no state is stored, the cookie and calendar user id become null and the
		/// last full sync becomes DateTime.MinValue. Otherwise the stored last full sync is
		/// converted to UTC.
		/// </summary>
		private void PopulateEndpointState(IHost host)
		{
			using var scope = host.Services.CreateScope();
			var endpointRepo = scope.ServiceProvider.GetRequiredService<EndpointRepository>();

			foreach (var endpoint in appSettings.endpoints)
			{
				var syncState = endpointRepo.GetCalendarSyncState(endpoint.Alias);
				endpoint.syncCookie = syncState?.SyncCookie;
				endpoint.lastFullSyncDateTime = syncState?.LastFullSync.ToUniversalTime() ?? DateTime.MinValue;
				endpoint.CalendarUserId = syncState?.CalendarUserId;
			}
		}

		/// <summary>
		/// Stops startup when stored meetings came from a different calendar family. For example,
		/// meetings with origin Exchange and a current type of MicrosoftGraph: the allowed list is
		/// only EWS, so this throws. StartJoinService then returns a faulted task, and Start
		/// retries after a minute. A null origin (no meetings), or an origin missing from the
		/// mapping, skips the check.
		/// </summary>
		private void RunCalendarTypeCheck(IHost host)
		{
			using var scope = host.Services.CreateScope();
			var scheduledMeetingRepository = scope.ServiceProvider.GetRequiredService<ScheduledMeetingRepository>();

			var calendarTypeOfExistingMeetings = scheduledMeetingRepository.GetCalendarTypeForExistingMeetings();

			Dictionary<CalendarOriginType, List<CalendarAPIType>> calendarTypeMapping = new()
			{
				{ CalendarOriginType.Cloud, new List<CalendarAPIType> { CalendarAPIType.MicrosoftGraph, CalendarAPIType.O365GraphAppOnlyApi, CalendarAPIType.O365GraphPerUserApi, CalendarAPIType.US_GOV_L4_GRAPH, CalendarAPIType.US_GOV_L5_DOD_GRAPH } }, // Cloud meeting types
				{ CalendarOriginType.Exchange, new List<CalendarAPIType> { CalendarAPIType.EWS } },
				{ CalendarOriginType.Ldap, new List<CalendarAPIType> { CalendarAPIType.LDAP, CalendarAPIType.LDAPEntryUUID } }
			};

			if (calendarTypeOfExistingMeetings != null &&
				calendarTypeMapping.TryGetValue(calendarTypeOfExistingMeetings.Value, out var allowedCalendarTypes))
			{
				bool isMatch = allowedCalendarTypes.Any(x => (int)x == appSettings.CalendarType);
				if (isMatch == false)
					throw new Exception("Database contains data from calendar type different from current calendar type, aborting start up.");
			}
		}

		/// <summary>
		/// Resolved from the root provider rather than a scope; any exception from ValidateLicense
		/// aborts this JOIN start attempt.
		/// </summary>
		private void CheckLicense(IHost joinServiceHost)
		{
			var licenseValidator = joinServiceHost.Services.GetRequiredService<JoinLicenseValidator>();
			licenseValidator.ValidateLicense();
		}

		/// <summary>
		/// The migration runs only when the migrator reports it is needed, and it receives the
		/// bootstrap data directly.
		/// </summary>
		private void RunCalendarMigration(IHost host)
		{
			using var scope = host.Services.CreateScope();
			var migrator = scope.ServiceProvider.GetRequiredService<CalendarMigrator>();
			if (migrator.CalendarMigrationRequired())
				migrator.MigrateToNewCalendar(_bootstrapData);
		}

		/// <summary>
		/// ToDictionary throws on duplicate pool Ids. Endpoints are sorted by descending pool
		/// priority, and those with no pool id or an unknown one get int.MaxValue, which puts them
		/// first. Example: pool A has priority 5 and pool B priority 1, and endpoints [b(B), none,
		/// a(A)] become [none, a, b]. OrderByDescending is stable, so endpoints with equal keys
		/// keep their order.
		/// </summary>
		private void SortEndpointsByVmrPoolPriority()
		{
			var sortOrders = appSettings.VMRPools.ToDictionary(x => x.Id, x => x.Priority);
			appSettings.endpoints = appSettings.endpoints.OrderByDescending(x => !string.IsNullOrEmpty(x.vmrPoolId) && sortOrders.TryGetValue(x.vmrPoolId, out var sortOrder) ? sortOrder : int.MaxValue).ToList();
		}
	}
}
