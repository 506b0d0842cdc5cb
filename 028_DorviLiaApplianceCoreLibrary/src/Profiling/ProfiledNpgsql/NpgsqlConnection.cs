/*
 * Wraps any DbConnection in MiniProfiler's ProfiledDbConnection so its commands report to the
 * given profiler.
 */
using System.Data.Common;
using StackExchange.Profiling.Data;


namespace DorviLia.Appliance.Core.Library.Profiling.ProfiledNpgsql
{
  public class NpgsqlConnection : ProfiledDbConnection
  {
    public NpgsqlConnection(DbConnection connection, IDbProfiler profiler) : base(connection, profiler)
    {
    }
  }
}
