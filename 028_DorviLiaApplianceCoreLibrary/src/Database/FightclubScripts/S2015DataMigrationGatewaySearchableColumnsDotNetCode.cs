/*
 * Fills the searchable dial-URI columns of active gatewaycalls rows, computing the values in .NET
 * rather than in SQL. Run counts the rows still missing EndpointDialUriSearchable, fetches up to
 * 50000 of them, and writes them back in chunks of 25000, with each chunk sent as one batch of
 * per-row UPDATE statements. Every update sets EndpointDialUriSearchable, so the count falls each
 * round until the outer loop stops. A failure gets the round and the running total attached before
 * it is rethrown. Script holds only a note, because Run does the work.
 */
using Dapper;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Core.Library.Log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace DorviLia.Appliance.Core.Library.Database.FightclubScripts
{
    public class S2015DataMigrationGatewaySearchableColumnsDotNetCode : SimpleScriptBase, IDbSqlScript
    {
        /// <summary>
        /// Rows fetched per round and rows per UPDATE batch. With 60000 rows to fix, round one
        /// fetches 50000 and sends two batches of 25000, round two fetches the last 10000 as one
        /// batch, and Run returns 60000.
        /// </summary>
        private const int _maxBulkRead =  50000;
        private const int _maxBulkUpdate = 25000;

        /// <summary>
        /// Uses the same filter as the count query. The IS NULL test lets each round pick up only
        /// rows not yet written, and Run replaces the LIMIT placeholder with the read size.
        /// </summary>
        private readonly string _sqlBatchFetchRowsToFix = @"SELECT Id, CommonDialUri, EndpointDialUri
  FROM synergyconnect.gatewaycalls
 WHERE TenantId != 'unknown-tenant-id' --Ignore fake provisioned calls that was for pure logging (=ENDREASON) for 'sip attack'/'typed wrong uri'-scenarios
   AND GatewayCallIsActive = true                       -- Delete-marked are not needed to fix
   AND EndpointDialUriSearchable is null                -- Only rows that has not been fixed yet
LIMIT [MAX_TO_FETCH]";

        private readonly string _sqlCountAllToFix = @"SELECT COUNT(1)
  FROM synergyconnect.gatewaycalls
 WHERE TenantId != 'unknown-tenant-id' --Ignore fake provisioned calls that was for pure logging (=ENDREASON) for 'sip attack'/'typed wrong uri'-scenarios
   AND GatewayCallIsActive = true                       -- Delete-marked are not needed to fix
   AND EndpointDialUriSearchable is null                -- Only rows that has not been fixed yet";

        public S2015DataMigrationGatewaySearchableColumnsDotNetCode(BootstrapPersistentData bsd) : base(bsd)
        {
        }

        protected override string Script =>
@"-- NOTE!
-- This migration can not be run manually against the database as a single SQL, since it consist of dotnet code looping some SQLs.
-- To run it, you need run the migrations in the standard DorviLia way.";

        public string SqlScript => Script;

        public override int Id => 2015;

        public override string Name => nameof(S2015DataMigrationGatewaySearchableColumnsDotNetCode);

        public override bool IsRepeatable => true;

        public override int? Run(IDbConnection db)
        {
            int fixedSoFar = 0;
            int round = 0;

            // The count runs again before every round, so a rerun of this repeatable script
            // resumes with whatever rows are still unfixed, or returns 0 if there are none.
            while (HasMoreRowsToFix(db))
            {
                round++;

                var sqlFetch = _sqlBatchFetchRowsToFix.Replace("[MAX_TO_FETCH]", _maxBulkRead.ToString());
                var rowsToFix = new List<CachedRow>();

                try
                {
                    rowsToFix = db.Query<CachedRow>(sqlFetch).ToList();
                }
                catch (Exception ex)
                {
                    ex.AddData_withUniqueKey("FIXED SO FAR", fixedSoFar);
                    ex.AddData_withUniqueKey("ROUND", round);
                    ex.AddData_withUniqueKey("CONTEXT", "Failed when trying to fetch data for rows to fix.");
                    ex.AddData_withUniqueKey("FAILING-SQL", sqlFetch);
                    throw;
                }

                while (rowsToFix.Count > 0)
                {
                    List<CachedRow> chunk;
                    string sqlBulk;

                    try
                    {
                        chunk = rowsToFix.Take(_maxBulkUpdate).ToList();
                        sqlBulk = CreateBulkUpdateSql(chunk);
                    }
                    catch (Exception ex)
                    {
                        ex.AddData_withUniqueKey("FIXED SO FAR", fixedSoFar);
                        ex.AddData_withUniqueKey("ROUND", round);
                        ex.AddData_withUniqueKey("FAILING-SQL", _maxBulkUpdate);
                        throw;
                    }

                    try
                    {
                        db.Execute(sqlBulk);
                    }
                    catch (Exception ex)
                    {
                        ex.AddData_withUniqueKey("FIXED SO FAR", fixedSoFar);
                        ex.AddData_withUniqueKey("ROUND", round);
                        ex.AddData_withUniqueKey("FAILING-SQL", sqlBulk);
                        throw;
                    }

                    // Take reads from the front of the list, so removing the same count from the
                    // front points the next Take at the unprocessed rows.
                    rowsToFix.RemoveRange(0, chunk.Count);
                    fixedSoFar += chunk.Count;
                }
            }

            return fixedSoFar;
        }

        private bool HasMoreRowsToFix(IDbConnection db)
        {
            var count = db.QuerySingleOrDefault<int>(_sqlCountAllToFix);
            if (count > 0)
                return true;
            return false;
        }

        /// <summary>
        /// Builds one UPDATE per row, each ending in a semicolon and a newline, so the whole chunk
        /// goes to the database in a single Execute. Each value is written as a quoted literal
        /// after MinimumSqlSafety strips its quotes.
        /// </summary>
        private string CreateBulkUpdateSql(List<CachedRow> items)
        {
            var sb = new StringBuilder();
            foreach (var item in items)
            {
                sb.Append("UPDATE synergyconnect.gatewaycalls SET CommonDialUriSearchable='");
                var commonDialUriSearchable = MinimumSqlSafety(UriHelper.WashForConnectSearchableSipuri(item.CommonDialUri));
                sb.Append(commonDialUriSearchable);
                sb.Append("', EndpointDialUriSearchable='");
                // A null washed value is appended as nothing, which leaves '' between the quotes,
                // so the row still drops out of the EndpointDialUriSearchable IS NULL filter.
                var endpointDialUriSearchable = MinimumSqlSafety(UriHelper.WashForConnectSearchableSipuri(item.EndpointDialUri));
                sb.Append(endpointDialUriSearchable);
                sb.Append("' WHERE Id='");
                sb.Append(MinimumSqlSafety(item.Id));
                sb.Append("';");
                sb.Append(Environment.NewLine);
            }

            var sql = sb.ToString();
            return sql;
        }

        /// <summary>
        /// Removes every single and double quote, so O'Neil becomes ONeil. Null and empty strings
        /// are returned unchanged.
        /// </summary>
        private string MinimumSqlSafety(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            var sqlSafe = value
                .Replace("'", "")
                .Replace("\"", "");

            return sqlSafe;
        }

        /// <summary>
        /// Dapper fills these properties by name from the Id, CommonDialUri and EndpointDialUri
        /// columns of the fetch query.
        /// </summary>
        internal class CachedRow
        {
            public string Id { get; init; }
            public string CommonDialUri { get; init; }
            public string EndpointDialUri { get; init; }
        }
    }
}
