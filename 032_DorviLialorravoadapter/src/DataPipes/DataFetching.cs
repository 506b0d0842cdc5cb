/*
 * Reads new rows from the synergyevents.ready table in batches for a named adapter, and remembers
 * in synergyevents.fetchtracker how far each application has read. Fetch first builds the
 * application name and checks a per-adapter throttle. It then loads the saved position, selects
 * the following rows that match the requested provider and event kinds, and turns each row's JSON
 * into a typed object. Finally it moves the saved position to the last row returned. Failures
 * inside the database work become an empty list.
 */
namespace DorviLia.lorravoadapter.DataPipes;

using System.Collections.Concurrent;

using Dapper;

using Microsoft.Extensions.Logging;

using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.lorravoadapter.Models;

public class DataFetching : IDataFetching
{
    private readonly ILogger<DataFetching> _logger;
    /// <summary>
    /// Set only by the two-argument constructor; the parameterless constructor leaves it and the
    /// logger null.
    /// </summary>
    private IDbConnectionFactory dbConnectionFactory;
    /// <summary>
    /// Shared across calls: it is restarted by each unthrottled Fetch and read for its timing log
    /// line.
    /// </summary>
    System.Diagnostics.Stopwatch sw = new();
    /// <summary>
    /// Holds the UTC time of the last accepted fetch for each adapter name; throttled calls leave
    /// it unchanged.
    /// </summary>
    private ConcurrentDictionary<string, DateTime> FetchThrottleDictionary = new();
    /// <summary>
    /// Number of fetches allowed per minute for each adapter, which gives a minimum gap of 60000 /
    /// 65 ≈ 923 ms.
    /// </summary>
    int RequestPrMinutes = 65;

    public DataFetching()
    {
    }

    public DataFetching(BootstrapPersistentData bsd, ILogger<DataFetching> logger)
    {
        // Builds its own factory on the main database (which holds synergyevents) instead of using the
        // IDbConnectionFactory registered in the container.
        dbConnectionFactory = new BootstrapDbConnectionFactory(bsd, DatabasetypeEnum.MainApplicationDB);
        _logger = logger;
    }

    /// <summary>
    /// Returns true when the adapter's previous accepted fetch was at most timeLimit ms ago.
    /// Example: with calls at 0 ms and 500 ms, the second is throttled and the stored time stays at
    /// 0. A call at 1000 ms then passes (1000 &gt; 923) and stores its own time. The first call for
    /// a name always passes.
    /// </summary>
    bool IsApplicationThrottled(string adapterName)
    {
        float timeLimit = 60000f / RequestPrMinutes; // 60,000 ms in a minute

        if (FetchThrottleDictionary.ContainsKey(adapterName))
        {
            DateTime lastFetch = FetchThrottleDictionary[adapterName];
            double elapsedMilliseconds = (DateTime.UtcNow - lastFetch).TotalMilliseconds;

            if (elapsedMilliseconds > timeLimit)
            {
                FetchThrottleDictionary[adapterName] = DateTime.UtcNow;
                return false;
            }
            else
            {
                this._logger.JalviviaDebug($"Fetch ({adapterName}) are throttled (only 1 request for every {timeLimit}ms, elapsed: {elapsedMilliseconds}ms), HINT: coding error? ");
                return true;
            }
        }
        else
        {
            FetchThrottleDictionary[adapterName] = DateTime.UtcNow;
            return false;
        }
    }

    /// <summary>
    /// The result depends only on adapterName and instanceId, so "X" with the default gives
    /// "X_oneAndOnly". softwareVersion is only checked for being non-empty, and either empty
    /// argument throws ArgumentException.
    /// </summary>
    public static string GenerateApplicationName(string adapterName, string softwareVersion, string instanceId = "oneAndOnly")
    {
        if (String.IsNullOrEmpty(adapterName))
        {
            throw new ArgumentException("Application name can not be null");
        }
        if (String.IsNullOrEmpty(softwareVersion))
        {
            throw new ArgumentException("SoftwareVersion name can not be null");
        }
        return adapterName + "_" + instanceId;
    }


    /// <summary>
    /// Builds an SQL array literal of quoted enum names, so [Mailbox] gives ARRAY['Mailbox']. The
    /// column is therefore matched against member names, not their numbers.
    /// </summary>
    public static string ProviderToInSql(List<LorraVoReadyData.ProviderKind> values)
    {
        var quotedValues = values.Select(x => $"'{x.ToString()}'");
        string valueList = string.Join(", ", quotedValues);
        return $"ARRAY[{valueList}]";
    }

    /// <summary>
    /// Same shape as ProviderToInSql but for event kinds, so [Live, CDR] gives ARRAY['Live',
    /// 'CDR'].
    /// </summary>
    public static string EventToInSql(List<LorraVoReadyData.EventKind> values)
    {
        var quotedValues = values.Select(x => $"'{x.ToString()}'");
        string valueList = string.Join(", ", quotedValues);
        return $"ARRAY[{valueList}]";
    }

    /// <summary>
    /// Returns at most maxrecords rows after the saved position, in ascending id order. The name
    /// check and the throttle run before the try, so an empty name or version throws to the caller.
    /// A throttled call returns an empty list without touching the database.
    /// </summary>
    public async Task<List<LorraVoReadyData>> Fetch(string adapterName, string softwareVersion, List<LorraVoReadyData.ProviderKind> providerKindsOfInterest, List<LorraVoReadyData.EventKind> eventKindsOfInterest, int maxrecords = 10000)
    {
        string appNameInRandysEyes = GenerateApplicationName(adapterName, softwareVersion);
        if (IsApplicationThrottled(adapterName))
        {
            return new List<LorraVoReadyData>();
        }
        sw.Restart();
        try
        {
            using (var db = this.dbConnectionFactory.GetDbConnection())
            {
                // These stay zero when no tracker row exists, so a first fetch starts from the
                // beginning of the ready table.
                long lastrecordid = 0, lastrawid = 0;

                var application = await db.QueryFirstOrDefaultAsync<LorraVoFetchTrackerData>(
                @"SELECT lastreadyid, lastrawid FROM synergyevents.fetchtracker where application = @appNameInRandy;",
                    new { appNameInRandy = appNameInRandysEyes }
                    );

                if (application != null)
                {
                    lastrecordid = application.lastreadyid;
                    lastrawid = application.lastrawid;
                }


                string providerINsql = ProviderToInSql(providerKindsOfInterest);
                string eventINsql = EventToInSql(eventKindsOfInterest);
                // A row must match one of the provider kinds and also one of the event kinds.
                // Ordering by id makes the last returned row the one with the highest id.
                string query = @$"SELECT * FROM synergyevents.ready WHERE id > @readyid AND providerkind = ANY({providerINsql}) AND eventkind = ANY({eventINsql})  ORDER BY id LIMIT @maxrecords;";

                var result = await db.QueryAsync<LorraVoReadyData>(query,
                    new { readyid = lastrecordid, maxrecords = maxrecords });

                foreach (var r in result)
                {
                    // Fills readydataDeserialized; rows of an unhandled kind or with bad JSON keep
                    // it null and are still returned.
                    r.DeserializeReadyData(this._logger);
                }

                // The position moves only when rows came back. Example: with the tracker at 100
                // and rows 101 to 150 returned, lastreadyid becomes 150, so the next call starts
                // after 150.
                if (result.Any())
                {
                    lastrecordid = result.Last().id;
                    lastrawid = result.Last().rawid;

                    // Inserts the tracker row on the first successful fetch and updates it
                    // afterwards. The software version is stored but is not part of the key, so a
                    // new version keeps the old position.
                    const string upsertSQL =
                    @"INSERT INTO synergyevents.fetchtracker (application, softwareversion, lastreadyid, lastrawid, lastfetchat) 
                      VALUES (@applicationName, @softwareVersion, @readyid, @rawid, now())
                      ON CONFLICT (application)
                      DO UPDATE SET lastreadyid = @readyid, lastrawid = @rawid, softwareVersion = @softwareVersion, lastfetchat = now()";
                    await db.ExecuteAsync(upsertSQL,
                        new { applicationName = appNameInRandysEyes, readyid = lastrecordid, rawid = lastrawid, softwareVersion = softwareVersion });
                }

                this._logger.JalviviaDebug($"Fetch ({appNameInRandysEyes}) + Returning, elapsed in ms: {sw.ElapsedMilliseconds}");
                return result.ToList();
            }
        }
        catch (Exception e)
        {
            // A failure anywhere in the try, including the upsert, is logged and yields an empty
            // list. Rows read before a failed upsert are not returned, and the position does not
            // move.
            this._logger.JalviviaError($"Could not fetch data from Event collector (LorraVo), {e}");
            return new List<LorraVoReadyData>();
        }
    }
}
