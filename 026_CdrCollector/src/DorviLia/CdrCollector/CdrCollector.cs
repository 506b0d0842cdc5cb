/*
 * Copies finished gateway call activity rows into the call records table on a repeating background
 * loop. Each round builds an INSERT ... SELECT, runs it through Dapper on a connection from the
 * factory, and then moves a watermark timestamp forward. The watermark starts as the repository's
 * newest end date, which limits later rounds to calls that ended after it. Tests can overwrite the
 * watermark and the interval, and Rounds counts the rounds that completed.
 */
using Dapper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library.Log.ModernLog;
using System.Data.Common;
using System.Text;

#pragma warning disable CA1416 // This call site is reachable on all platforms. '...' is unsupported on: 'ios', 'maccatalyst', 'tvos'
namespace DorviLia.CdrCollector
{
    public sealed class CdrCollector : BackgroundService
    {
        private int _intervalInSeconds = 10;
        private readonly ILogger<CdrCollector> _logger;
        private int _rounds;
        
        private IDbConnectionFactory DbConnectionFactory { get; }

        private ICallRecordsRepository Repo { get; }

        /// <summary>
        /// Copies only calls that have a tenant, both timestamps, an OK or OK_WITH_ISSUES end
        /// reason, a meeting type and a positive duration. Each copy is tagged 'CONNECT' and keeps
        /// the source id as GatewaycallActivityId.
        /// </summary>
        private static readonly string _sqlStart = @"INSERT INTO synergycallrecords.cdrs
           (DataSource, TenantId, StartTime  , EndTime    , CallId       , ToUri    , FromUri, StopReason, ServerName   , MeetingType          , SipSessionId, GatewaycallActivityId, DualScreen)
     SELECT 'CONNECT' , tenantid, initiatedat, actualendat, gatewaycallid, dialeduri, caller , endreason , mediahostname, meetingtypeidentifier, sessionid   , id                   , dualscreen
       FROM synergyconnect.gatewaycallactivity
      WHERE tenantid IS NOT NULL
        AND actualendat IS NOT NULL
        AND initiatedat IS NOT NULL
        AND (endreason = 'OK' OR endreason = 'OK_WITH_ISSUES')
        AND meetingtypeidentifier is not null
        AND actualendat > initiatedat";

        /// <summary>
        /// Null means there is no watermark, so the next round considers every matching source row.
        /// </summary>
        public DateTimeOffset? LastProcessedTimestamp { get; private set; } = null;

        public void ChangeDateTimeForTesting(DateTimeOffset time)
        {
            LastProcessedTimestamp = time;
        }

        public CdrCollector(IDbConnectionFactory dbConnectionFactory, ICallRecordsRepository callRecordsRepository, ILogger<CdrCollector> logger)
        {
            DbConnectionFactory = dbConnectionFactory;
            Repo = callRecordsRepository;
            _logger = logger;
            try
            {
                // The property is still null here, so this always takes the repository value. A
                // DbException leaves it null, and the first round then scans everything.
                LastProcessedTimestamp ??= Repo.GetMaxEndDate();
            }
            catch (DbException)
            {
                _logger.JalviviaInformation("Could not assign last processed timestamp from cdr table");
            }
        }

        public void SetInterval(int interval)
        {
            _intervalInSeconds = interval;
        }

        public async Task AggregateDataAsync()
        {
            var sql = new StringBuilder();
            sql.AppendLine(_sqlStart);
            var p = new DynamicParameters();
            if (LastProcessedTimestamp != null) 
            { 
                // The comparison is strict, so a row ending exactly at the watermark is treated as
                // already copied.
                sql.AppendLine(" AND actualendat > @LastProcessedTimestamp"); 
                p.Add("LastProcessedTimestamp", LastProcessedTimestamp); // type inferred
            }
            // Rows whose GatewaycallActivityId already exists are skipped, so overlapping or full
            // rescans do not duplicate records.
            sql.AppendLine(" ON CONFLICT (GatewaycallActivityId) DO NOTHING");

            using (var db = DbConnectionFactory.GetDbConnection())
            {
                await db.ExecuteAsync(sql.ToString(), p);
            }
            // The new watermark is read back from the target table rather than the source. A null
            // result keeps the previous value.
            var spotNow = Repo.GetMaxEndDate();
            LastProcessedTimestamp = spotNow.HasValue ? spotNow : LastProcessedTimestamp;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    _logger.JalviviaDebug($"Collecting data... ; Last Processed Timestamp: {LastProcessedTimestamp}");
                    await AggregateDataAsync();
                    // Counts only rounds whose aggregation succeeded. Interlocked keeps the count
                    // consistent for readers of Rounds on other threads.
                    Interlocked.Increment(ref _rounds);
                    // An exception thrown by aggregation skips this delay, so the next attempt
                    // starts immediately after the error is logged.
                    await Task.Delay(TimeSpan.FromSeconds(_intervalInSeconds), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the delay lands here, and the loop condition then ends
                    // the loop.
                    _logger.JalviviaInformation("Collector stopped gracefully.");
                }
                catch (Exception ex)
                {
                    _logger.JalviviaInformation($"Error when aggregating data: {ex}");
                }
            }
        }

        public int Rounds => _rounds;
    }
}
#pragma warning restore CA1416 // This call site is reachable on all platforms. '...' is unsupported on: 'ios', 'maccatalyst', 'tvos'
