/*
 * Moves event rows through the synergyevents tables in PostgreSQL with Dapper. CopyRawToReady
 * copies finished raw rows of one event and provider kind into ready and marks them done, and an
 * in-memory per-key throttle guards it. JanitorClean deletes rows from both tables, first by age
 * and then by how far every fetch tracker has read. Both methods log failures and never rethrow
 * them.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;
using Npgsql;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.lorravo.ConfigManagement;
using DorviLia.lorravo.Models;
using System.Diagnostics;
using System.Security.Cryptography;

namespace DorviLia.lorravo.Database
{
    using Config = DorviLia.lorravo.ConfigManagement.Config;
    public class DBoperations
    {
        private readonly ILogger<DBoperations> _logger;
        private readonly Config _config;

        private readonly IDbConnectionFactory _dbConnectionFactory;
        private readonly RawData _rawData;
        /// <summary>
        /// Refuses a key that was allowed less than 60000 / RequestPrMinutes ms ago. With 65 that
        /// is about 923 ms, so a call 500 ms after an allowed one returns true. A refusal leaves
        /// the stored time alone, so the window counts from the last allowed call. The first call
        /// for a key is recorded and allowed.
        /// </summary>
        private bool IsApplicationThrottled(string adapterName)
        {
            var mindelayInterval = 60000f / RequestPrMinutes;
            if (FetchThrottleDictionary.ContainsKey(adapterName))
            {
                var startTime = FetchThrottleDictionary[adapterName];
                var deltaTime = (DateTime.UtcNow - startTime).TotalMilliseconds;
                if (deltaTime > mindelayInterval)
                {
                    FetchThrottleDictionary[adapterName] = DateTime.UtcNow;
                    return false;
                }
                else
                {
                    _logger.JalviviaDebug($"Fetch ({adapterName}) are throttled (only 1 request for every {mindelayInterval}ms, elapsed: {deltaTime}ms), HINT: coding error? ");
                    return true;
                }
            }
            FetchThrottleDictionary[adapterName] = DateTime.UtcNow;
            return false;
        }

        private Dictionary<string, DateTime> FetchThrottleDictionary = new Dictionary<string, DateTime>();
        private int RequestPrMinutes = 65; //65 requests per Minute normalt

        private Stopwatch sw_rawToReady = new Stopwatch();

        public DBoperations(IDbConnectionFactory dbConnectionFactory, IConfig<Config> config, ILogger<DBoperations> logger)
        {
            _config = (Config)config;
            _dbConnectionFactory = dbConnectionFactory;
            _rawData = new RawData();
            _logger = logger;
        }

        /// <summary>
        /// One statement does both steps. The CTE copies qualifying raw rows into ready and returns
        /// their providedid. The UPDATE then marks raw rows with those ids 'done', so later calls
        /// no longer see them as 'notprocessed' and do not copy them again.
        /// </summary>
        private static string SQL_copyfromrawtoready =
@"
WITH datatomove AS
(
    INSERT INTO synergyevents.ready (rawid, readydata, eventkind, providerkind, source, added, providedid, eventsubtype, additionaldata)
        SELECT rawid, rawdata, eventkind, providerkind, source, added, providedid, eventsubtype, additionaldata
        FROM synergyevents.raw
        WHERE eventkind = @eventKind AND
              providerkind =  @providerKind AND
              nextstep = 'none' AND
              datasetcomplete = TRUE AND
              processingstate ='notprocessed'
    RETURNING providedid
)
UPDATE synergyevents.raw SET processingstate = 'done' WHERE providedid IN (SELECT providedid FROM datatomove);
";

        public async Task CopyRawToReady(RawData.EventKind eventKind, RawData.ProviderKind providerKind, CancellationToken cancellationToken)
        {
            // The throttle is keyed per event kind and provider pair, so one pair never throttles
            // another.
            var throttleKey = $"{eventKind}_{providerKind}";
            if (IsApplicationThrottled(throttleKey))
            {
                return;
            }

            sw_rawToReady.Restart();
            using var conn = _dbConnectionFactory.GetDbConnection();
            try
            {
                await conn.ExecuteAsync(new CommandDefinition(SQL_copyfromrawtoready, new { eventKind = eventKind.ToString(), providerKind = providerKind.ToString() }, null, null, null, CommandFlags.Buffered, cancellationToken));
            }
            catch (Exception ex)
            {
                // Errors, cancellation included, are only logged. A failed statement changes
                // nothing, so its rows are still copied on a later call.
                _logger.JalviviaError($"Could not copy data from Raw to Ready for provider {providerKind.ToString()}, {ex}");
            }
        }

        private static string Janitorclean1000DBCmd = @"
DELETE FROM synergyevents.raw
WHERE (raw.added + (@keepintervalmin * INTERVAL '1 min')) < timezone('utc'::text, now());

DELETE FROM synergyevents.ready
WHERE (ready.added + (@keepintervalmin * INTERVAL '1 min')) < timezone('utc'::text, now());";

        /// <summary>
        /// Deletes ready rows whose id is at or below the smallest lastreadyid in fetchtracker,
        /// that is, rows that every tracker has passed. It then deletes the raw rows that share
        /// their providedid. With an empty fetchtracker, MIN is NULL, the comparison is never true
        /// and nothing is deleted.
        /// </summary>
        private static string Janitorclean1500DBCmd = @"
WITH rawdatatodelete AS
(
    DELETE FROM synergyevents.ready
        WHERE id <= (SELECT MIN(lastreadyid) FROM synergyevents.fetchtracker)
    RETURNING providedid
)
DELETE FROM synergyevents.raw WHERE providedid IN (SELECT providedid FROM rawdatatodelete);";

        public async Task JanitorClean(int howLongToKeepDataAfterReadyInMinutes, CancellationToken cancellationToken)
        {
            // Opens its own connection, named LorraVoJanitor, with the janitor's command timeout
            // rather than taking one from the factory.
            using var conn = new NpgsqlConnection(SQLConnectionString.CreateNew(_config.Bootstrap, "LorraVoJanitor", DatabasetypeEnum.Main, commandTimeout: (int)DBmaintenance.Janitor.JanitorCallTimeout.TotalSeconds));

            try
            {
                _logger.JalviviaInformation($"Janitor is cleaning database async. KeepDataInterval: {howLongToKeepDataAfterReadyInMinutes} ");
                var sw = new Stopwatch();

                // The stopwatch starts before the row count, so the first logged time includes the
                // count queries. The second timing restarts after them.
                sw.Start();
                CheckRowCount(conn, "Before JanitorClean1000");
                await conn.ExecuteAsync(new CommandDefinition(Janitorclean1000DBCmd, new { keepintervalmin = howLongToKeepDataAfterReadyInMinutes }, null, null, null, CommandFlags.Buffered, cancellationToken));
                _logger.JalviviaDebug($"Time elapsed for JanitorClean1000: {sw.Elapsed:mm\\:ss\\.ff}");

                CheckRowCount(conn, "Before JanitorClean1500");
                sw.Restart();
                await conn.ExecuteAsync(new CommandDefinition(Janitorclean1500DBCmd, null, null, null, null, CommandFlags.Buffered, cancellationToken));
                sw.Stop();
                _logger.JalviviaDebug($"Time elapsed for JanitorClean1500: {sw.Elapsed:mm\\:ss\\.ff}");
                _logger.JalviviaInformation($"Janitor is finished cleaning database");
            }
            catch (Exception ex)
            {
                _logger.JalviviaError($"Could not clean database, {ex}");
            }
        }
        /// <summary>
        /// Logs the raw and ready row counts with two synchronous queries on the same connection
        /// that the deletes use.
        /// </summary>
        private void CheckRowCount(NpgsqlConnection conn, string state)
        {
            _logger.JalviviaInformation("Row count " + state);

            var numberOfRaw = conn.ExecuteScalar<int>("select count(*) from synergyevents.raw");
            _logger.JalviviaInformation($"Janitor. {state} delete. Rows in raw {numberOfRaw:N0}");

            var numberOfReady = conn.ExecuteScalar<int>("select count(*) from synergyevents.ready");
            _logger.JalviviaInformation($"Janitor. {state} delete. Rows in ready: {numberOfReady:N0}");
        }
    }
}
