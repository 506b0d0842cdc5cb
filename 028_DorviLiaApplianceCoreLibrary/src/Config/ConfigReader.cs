using System.Collections.Concurrent;
using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;
using Polly;
using System.Runtime.CompilerServices;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;


namespace DorviLia.Appliance.Core.Library.Config;

/// <summary>
///     Class that reads database for config set (from the SynergyConfig module),
///     and notify subscribed channels if something has change.
///     
///     The config settings are only the current one in the first iteration.
///     
///     Implementation notes for perf:
///       - The connection string is built ONCE in the constructor, because the
///         inputs don't change for the lifetime of this reader.
///       - CheckForNewConfigSet retries up to 5 times via Polly, waiting 2s
///         between attempts.
///       - Reconnect delay after a connection failure is cancellation-aware.
/// </summary>
public class ConfigReader (
  BootstrapPersistentData con,
  ILogger<ConfigReader> logger) : IConfigReader
{
    private readonly ILogger<ConfigReader> _logger = logger;
    /// <summary>
    /// Built once because the inputs stay the same for the lifetime of the reader. GetDbConnection
    /// hands out a new, unopened connection on every call, and the caller must dispose it.
    /// </summary>
    private readonly string _connectionString = SQLConnectionString.CreateNew(
        con,
        "ConfigReader",
        DatabasetypeEnum.MainApplicationDB);
    private readonly CancellationTokenSource _cts = new();
    
    private readonly List<IConfigChangeHandler> _configChangeHandlers = [];
    /// <summary>
    /// Handlers that have had at least one successful Changed call. Start uses this set to catch up
    /// handlers that were registered after the first notification.
    /// </summary>
    private readonly HashSet<IConfigChangeHandler> _notifiedHandlers = [];
    /// <summary>
    /// Snapshot that incoming rows are diffed against. It is replaced only when every handler
    /// accepted the change.
    /// </summary>
    private List<ConfigurationSetting> _currentConfigurations = [];
    private BootstrapPersistentData _bootstrapData = con;
    private Thread? _thread;
    private static readonly TimeSpan DefaultReconnectDelay = TimeSpan.FromSeconds(10);
    private readonly Lock _startLock = new();

    /// <summary>
    /// Zero means no set has been applied yet. The skip check in CheckForNewConfigSet ignores zero,
    /// so the first read always runs the diff.
    /// </summary>
    public int CurrentConfigurationSetId { get; private set; } = 0;
    /// <summary>
    /// Last set id accepted from a notification. A repeated notification for the same id is dropped
    /// while it is still being applied.
    /// </summary>
    private int LastNotifiedConfigurationSetId = 0;

    // -----------------------------------------------------------------------
    // Public API
    // -----------------------------------------------------------------------

    public void AddChangeHandler(IConfigChangeHandler changeHandler)
    {
        // The Contains check keeps handlers unique, so each handler is called once per change.
        if (!_configChangeHandlers.Contains(changeHandler))
            _configChangeHandlers.Add(changeHandler);
    }

    public void RemoveChangeHandler(IConfigChangeHandler changeHandler)
    {
        if (_configChangeHandlers.Contains(changeHandler))
            _configChangeHandlers.Remove(changeHandler);
    }

    public IDbConnection GetDbConnection() => new NpgsqlConnection(_connectionString);

    /// <summary>
    /// Start the background subscription thread. Call once after all
    /// change handlers have been registered.
    /// </summary>
    public void Start()
    {
        // The lock stops two concurrent Start calls from creating two listener threads.
        using (_startLock.EnterScope())
        {
            if (_thread == null)
            {
                _thread = new Thread(SetUpConfigSetSubscription);
                // The initial read runs on the caller's thread before the listener starts. Start
                // therefore blocks until the first config is delivered, and throws if no handler
                // is registered or if every retry fails.
                CheckForNewConfigSet();
                _thread.Start();
                return;
            }

            // A later Start call does not reread the database. It only notifies handlers added
            // since the last call.
            NotifyNewHandlers();
        }
    }

    /// <summary>
    /// Phase 2: notify handlers that were registered after the initial notification.
    /// Called by Start() when the thread is already alive.
    /// </summary>
    private void NotifyNewHandlers()
    {
        // If nothing has been read yet, late handlers are not called here. They are called on the
        // next change instead.
        if (LastReadConfig == null)
            return;

        List<IConfigChangeHandler> newHandlers = _configChangeHandlers
            .Where(h => !_notifiedHandlers.Contains(h))
            .ToList();
        if (newHandlers.Count == 0)
            return;

        // A late handler has seen no config, so every config id in the last read is passed to it
        // as changed.
        List<ConfigIds> configIds = LastReadConfig.ConfigurationSettings
            .Select(c => (ConfigIds)c.ConfigId)
            .Distinct()
            .ToList();

        foreach (IConfigChangeHandler handler in newHandlers)
        {
            try
            {
                handler.Changed(LastReadConfig, configIds);
                // A handler is marked as notified only when its call succeeds, so a failing
                // handler is retried on the next Start.
                _notifiedHandlers.Add(handler);
            }
            catch (Exception e)
            {
                _logger.JalviviaError(e, $"Handler '{handler}' failed during late notification: {e.Message}");
            }
        }
    }

    public void Stop()
    {
        // Cancelling first wakes the WaitAsync call in the listener loop, so Join can return.
        _cts.Cancel();
        if (_thread != null && _thread.IsAlive)
            _thread.Join();
    }

    /// <summary>
    /// Checks that the config database is present/ready.
    /// </summary>
    public bool IsDatabaseReady(bool swallowErrors = true)
    {
        try
        {
            using IDbConnection dbConnection = GetDbConnection();
            const string tableCheckSql =
                "SELECT EXISTS(SELECT * FROM information_schema.tables WHERE table_schema = 'synergyconfig' AND table_name = 'config');";

            // The scalar is a boolean whose ToString is "True" or "False". Any other text fails
            // the parse and leaves the flag false.
            bool.TryParse(dbConnection.ExecuteScalar(tableCheckSql).ToString(), out bool readyFlag);
            _logger.JalviviaDebug($"IsDatabaseReady - istablefound {readyFlag}");
            return readyFlag;
        }
        catch (Exception e)
        {
            if (!swallowErrors)
                throw;
            _logger.JalviviaDebug($"IsDatabaseReady. This error can probably be ingnored {e}");
            return false;
        }
    }

    // -----------------------------------------------------------------------
    // Background subscription thread
    // -----------------------------------------------------------------------

    private void SetUpConfigSetSubscription()
    {
        // Each pass opens a fresh connection. A failure falls through to HandleConnectionFailure
        // and then reconnects.
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                using NpgsqlConnection npgsqlConnection = (NpgsqlConnection)GetDbConnection();
                // Keepalive=30 makes Npgsql probe the idle connection every 30 seconds, so a
                // dropped link raises an error instead of waiting forever.
                npgsqlConnection.ConnectionString += ";Keepalive=30";
                npgsqlConnection.Open();

                // The handler is attached before LISTEN so that no notification arrives without a
                // handler.
                npgsqlConnection.Notification += Notification;

                // "LISTEN" will inform the connection who are listening, and we can use Notify-event to notify
                _ = npgsqlConnection.Execute("LISTEN config_published");
                while (!_cts.IsCancellationRequested)
                {
                    // Wait() blocks this dedicated thread until a notification has been
                    // dispatched. On cancellation it throws an AggregateException, which the catch
                    // passes to HandleConnectionFailure.
                    npgsqlConnection.WaitAsync(_cts.Token).Wait();
                }
            }
            catch (Exception e)
            {
                HandleConnectionFailure(e);
            }
        }
    }

    /// <summary>
    /// Decides how to react when the database connection drops. If it was a
    /// cancellation, do nothing (we are shutting down). Otherwise fall back to
    /// polling so in-flight config changes are not missed while the reconnect
    /// is pending, then wait briefly.
    /// </summary>
    internal void HandleConnectionFailure(Exception ex)
    {
        // The cancellation is checked on InnerException because Wait() wraps it in an
        // AggregateException.
        if (ex.InnerException is TaskCanceledException || _cts.IsCancellationRequested)
            return;

        try
        {
            // CheckForNewConfigSet throws when there are no handlers, so the poll is skipped in
            // that case.
            if (_configChangeHandlers.Count > 0)
                CheckForNewConfigSet();
        }
        catch (Exception exception)
        {
            _logger.JalviviaError(exception, "Fallback config polling failed with '" + exception.Message + "'");
        }

        // WaitOne on the token's handle returns early when Stop cancels, so shutdown is not held
        // up by the reconnect delay.
        _ = _cts.Token.WaitHandle.WaitOne(GetReconnectDelay());
    }


    /// <summary>
    /// Delay between a connection failure and the next iteration of the
    /// subscription loop. Virtual so tests can return TimeSpan.Zero and
    /// observe the result of HandleConnectionFailure quickly.
    /// </summary>
    internal virtual TimeSpan GetReconnectDelay() => DefaultReconnectDelay;

    // -----------------------------------------------------------------------
    // DB reads
    // -----------------------------------------------------------------------

    private void Notification(object sender, NpgsqlNotificationEventArgs e)
    {
        try
        {
            int? notifiedConfigurationSetId = null;
            // Only the id bookkeeping is serialised here. CheckForNewConfigSet runs outside the
            // lock.
            lock (NotificationLock)
            {
                // The payload is the published configuration set id. Text that is not numeric
                // throws, and the catch below logs it.
                notifiedConfigurationSetId = Convert.ToInt32(e.Payload);
                if (CurrentConfigurationSetId == notifiedConfigurationSetId)
                {
                    _logger.JalviviaInformation($"Got config change notification for configurationId '{notifiedConfigurationSetId}'. Was already applied, will ignore this notification.");
                    return;
                }

                if (notifiedConfigurationSetId == LastNotifiedConfigurationSetId)
                {
                    LastNotifiedConfigurationSetId = notifiedConfigurationSetId.Value;
                    _logger.JalviviaDebug($"Got config change notification for configurationId '{notifiedConfigurationSetId}', is already being processed, will ignore this notification.");
                    return;
                }

                LastNotifiedConfigurationSetId = notifiedConfigurationSetId.Value;
                _logger.JalviviaInformation($"Got a new config change notification for configurationId '{notifiedConfigurationSetId}'. Will process it.");
            }
            CheckForNewConfigSet();
        }
        catch (Exception exception)
        {
            _logger.JalviviaError(exception, "Config change notification error");
        }
    }
    private object NotificationLock = new Object();

    /// <summary>
    /// Reads the current config set (the most recent published configuration set)
    /// plus every other key's default value merged in.
    /// </summary>
    internal List<ConfigurationSetting> GetConfig()
    {
        using NpgsqlConnection connection = (NpgsqlConnection)GetDbConnection();
        // In the SQL, '""' is a two-character JSON empty string. A stored value of "" therefore
        // falls back to defaultvalue: stored "" with default 5 yields 5. Keys with no published
        // row also get their default.
        return connection.Query<ConfigurationSetting>(
          @"SELECT c.configid, c.label,
                    COALESCE(NULLIF(configset.value::text, '""""'), defaultvalue::text) AS value,
                    p.applicationid, configset.configurationsetid

	                FROM synergyconfig.config c
	                LEFT JOIN
	                (
	                SELECT configid, value, s.configurationsetid FROM
	                synergyconfig.configurationsetdata d
	                LEFT JOIN synergyconfig.configurationset s ON s.configurationsetid = d.configurationsetid
	                WHERE published = true
	                ) AS configset
	                ON configset.configid = c.configid

	                LEFT JOIN synergyconfig.configsection cs ON cs.configsectionid = c.configsectionid
	                LEFT JOIN synergyconfig.page p ON p.pageid = cs.pageid
                    order by c.configid
                    ").ToList();
    }

    /// <summary>
    /// Used by services to read config directly instead of via the background
    /// subscription thread. Performs a single DB read.
    /// </summary>
    public ChangedConfigurationSet GetConfigDirect()
    {
        ChangedConfigurationSet set = new ChangedConfigurationSet();
        List<ConfigurationSetting> config = GetConfig();
        if (config.Count == 0)
        {
            _logger.JalviviaWarning("No config set found, problem with database or nothing saved yet.");
            set.ConfigurationSetId = -1;
            return set;
        }

        // The set id is taken from the first row. An empty result returns -1 instead.
        set.ConfigurationSetId = config.First().ConfigurationSetId;
        set.ConfigurationSettings = config;
        set.ChangedApplications = config
          .Select(c => c.ApplicationId)
          .Distinct()
          .ToList();
        // Direct reads also update LastReadConfig, which late handler notification uses.
        LastReadConfig = set;
        return set;
    }

    public ChangedConfigurationSet? LastReadConfig { get; private set; }

    /// <summary>
    /// The process can't move forwards without having the initial config, so
    /// retries the DB read up to 5 times, 2s apart, to allow the database time
    /// to become available. Still throws after the budget is exhausted.
    /// </summary>
    public void CheckForNewConfigSet()
    {
        if (_configChangeHandlers.Count == 0)
            throw new Exception("Config Reader - no change handler");

        // Polly makes one attempt plus 5 retries, 2 seconds apart, so about 10 seconds of waiting
        // before the last error is thrown. Cancelling _cts stops further retries.
        List<ConfigurationSetting> config = Policy
            .Handle<Exception>()
            .WaitAndRetry(5, _ => TimeSpan.FromSeconds(2), (ex, _) =>
              {
                  _logger.JalviviaError(ex, "Failed to get new config, waiting to retry. " + ex.Message);
              })
            .Execute(_ => GetConfig(), _cts.Token);
        if (config == null || config.Count == 0)
        {
            _logger.JalviviaWarning("No config set found, problem with database or nothing saved yet.");
            return;
        }

        int incomingConfigurationSetId = config.FirstOrDefault().ConfigurationSetId;

        // Already up to date, skip the diff loop entirely.
        if (incomingConfigurationSetId == CurrentConfigurationSetId && incomingConfigurationSetId != 0)
        {
            LastReadConfig = new ChangedConfigurationSet
            {
                ConfigurationSetId = CurrentConfigurationSetId,
                ChangedApplications = [],
                ConfigurationSettings = config
            };
            return;
        }

        List<ConfigIds> changedConfigIds = [];
        List<ApplicationTypes> changedApplications = [];

        foreach (ConfigurationSetting cs in config)
        {
            // A key counts as changed if there is no snapshot, it is new, or its value differs.
            // Keys that disappear are not reported. Example: old {1:"a",2:"b"} and new
            // {1:"a",2:"c",3:"x"} give changed ids [2,3].
            if (_currentConfigurations.Count == 0
                || !_currentConfigurations.Any(c => c.ConfigId == cs.ConfigId)
                || _currentConfigurations.Any(c => c.ConfigId == cs.ConfigId && c.Value != cs.Value))
            {
                changedConfigIds.Add((ConfigIds)cs.ConfigId);
                if (!changedApplications.Contains(cs.ApplicationId))
                    changedApplications.Add(cs.ApplicationId);
            }
        }

        bool allOk = true;
        if (changedConfigIds.Count > 0)
        {
            ChangedConfigurationSet setObj = new ChangedConfigurationSet
            {
                ConfigurationSetId = incomingConfigurationSetId,
                ChangedApplications = changedApplications,
                ConfigurationSettings = config
            };
            LastReadConfig = setObj;
            foreach (IConfigChangeHandler handler in _configChangeHandlers)
            {
                try
                {
                    bool ok = handler.Changed(setObj, changedConfigIds);
                    // A handler is marked as notified even when it returns false.
                    _notifiedHandlers.Add(handler);
                    if (!ok)
                        allOk = false;
                }
                catch (Exception e)
                {
                    allOk = false;
                    e.AddData_withUniqueKey("Type of confighandler", handler.GetType().ToString());
                    _logger.JalviviaError(e, $"Configchange handler '{handler}' failed with '{e.Message}' when it got notified about the new configurationset '{incomingConfigurationSetId}'. Was {changedConfigIds.Count()} changed IDs.");
                }
            }
        }
        else
        {
            _logger.JalviviaInformation("Since the configuration set contained zero changes, will not raise events further out.");
        }

        // If any handler failed or returned false, the snapshot and id stay as they were. The next
        // check then diffs again and notifies every handler, including those that succeeded.
        if(allOk)
        {
            _currentConfigurations = config;
            CurrentConfigurationSetId = incomingConfigurationSetId;
        }
    }
    
    /// <summary>
    /// Returns all config variables in the current config set (with config value from the config set).
    /// </summary>
    /// <returns></returns>
    public List<ConfigurationSetting> GetCurrentConfigsetForLogBundling()
    {
        using NpgsqlConnection connection = (NpgsqlConnection)GetDbConnection();
        // Only published rows are returned, with no default values merged in, unlike GetConfig.
        string sql = @"SELECT d.configurationsetid, configid, value, lastupdated FROM
                         synergyconfig.configurationsetdata d
                         JOIN synergyconfig.configurationset s ON s.configurationsetid = d.configurationsetid
                         WHERE published = true";
        return connection.Query<ConfigurationSetting>(sql).ToList();
    }
}
