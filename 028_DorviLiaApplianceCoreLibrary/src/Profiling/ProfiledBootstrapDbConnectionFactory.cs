using System.Data;
using System.Diagnostics;
using Npgsql;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Profiling.ProfiledNpgsql;
using StackExchange.Profiling;
using DorviLia.Core.Library;

namespace DorviLia.Appliance.Core.Library.Profiling
{
  /// <summary>
  /// Hands out unopened connections wrapped for profiling. The caller opens and disposes them.
  /// </summary>
  public class ProfiledBootstrapDbConnectionFactory : IDbConnectionFactory
  {
    private string _connectionString;
    private readonly IMiniProfiler _profiler;
    private readonly BootstrapPersistentData _bootstrapData;
    /// <summary>
    /// Read once per process and shared by every instance.
    /// </summary>
    static string _serviceName = Process.GetCurrentProcess().ProcessName;

    public ProfiledBootstrapDbConnectionFactory(IMiniProfiler profiler, BootstrapPersistentData bootstrapData, DatabasetypeEnum dbType = DatabasetypeEnum.MainApplicationDB)
    {
      _connectionString = SQLConnectionString.CreateNew(bootstrapData, _serviceName, dbType);

      _profiler = profiler;
      _bootstrapData = bootstrapData;
    }

    public IDbConnection GetDbConnection()
    {
      //Seems if miniprofiler dont exist, it will have issues in HttpContext accounting and randomly close down, so we depend on a static profiler if none is present
      return new ProfiledNpgsql.NpgsqlConnection(new Npgsql.NpgsqlConnection(_connectionString), _profiler.GetProfiler() ?? MiniProfiler.Current);
    }
  }
}
