/*
 * Hosted service that requests an application restart when the active config version in the
 * database differs from the version loaded at startup. A dedicated thread opens a PostgreSQL
 * connection, runs LISTEN on config_published, checks once, then blocks on notifications, and each
 * notification triggers a version check. On failure it polls once, waits, and reconnects until
 * StopAsync cancels the shared token and joins the thread.
 */
using Dapper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Database.Repositories;

namespace DorviLia.SMS.Library;

public class ListeningConfigChangeDetector : IHostedService
{
	private readonly ILogger<ListeningConfigChangeDetector> _logger;
	private readonly ConfigRepository _configRepository;
	private readonly RequestRestartService _restartFlagService;
	private readonly IDbConnectionFactory _dbConnectionFactory;
	private readonly WebexCommandWrapper _webexCommandWrapper;
	private readonly IHostApplicationLifetime hostApplicationLifetime;
	/// <summary>
	/// Read once from settings and never updated, so after the first detected change every later
	/// check also differs; the restart-flag guard in RunVersionCheck stops repeated requests.
	/// </summary>
	private int currentConfigVersion;
        private Thread? thread;
        private CancellationTokenSource cts;
                private static readonly TimeSpan DefaultReconnectDelay = TimeSpan.FromSeconds(10);

	public ListeningConfigChangeDetector(ILogger<ListeningConfigChangeDetector> logger, ApplicationSettings applicationSettings, ConfigRepository configRepository, RequestRestartService restartFlagService, IHostApplicationLifetime hostApplicationLifetime, IDbConnectionFactory dbConnectionFactory, WebexCommandWrapper webexCommandWrapper)
	{
		this._logger = logger;
		this._configRepository = configRepository;
		this._restartFlagService = restartFlagService;
		this._dbConnectionFactory = dbConnectionFactory;
		this._webexCommandWrapper = webexCommandWrapper;
		this.hostApplicationLifetime = hostApplicationLifetime;
		this.currentConfigVersion = applicationSettings.ConfigVersion;
		this.cts = new CancellationTokenSource();
	}
	public Task StartAsync(CancellationToken cancellationToken)
	{
		this.thread = new Thread(Connect);
		this.thread.Start();
		return Task.CompletedTask;
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		cts.Cancel();
		thread.Join();
		return Task.CompletedTask;
	}

        private void Connect()
        {
                while (!cts.IsCancellationRequested)
                {
                        try
                        {
                                using var connection = this._dbConnectionFactory.GetDbConnection().GetNpgsqlConnection();
                                // Npgsql's Keepalive=30 sends a keepalive every 30 seconds, so a
                                // dropped idle listener fails the wait and reaches the reconnect
                                // path.
                                connection.ConnectionString = connection.ConnectionString + ";Keepalive=30";
                                connection.Open();
                                connection.Notification += Notification;
                                connection.Execute("LISTEN config_published");
				// Checking right after LISTEN catches any change published while no listener was
				// connected.
				CheckForConfigChanges();
				while (!cts.IsCancellationRequested)
				{
					// Each wait ends after notifications are delivered, raising Notification on
					// this thread; cancelling the token makes Wait throw, which goes to the
					// failure handler and then ends the outer loop.
					connection.WaitAsync(cts.Token).Wait();
				}
			}
                        catch (Exception ex)
                        {
                                HandleConnectionFailure(ex);
                        }
                }
        }

        private void Notification(object sender, NpgsqlNotificationEventArgs e)
        {
        	_logger.JalviviaInformation($"Got config change notification, id {e.Payload}");
        	RunVersionCheck(null);
        }

	private bool VersionIsChanged()
	{
		return !(this._configRepository.GetActiveConfigVersion() == this.currentConfigVersion);
	}

	internal void CheckForConfigChanges()
	{
		this.RunVersionCheck(null);
	}

	internal void HandleConnectionFailure(Exception ex)
	{
		// Shutdown also arrives here; returning at once skips the fallback check and the delay.
		if (ex.InnerException is TaskCanceledException || cts.IsCancellationRequested)
		{
			return;
		}

		try
		{
			this.CheckForConfigChanges();
		}
		catch (Exception exception)
		{
			this._logger.JalviviaError(exception, "Fallback config polling failed.");
		}

		// Waits for the reconnect delay but wakes early when the token is cancelled, so StopAsync
		// is not held up.
		cts.Token.WaitHandle.WaitOne(GetReconnectDelay());
	}

	/// <summary>
	/// Virtual so that a subclass can change the wait between reconnect attempts.
	/// </summary>
	internal virtual TimeSpan GetReconnectDelay()
	{
		return DefaultReconnectDelay;
	}

	private void RunVersionCheck(object state)
	{
		// Once a restart has been requested, no further checks or token resets run.
		if (this._restartFlagService.IsRestartRequested)
		{
			return;
		}

		try
		{
			if (this.VersionIsChanged())
			{
				this._logger.JalviviaDebug("Config change detected");
				this._webexCommandWrapper.ResetAccessToken();
				this._restartFlagService.RequestRestart();
			}
		}
		catch (Exception exception)
		{
			this._logger.JalviviaError(exception);
		}
	}
}
