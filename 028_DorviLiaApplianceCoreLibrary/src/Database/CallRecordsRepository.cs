/*
 * Stores and reads call detail records in the synergycallrecords schema. AddCDRs turns each
 * CallRecordModel into a dictionary keyed by the column names of GetCDRsTableDefinition and hands
 * the batch to BulkInserter. The read methods page by Id with Dapper: each asks for one row more
 * than the page size, and PagedQuery uses that extra row only as a signal that more data exists.
 * CalculateConcurrencyData rebuilds hourly peak call counts per tenant in a report table, which
 * GetConcurrency reads back.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Models;

namespace DorviLia.Appliance.Core.Library.Database
{
    public class CallRecordsRepository(IDbConnectionFactory dbConnectionFactory, ILogger<CallRecordsRepository> logger) : ICallRecordsRepository
    {
        private readonly ILogger<CallRecordsRepository> _logger = logger;

        private IDbConnectionFactory _dbConnectionFactory { get; } = dbConnectionFactory;

        /// <summary>
        /// Null or empty input returns before any database work. The keys must match the table
        /// definition exactly, case included, or the batch is rejected. Id is not supplied, so it
        /// is left out of the insert, and failures are logged inside BulkInserter rather than
        /// thrown.
        /// </summary>
        public void AddCDRs(List<CallRecordModel> cdrs)
        {
            if (cdrs == null || cdrs.Count == 0)
            {
                return;
            }

            var bulkData = new List<Dictionary<string, object>>();
            foreach (var cdr in cdrs)
            {
                bulkData.Add(new Dictionary<string, object>()
                {
                    { "DataSource", cdr.DataSource },
                    { "TenantId", cdr.TenantId },
                    { "StartTime", cdr.StartTime },
                    { "EndTime", cdr.EndTime },
                    { "CallId", cdr.CallId },
                    { "ToUri", cdr.ToUri },
                    { "FromUri", cdr.FromUri },
                    { "StopReason", cdr.StopReason },
                    { "ServerName", cdr.ServerName },
                    { "MeetingType", cdr.MeetingType },
                    { "SipSessionId", cdr.SipSessionId },
                    { "GatewaycallActivityId", cdr.GatewaycallActivityId },
                    { "DualScreen", cdr.DualScreen },
                });
            }

            BulkInserter.BulkInsert(_dbConnectionFactory, bulkData, CallRecordsDatabase.GetCDRsTableDefinition, _logger);
        }

        /// <summary>
        /// Pass the Id of the previous page's last record as lastId; the default -1 starts before
        /// every non-negative Id. The increment asks for one extra row, e.g. pageSize 50 fetches up
        /// to 51.
        /// </summary>
        public CallRecordQueryDetails GetAllCDRs(int pageSize, long lastId = -1)
        {
            pageSize++;

            var sql =
                """
                SELECT Id, DataSource, TenantId, StartTime, EndTime, CallId, ToUri, FromUri, StopReason, ServerName, MeetingType, SipSessionId, GatewaycallActivityId, DualScreen
                  FROM synergycallrecords.cdrs
                  WHERE Id > @lastId
                  ORDER BY Id
                  LIMIT @pageSize
                """;

            var parameters = new
            {
                lastId,
                pageSize
            };

            return PagedQuery(sql, parameters, pageSize);
        }

        /// <summary>
        /// Matches only records lying wholly inside the window, starting at or after startDate and
        /// ending at or before endDate, and pages on startId as GetAllCDRs does.
        /// </summary>
        public CallRecordQueryDetails GetCDRsByDate(DateTime startDate, DateTime endDate, int pageSize, long startId = -1)
        {
            pageSize++;

            var sql =
                """
                SELECT Id, DataSource, TenantId, StartTime, EndTime, CallId, ToUri, FromUri, StopReason, ServerName, MeetingType, SipSessionId, GatewaycallActivityId, DualScreen
                  FROM synergycallrecords.cdrs
                  WHERE Id > @startId
                  AND StartTime >= @startDate
                  AND EndTime <= @endDate
                  ORDER BY Id
                  LIMIT @pageSize
                """;

            var parameters = new
            {
                startId,
                startDate,
                endDate,
                pageSize
            };

            return PagedQuery(sql, parameters, pageSize);
        }

        public CallRecordQueryDetails GetTenantCDRs(string tenantId, int pageSize, long startId = -1)
        {
            pageSize++;

            var sql =
            """
            SELECT Id, DataSource, TenantId, StartTime, EndTime, CallId, ToUri, FromUri, StopReason, ServerName, MeetingType, SipSessionId, GatewaycallActivityId, DualScreen
            FROM synergycallrecords.cdrs
            WHERE TenantId = @TenantId AND Id > @startId
            ORDER BY Id
            LIMIT @pageSize
            """;

            var parameters = new
            {
                tenantId,
                startId,
                pageSize
            };

            return PagedQuery(sql, parameters, pageSize);
        }

        /// <summary>
        /// MAX over an empty table yields NULL, which is returned as null. The DateTimeOffset
        /// constructor takes its offset from the Kind: zero for Utc, the local offset otherwise.
        /// </summary>
        public DateTimeOffset? GetMaxEndDate()
        {
            using (var db = _dbConnectionFactory.GetDbConnection())
            {
                var date = db.QuerySingleOrDefault<DateTime?>("SELECT MAX(EndTime) FROM synergycallrecords.cdrs");
                return date == null ? null : new DateTimeOffset((DateTime)date);
            }
        }

        /// <summary>
        /// Takes each call started in the last 30 days that lasts more than zero and less than 12
        /// hours. It counts that call plus same-tenant calls strictly overlapping it, then keeps
        /// the highest count per tenant and start hour. Example: A 10:00–10:30 and B 10:15–10:45
        /// give A a count of 2, so hour 10 stores 2, while a call starting at 10:30 would not
        /// overlap A. Existing hour rows are overwritten, and older hours stay as they are.
        /// </summary>
        public async Task CalculateConcurrencyData(CancellationToken cancellationToken = default)
        {
            var sql = @"INSERT INTO synergycallrecords.concurrencyreport
                      (year, month, day, hour, tenantid, concurrentcount)

                    SELECT
	                    extract(year from starttime) as year,
	                    extract(month from starttime) as month,
	                    extract(day from starttime) as day,
	                    extract(hour from starttime) as hour,
	                    tenantid,
	                    max(concurrentcount) as concurrentcount
                    FROM
                    (
	                    SELECT	x.starttime,
			                    x.tenantid,
		                    COUNT(y.callid) + 1 AS concurrentcount
  	                    FROM     synergycallrecords.cdrs  x
	                    LEFT JOIN synergycallrecords.cdrs y
		                    ON x.tenantid = y.tenantid
                                   AND x.id <> y.id
                                   AND x.starttime < y.endtime
                                   AND x.endtime > y.starttime

                      WHERE EXTRACT(epoch FROM (x.endtime - x.starttime)) > 0
                      AND EXTRACT(epoch FROM (x.endtime - x.starttime)) < (12 * 60 * 60)

                      AND x.starttime >= current_date - interval '30 day'

                      GROUP BY x.starttime, x.tenantid
                    ) a
                    GROUP  BY year, month, day, hour, tenantid
                    ORDER  BY year, month, day, hour, tenantid

                      ON CONFLICT (year, month, day, hour, tenantid)
                      DO UPDATE
                      SET concurrentcount = excluded.concurrentcount";

            using var db = _dbConnectionFactory.GetDbConnection();
            await db.ExecuteAsync(new CommandDefinition(sql, commandTimeout: 600, cancellationToken: cancellationToken));
        }

        /// <summary>
        /// Returns every report row, ordered by tenant and then chronologically.
        /// </summary>
        public List<CallRecordsConcurrencyData> GetConcurrency()
        {
            var sql = @"SELECT tenantid, year, month, day, hour, concurrentcount
                      FROM synergycallrecords.concurrencyreport
                      ORDER BY tenantid, year, month, day, hour";

            using (var db = _dbConnectionFactory.GetDbConnection())
            {
                return [.. db.Query<CallRecordsConcurrencyData>(sql)];
            }
        }

        /// <summary>
        /// Expects a pageSize the caller has already incremented. A full result means at least one
        /// more row exists, so the flag is set and the extra row dropped. Example: 50 becomes 51;
        /// 51 rows give 50 records flagged true, while 30 rows return all 30 and leave the flag
        /// untouched.
        /// </summary>
        private CallRecordQueryDetails PagedQuery(string sql, object param, int pageSize)
        {
            var cdrs = new CallRecordQueryDetails();
            using (var db = _dbConnectionFactory.GetDbConnection())
            {
                cdrs.CDRs = [.. db.Query<CallRecordModel>(sql, param)];
            }

            if (cdrs.CDRs.Count == pageSize)
            {
                cdrs.MoreDataAvailable = true;
                cdrs.CDRs.RemoveAt(cdrs.CDRs.Count - 1);
            }

            return cdrs;
        }
    }
}
