/*
 * Writes call detail records for gateway calls into synergyreports.connectcdrs and reads them back
 * as pages, as counts and as latest timestamps. Reads accept an optional PostgreSqlFilter:
 * GetWhereClause turns its condition into a WHERE part, and its parameters are bound along with
 * any paging values. Every method opens and disposes its own connection from the injected factory.
 * Timestamps that are read back are marked as UTC before they are returned.
 */
using Dapper;
using DorviLia.Core.Models;

namespace DorviLia.Appliance.Core.Library.Database
{
    public class ReportsCdrRepository
    {
        private readonly IDbConnectionFactory _dbConnectionFactory;
        /// <summary>
        /// ON CONFLICT DO NOTHING skips any record whose Id is already stored, so sending a batch
        /// again neither fails nor duplicates rows.
        /// </summary>
        private const string _sqlInsertCdr =
            """
             INSERT INTO synergyreports.connectcdrs
                        (Id, TenantId, GatewayCallId, CreatedAt_utc, ModifiedAt_utc, Caller,
                         DialedUri, DialedUriRaw, MeetingTypeIdentifier, MeetingURL, MeetingId,
                         MeetingPassword, SessionId, InitiatedAt, ActualStartAt, ActualEndAt, EndReason,
                         Mediahostname, EndpointDisplayName, UsedCommonDialUri, CallDetails,
                         DualScreen, ConnectGo)
                 VALUES (@Id, @TenantId, @GatewayCallId, @CreatedAt_utc, @ModifiedAt_utc, @Caller,
                         @DialedUri, @DialedUriRaw, @MeetingTypeIdentifier, @MeetingURL, @MeetingId,
                         @MeetingPassword, @SessionId, @InitiatedAt, @ActualStartAt, @ActualEndAt, @EndReason,
                         @Mediahostname, @EndpointDisplayName, @UsedCommonDialUri, @CallDetails,
                         @DualScreen, @ConnectGo)
            ON CONFLICT (Id) DO NOTHING;
            """;

        public ReportsCdrRepository(IDbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        public void AddCDRs(List<GatewayCallActivityCdrModel> cdrs)
        {
            if (cdrs == null || cdrs.Count == 0) return;

            using (var db = _dbConnectionFactory.GetDbConnection())
            {
                // Dapper runs the statement once for each element of the list, binding that
                // record's properties.
                db.Execute(_sqlInsertCdr, cdrs);
            }
        }

        public async Task<IEnumerable<GatewayCallActivityCdrModel>> GetCdrs(int limit = 50, int skip = 0,
            PostgreSqlFilter? filter = null)
        {
            using var db = _dbConnectionFactory.GetDbConnection();
            // Starts from the filter's parameters, or from none, and adds limit and skip. Example:
            // limit 50 with skip 100 returns the 101st to 150th rows, ordered from the most
            // recently modified.
            DynamicParameters parameters = new(filter?.Parameters);
            parameters.Add("limit", limit);
            parameters.Add("skip", skip);
            var whereClause = GetWhereClause(filter);
            var sql = $"SELECT * FROM synergyreports.connectcdrs{whereClause} ORDER BY modifiedat_utc DESC LIMIT @limit OFFSET @skip";
            var result = await db.QueryAsync<GatewayCallActivityCdrModel>(sql, parameters);

            return result;
        }

        public async Task<int> GetCdrCount(PostgreSqlFilter? filter = null)
        {
            using var db = _dbConnectionFactory.GetDbConnection();;
            var whereClause = GetWhereClause(filter);
            var sql = $"SELECT COUNT(*) FROM synergyreports.connectcdrs{whereClause}";
            // Passes the filter's parameters straight through, and these are null when there is no
            // filter.
            var result = await db.QuerySingleAsync<int>(sql, filter?.Parameters);
            return result;
        }

        private static string GetWhereClause(PostgreSqlFilter? filter)
        {
            // A null filter or a blank condition gives an empty string, so the query covers all
            // rows.
            if (!string.IsNullOrWhiteSpace(filter?.WhereClause))
                return " WHERE " + filter.WhereClause;
            
            return string.Empty;
        }

        public async Task<DateTimeOffset?> GetMaxModifiedAt()
        {
            using var db = _dbConnectionFactory.GetDbConnection();
            // MAX over an empty table gives NULL, which comes back as null.
            return ToUtcDateTimeOffset(await db.QuerySingleOrDefaultAsync<DateTime?>(
                "SELECT MAX(ModifiedAt_utc) FROM synergyreports.connectcdrs"));
        }

        public async Task<DateTimeOffset?> GetLatestConnectGoCallAt()
        {
            using var db = _dbConnectionFactory.GetDbConnection();
            // Uses the actual start time, falls back to the time the call was initiated, and
            // counts only ConnectGo calls.
            return ToUtcDateTimeOffset(await db.QuerySingleOrDefaultAsync<DateTime?>(
                """
                SELECT MAX(COALESCE(ActualStartAt, InitiatedAt))
                FROM synergyreports.connectcdrs
                WHERE ConnectGo IS TRUE
                  AND COALESCE(ActualStartAt, InitiatedAt) IS NOT NULL
                """));
        }

        internal static DateTimeOffset? ToUtcDateTimeOffset(DateTime? dateTime)
        {
            // The stored value is treated as UTC whatever kind the driver reports, so a non-null
            // result always has an offset of zero.
            return dateTime.HasValue
                ? new DateTimeOffset(DateTime.SpecifyKind(dateTime.Value, DateTimeKind.Utc))
                : null;
        }
    }
}
