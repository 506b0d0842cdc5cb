using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Dapper;

namespace DorviLia.Appliance.Core.Library.Database.Diagnostics;

public class DatabaseDiagnosticsRawSqlPart : IDatabaseDiagnosticsRawSqlPart

{
  private IDbConnectionFactory _connectionFactory;

  public DatabaseDiagnosticsRawSqlPart(IDbConnectionFactory connectionFactory)
  {
    _connectionFactory = connectionFactory;
  }

  /// <summary>
  /// Each call opens and disposes its own connection, so the measured time covers getting a
  /// connection as well as the query.
  /// </summary>
  public async Task DoRoundTripLatencyCall(CancellationToken ct = default)
  {
    // Fresh DB-connection and session for every call in safe context when called from a loop.

    using IDbConnection conn = _connectionFactory.GetDbConnection();
    await conn.ExecuteAsync("SELECT 1");
  }
}
