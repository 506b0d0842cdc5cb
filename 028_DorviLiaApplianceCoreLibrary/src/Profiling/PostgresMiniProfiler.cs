/*
 * Records MiniProfiler sessions and stores them in PostgreSQL. The constructor builds a connection
 * string from the bootstrap data, creates the PostgreSqlStorage, and creates the profiler tables
 * when the miniprofilers table is missing. Start must run before Step, StepIf or EmptyStep, since
 * they use the session it creates. Stop ends the session and clears it, so GetProfiler returns
 * null until the next Start. ClearOldData opens its own connection and works whether or not a
 * session is active.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;
using StackExchange.Profiling;
using StackExchange.Profiling.Helpers;
using StackExchange.Profiling.Internal;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Profiling
{
  public class PostgresMiniProfiler : IMiniProfiler
  {
    /// <summary>
    /// Holds the session from the latest Start; it is null before Start and after Stop.
    /// </summary>
    private MiniProfiler _profiler;
    private Database.Bootstrap.BootstrapPersistentData _bootstrapData;
    private StackExchange.Profiling.Storage.PostgreSqlStorage postgresStorage;
    private readonly ILogger<PostgresMiniProfiler> _logger;

    public PostgresMiniProfiler(Database.Bootstrap.BootstrapPersistentData bootstrapData, ILogger<PostgresMiniProfiler> logger)
    {
      _bootstrapData = bootstrapData;
      _logger = logger;

      // Built from the same bootstrap values as ClearOldData, so storage and cleanup reach the
      // same database.
      var connectionString = Database.SQLConnectionString.Create(
          _bootstrapData.DatabaseHostname,
          username: _bootstrapData.DatabaseMain.DatabaseUsername,
          password: _bootstrapData.DatabaseMain.DatabasePasswordDecrypted,
          dbname: _bootstrapData.DatabaseMain.DatabaseName,
          isssl: _bootstrapData.DatabaseTLS,
          "JoinPostgresMiniProfiler"
      );

      postgresStorage = new StackExchange.Profiling.Storage.PostgreSqlStorage(connectionString);


      //Create the tables, this is idempotent
      using (var conn = new Npgsql.NpgsqlConnection(connectionString))
      {
        //Only create tables if it doesn't exist yet
        var tableExist = conn.ExecuteScalar<bool>("SELECT EXISTS(SELECT relname FROM pg_class WHERE relname = 'miniprofilers');");
        // Only the miniprofilers table is checked; if it exists, none of the creation scripts run.
        if (tableExist == false)
        {
          foreach (var tableCreationScript in postgresStorage.TableCreationScripts)
            conn.Execute(tableCreationScript);
        }
      }
    }

    public void Start(string name, TimeSpan? elapsedTime)
    {
      Func<IStopwatch> stopwatchProvider = StopwatchWrapper.StartNew;

      if (elapsedTime != null)
      {
        // With an elapsed time, timings start from that offset; for example, 2 seconds makes the
        // root timing report 2 s plus the real time that follows.
        stopwatchProvider = () => TardisStopwatch.StartNew(elapsedTime.Value);
      }

      // Each call builds a fresh options object and replaces _profiler with the new session.
      _profiler = MiniProfiler.Configure(new MiniProfilerOptions()
      {
        Storage = postgresStorage,
        TrackConnectionOpenClose = false, //Always false when using postgres, because it yells about 3 rows affected, which it shouldn't due to id
        StopwatchProvider = stopwatchProvider
      })
      .StartProfiler(name);
    }

    public IDisposable Step(string step) => _profiler.Step(step);
    /// <summary>
    /// MiniProfiler keeps this step only if it lasts at least minSaveMs milliseconds.
    /// </summary>
    public IDisposable StepIf(string step, decimal minSaveMs) => _profiler.StepIf(step, minSaveMs);

    public void EmptyStep(string step)
    {
      // Records a step of almost zero duration that marks a point in the timeline.
      using (_profiler.Step(step))
      {
      }
    }

    public void Stop()
    {
      // The null-conditional call lets Stop run before Start, or twice in a row, without error.
      _profiler?.Stop();

      _profiler = null;
    }

    public void ClearOldData(int days)
    {
      //Clear all old data
      var connectionString = SQLConnectionString.Create(
          _bootstrapData.DatabaseHostname,
          username: _bootstrapData.DatabaseMain.DatabaseUsername,
          password: _bootstrapData.DatabaseMain.DatabasePasswordDecrypted,
          dbname: _bootstrapData.DatabaseMain.DatabaseName,
          isssl: _bootstrapData.DatabaseTLS,
          "JoinPostgresMiniProfiler"
      );

      try
      {
        using (var conn = new NpgsqlConnection(connectionString))
        {
          // Timings that belong to old sessions are deleted first, then the sessions themselves;
          // for example, days = 30 becomes INTERVAL '30 days'.
          conn.Execute($@"
            DELETE FROM public.miniprofilertimings timings 
              USING public.miniprofilers mp 
              WHERE mp.id = timings.miniprofilerid  
              AND mp.started < NOW() - INTERVAL '{days} days'; 
            DELETE FROM public.miniprofilers where started < now() - INTERVAL '{days} days';
          ");
        }
      }
      catch (Exception ex)
      {
        // Database errors during cleanup are logged and not rethrown to the caller.
        _logger.JalviviaError("Could not clear old MiniProfiler data. " + ex.Message);
      }
    } //End of method ClearOldData

    /// <summary>
    /// Returns null when no session is active; ProfiledBootstrapDbConnectionFactory then falls back
    /// to MiniProfiler.Current.
    /// </summary>
    public MiniProfiler GetProfiler()
    {
      return _profiler;
    }
  }
}
