/*
 * Fills the CommonDialUriSearchable and EndpointDialUriSearchable columns of active gatewaycalls
 * rows outside the placeholder tenant whose EndpointDialUriSearchable is still null. Run loops in
 * rounds while a count query finds such rows. Each round reads at most 50,000 rows through Dapper
 * into CachedRow objects and washes both dial URIs in memory. It then writes them back in slices
 * of at most 25,000 rows, with one array-parameter UPDATE per slice. The loop can end because an
 * updated row no longer has a null EndpointDialUriSearchable.
 */
using Dapper;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Core.Library.Log;
using System.Data;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts.TempOldMigrationScripts;

/// <summary>
/// Migrates null values in gatewaycalls SearchableColumns
/// </summary>
public class S2103DataMigrationGatewaySearchableColumns : SimpleScriptBase
{
  private const int _maxBulkRead = 50_000;   // Number of rows to load each round from database
  private const int _maxBulkUpdate = 25_000; // Number of rows to run against database per update statement.

  // Rows to fix have EndpointDialUriSearchable as null.
  // This is a simple way to detect if the fix has been applied to the row.
  private readonly string _sqlBatchFetchRowsToFix = $@"SELECT Id, CommonDialUri, EndpointDialUri
  FROM synergyconnect.gatewaycalls
 WHERE TenantId != 'unknown-tenant-id' --Ignore fake provisioned calls that was for pure logging (=ENDREASON) for 'sip attack'/'typed wrong uri'-scenarios
   AND GatewayCallIsActive = true                       -- Delete-marked are not needed to fix
   AND EndpointDialUriSearchable is null                -- Only rows that has not been fixed yet
LIMIT [MAX_TO_FETCH]";

  /// <summary>
  /// Uses the same filter as the fetch query, so a zero count means a fetch would return nothing
  /// and Run stops.
  /// </summary>
  private readonly string _sqlCountAllToFix = $@"SELECT COUNT(1)
  FROM synergyconnect.gatewaycalls
 WHERE TenantId != 'unknown-tenant-id' --Ignore fake provisioned calls that was for pure logging (=ENDREASON) for 'sip attack'/'typed wrong uri'-scenarios
   AND GatewayCallIsActive = true                       -- Delete-marked are not needed to fix
   AND EndpointDialUriSearchable is null                -- Only rows that has not been fixed yet";

  /// <summary>
  /// unnest pairs the three array parameters up by position into rows, so the arrays must have
  /// equal length and order. CreateBulkUpdateParameters builds all three from the same list, which
  /// keeps them aligned.
  /// </summary>
  private const string _sqlBulkUpdate = @"UPDATE synergyconnect.gatewaycalls gc
   SET CommonDialUriSearchable = u.CommonDialUriSearchable,
       EndpointDialUriSearchable = u.EndpointDialUriSearchable
  FROM unnest(@Ids, @CommonDialUriSearchables, @EndpointDialUriSearchables) AS u(Id, CommonDialUriSearchable, EndpointDialUriSearchable)
 WHERE gc.Id = u.Id;";

  public S2103DataMigrationGatewaySearchableColumns(BootstrapPersistentData bsd) : base(bsd)
  {
  }

  protected override string Script { get => string.Empty; } // Not used, as Run() is overridden

  public override int Id => 2103;
  public override string Name => nameof(S2103DataMigrationGatewaySearchableColumns);

  public override bool IsRepeatable => true;

  /// <summary>
  /// Returns the number of rows sent in UPDATE statements, not a count the database reports.
  /// Example: with 120,000 rows to fix, rounds one and two each fetch 50,000 and send two slices of
  /// 25,000. Round three fetches 20,000 and sends one slice. The next count is zero, so 120,000 is
  /// returned.
  /// </summary>
  public override int? Run(IDbConnection db)
  {
    int scriptsRunInTotal = 0;

    // Microsoft suggests that we chunk up SQL operations, and using async operations is even better
    // https://learn.microsoft.com/en-us/aspnet/web-api/overview/web-api-routing-and-actions/asynchronous-operations

    int round = 0;
    while (HasMoreRowsToFix(db))
    {
      round++;
      string currentBatchSql = _sqlBatchFetchRowsToFix.Replace("[MAX_TO_FETCH]", _maxBulkRead.ToString());
      List<CachedRow> cachedRowsForProcessing = new();

      try
      {
        cachedRowsForProcessing = db.Query<CachedRow>(currentBatchSql).ToList();
      }
      catch (Exception ex)
      {
        // Each catch adds the running total and the round number to the exception before
        // rethrowing, which shows how far the migration got.
        ex.AddData_withUniqueKey("FIXED SO FAR", scriptsRunInTotal);
        ex.AddData_withUniqueKey("ROUND", round);
        ex.AddData_withUniqueKey("CONTEXT", "Failed when trying to fetch data for rows to fix.");
        ex.AddData_withUniqueKey("FAILING-SQL", currentBatchSql);
        throw;
      }


      while (cachedRowsForProcessing.Count > 0)
      {
        List<CachedRow> items;
        object parameters;
        try
        {
          // Always takes from the front of the list; the RemoveRange below drops exactly these
          // rows, so the next slice starts where this one ended.
          items = cachedRowsForProcessing.Take(_maxBulkUpdate).ToList();
          parameters = CreateBulkUpdateParameters(items);
        }
        catch (Exception ex)
        {
          ex.AddData_withUniqueKey("FIXED SO FAR", scriptsRunInTotal);
          ex.AddData_withUniqueKey("ROUND", round);
          ex.AddData_withUniqueKey("FAILING-SQL", _maxBulkUpdate);
          throw;
        }

        try
        {
          db.Execute(_sqlBulkUpdate, parameters);
        }
        catch (Exception ex)
        {
          ex.AddData_withUniqueKey("FIXED SO FAR", scriptsRunInTotal);
          ex.AddData_withUniqueKey("ROUND", round);
          ex.AddData_withUniqueKey("FAILING-SQL", _sqlBulkUpdate);
          throw;
        }

        cachedRowsForProcessing.RemoveRange(0, items.Count);
        scriptsRunInTotal += items.Count;
      }
    }

    return scriptsRunInTotal;
  }

  private bool HasMoreRowsToFix(IDbConnection db)
  {
    int CountAllToFix = db.QuerySingleOrDefault<int>(_sqlCountAllToFix);
    if (CountAllToFix > 0)
    {
      return true;
    }

    return false;
  }
  /// <summary>
  /// A null from washing, or a null URI passed through by MinimumSqlSafety, becomes an empty
  /// string. Writing '' rather than null moves the row out of the "EndpointDialUriSearchable is
  /// null" filter, so it is not fetched again.
  /// </summary>
  private object CreateBulkUpdateParameters(List<CachedRow> items)
  {
    return new
    {
      Ids = items.Select(item => item.Id).ToArray(),
      CommonDialUriSearchables = items.Select(item => MinimumSqlSafety(UriHelper.WashForConnectSearchableSipuri(item.CommonDialUri)) ?? string.Empty).ToArray(),
      EndpointDialUriSearchables = items.Select(item => MinimumSqlSafety(UriHelper.WashForConnectSearchableSipuri(item.EndpointDialUri)) ?? string.Empty).ToArray()
    };
  }

  /// <summary>
  /// Strips single and double quotes. Null and empty input come back unchanged, so null reaches the
  /// ?? fallback.
  /// </summary>
  private string MinimumSqlSafety(string value)
  {
    if (string.IsNullOrEmpty(value))
    {
      return value;
    }

    return value.Replace("'", "").Replace("\"", "");
  }

  /// <summary>
  /// Dapper fills these properties by matching the column names of the fetch query.
  /// </summary>
  internal class CachedRow
  {
    public string Id { get; init; }
    public string CommonDialUri { get; init; }
    public string EndpointDialUri { get; init; }
  }
}
