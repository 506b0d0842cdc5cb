/*
 * Stores raw provider events in synergyevents.raw and reads back the rows still waiting to be
 * processed. Events go in one at a time through SaveRawData, or in batches: AddEvents queues them
 * in CacheEvents and Flush drains that queue into a bulk insert. Flush is triggered when the queue
 * reaches _bufferSize, or by TimerBasedCacheFlush, with which the constructor registers this
 * instance. Later steps mark rows complete, attach provided ids or delete rows by provider and
 * provided id. The class also maps user ids to email addresses and keeps a JSON state store keyed
 * by provider kind, the state type's name and a key.
 */
using System.Collections.Concurrent;
using Dapper;
using Npgsql;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.lorravo.ConfigManagement;
using DorviLia.lorravo.Models;

namespace DorviLia.lorravo.Database;
using Config = DorviLia.lorravo.ConfigManagement.Config;

public class RawDAL : ITimeBasedCaching
{
    
    private readonly ILogger<RawDAL> _logger;
    private IDbConnectionFactory _dbConnectionFactory;
    private TimerBasedCacheFlush _timerBasedCacheFlush;

    /// <summary>
    /// Shared by AddEvents, CacheCount and Flush; the concurrent queue lets callers enqueue while a
    /// flush drains it.
    /// </summary>
    public ConcurrentQueue<RawData> CacheEvents { get; set; } = new ConcurrentQueue<RawData>();

    /// <summary>
    /// At most this many GetRawData queries are meant to run at once; QueryCounter counts the ones
    /// in flight.
    /// </summary>
    private const short MAX_QUERIES = 2;
    private int QueryCounter = 0;
    /// <summary>
    /// Queue length that triggers a flush in AddEvents; 10 unless SetBufferSize changes it.
    /// </summary>
    private int _bufferSize = 10;

    public RawDAL(IConfig<Config> config, IDbConnectionFactory dbConnectionFactory, TimerBasedCacheFlush timerBasedCacheFlush, ILogger<RawDAL> logger)
    {
        _dbConnectionFactory = dbConnectionFactory;

        _timerBasedCacheFlush = timerBasedCacheFlush;
        // Registration makes the timer-based flusher call Flush and CacheCount on this instance,
        // so buffered events are written even when the buffer never fills.
        _timerBasedCacheFlush.RegisterCacheFlusher(this);
        _logger = logger;
    }

    public void SetBufferSize(int bufferSize) => _bufferSize = bufferSize;

    public void AddEvents(RawData rawData)
    {
        CacheEvents.Enqueue(rawData);

        // With the default size of 10, the tenth queued event triggers a flush on the caller's
        // thread, which writes everything queued at that moment.
        if(CacheEvents.Count >= _bufferSize)
        {
            Flush();
        }
    }

    public async Task SaveRawData(RawData rawData)
    {
        using var db = _dbConnectionFactory.GetDbConnection();
        try
        {
            // An empty nextstep is stored as "none"; the eventsubtype parameter below takes
            // rawData.eventsubtype unchanged.
            var eventsubtype = string.IsNullOrEmpty(rawData.nextstep) ? "none": rawData.nextstep;
            await db.ExecuteAsync(
                "CALL synergyevents.rawDataInsert (@rawdata, @eventkind, @step, @nextstep,  @providerkind, @source, @hash, @added, @providedid, @eventsubtype, @additionaldata)",
                new
                {
                    rawdata = rawData.rawdata,
                    eventkind = rawData.eventkind.ToString(),
                    step = rawData.step,
                    nextstep = eventsubtype,
                    providerkind = rawData.providerkind.ToString(),
                    source = rawData.source,
                    hash = rawData.hash,
                    added = rawData.added,
                    providedid = rawData.providedid,
                    eventsubtype = rawData.eventsubtype,
                    additionaldata = rawData.additionaldata
                });
        }
        catch (Exception ex)
        {
            // A duplicate hash is recognised from the exception text and dropped silently, so
            // resaving an event with a known hash has no effect; other errors are logged and not
            // rethrown.
            if (!ex.ToString().Contains("duplicate key value violates unique constraint \"hash_unique\""))
                _logger.JalviviaError($"Could not save raw data {ex}");
        }
    }
    public int CacheCount() => CacheEvents.Count;

    public void Flush()
    {
        List<RawData> events = new List<RawData>();
        // Items enqueued after the drain has stopped stay queued for the next flush.
        while (CacheEvents.TryDequeue(out var eventItem))
        {
            events.Add(eventItem);
        }

        // An empty queue ends the flush before a connection is opened.
        if (!events.Any())
            return;

        using var db = _dbConnectionFactory.GetDbConnection();
        var eventsToInsert = new List<Dictionary<string, object>>();
        foreach (var eventEntry in events)
        {
            // Each row is a column-name dictionary for BulkInserter; added is converted to UTC,
            // and ToUniversalTime treats a time of unspecified kind as local.
            eventsToInsert.Add(new Dictionary<string, object>
            {
                { "rawdata", eventEntry.rawdata },
                { "eventkind", eventEntry.eventkind },
                { "step", eventEntry.step },
                { "nextstep", eventEntry.nextstep },
                { "providerkind", eventEntry.providerkind },
                { "source", eventEntry.source },
                { "hash", eventEntry.hash },
                { "added", eventEntry.added.ToUniversalTime() },
                { "providedid", eventEntry.providedid },
                { "eventsubtype", eventEntry.eventsubtype },
                { "additionaldata", eventEntry.additionaldata }
            });
        }
        BulkInserter.BulkInsert(_dbConnectionFactory, eventsToInsert, RandyTableDefinitions.RawTable, _logger);
    }

    public async Task<List<RawData>> GetRawData(RawData.EventKind eventkind, string nextstep, RawData.ProviderKind providerkind)
    {
        // Waits a random 500 to 1000 ms between checks while two queries are in flight.
        while(QueryCounter == MAX_QUERIES)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(new Random().Next(500, 1000)));
        }

        try
        {
            // Incremented inside try so the finally below decrements it even when the query fails.
            Interlocked.Increment(ref QueryCounter);

            using var db = _dbConnectionFactory.GetDbConnection();
            var meetings =  await db.QueryAsync<RawData>(
                @"SELECT rawid, rawdata, eventkind, step, nextstep, providerkind, source, added, hash, providedid, eventsubtype, additionaldata FROM synergyevents.raw WHERE datasetcomplete = false AND eventkind = @eventkind AND nextstep = @nextstep AND providerkind = @providerkind AND processingstate = 'notprocessed'::synergyevents.processingstatus AND datasetcomplete = @datasetcomplete",
                    new {
                        eventkind = eventkind.ToString(),
                        nextstep = nextstep,
                        providerkind = providerkind.ToString(),
                        datasetcomplete = false
                            }
                    );
            return meetings.ToList();
        }
        catch (Exception ex)
        {
            // On failure the caller gets an empty list, the same as when no rows are waiting.
            _logger.JalviviaError($"Could not get raw data {ex}");
            return new List<RawData>();
        }
        finally
        {
            Interlocked.Decrement(ref QueryCounter);
        }
    }

    public async Task<List<RawData>> GetMeetingswithId(RawData.EventKind eventkind, string nextstep, RawData.ProviderKind providerkind)
    {
        try
        {
            // The LEFT JOIN keeps raw rows with no matching meeting and gives them a null
            // scheduledmeetingid. A meeting matches when the CalendarId field of rawdata, read as
            // JSON, is among its participant emails and added falls within its time range. A raw
            // row matching several meetings comes back once for each.
            string query = @"SELECT r.rawid, r.rawdata, r.eventkind, r.step, r.nextstep, r.providerkind, r.source,
	                r.added, r.hash, r.providedid, r.eventsubtype, r.additionaldata, legacy.id as scheduledmeetingid
                FROM synergyevents.raw as r
                LEFT JOIN synergyjoin.legacydbstructure as legacy
                ON array[cast(r.rawdata AS json)->>'CalendarId'] <@ legacy.participantemails
                AND r.added <@ TSTZRANGE(legacy.starttime, legacy.endtime)
                WHERE
                r.eventkind = @eventkind
                AND r.nextstep = @nextstep
                AND r.providerkind = @providerkind
                AND r.processingstate = 'notprocessed'
                AND r.datasetcomplete = @datasetcomplete";

            using var db = _dbConnectionFactory.GetDbConnection();
            var meetings = await db.QueryAsync<RawData>(
                query,
                    new {
                        eventkind = eventkind.ToString(),
                        nextstep = nextstep,
                        providerkind = providerkind.ToString(),
                        datasetcomplete = false
                            }
                    );
            return meetings.ToList();
        }
        catch (Exception ex)
        {
            _logger.JalviviaError($"Could not get raw data {ex}");
            return new List<RawData>();
        }
    }

    public async Task ChangeDataCompleteStatusByprovidedid(RawData.ProviderKind providerkind, string providedid)
    {
        try
        {
            using var db = _dbConnectionFactory.GetDbConnection();
            // Marks every still-incomplete row of this provider and provided id, which removes
            // those rows from the results of GetRawData and GetMeetingswithId.
            await db.ExecuteAsync(
                @"UPDATE synergyevents.raw SET datasetcomplete = TRUE WHERE providerkind = @providerkind AND providedid = @providedid AND datasetcomplete = FALSE;",
                new { providerkind = providerkind.ToString(), providedid = providedid });
        }
        catch (Exception ex)
        {
            _logger.JalviviaError($"Could not set status 'Complete' for the record with id {providedid}, {ex}");
        }
    }

    public async Task SetprovidedidByRawId(long rawid, string providedid)
    {
        try
        {
            using var db = _dbConnectionFactory.GetDbConnection();
            // Attaches a provided id to one row, so later calls keyed on provider and provided id
            // reach it.
            await db.ExecuteAsync(
                "UPDATE synergyevents.raw SET providedid = @providedid WHERE rawid = @rawid;",
                new { providedid = providedid, rawid = rawid });
        }
        catch (Exception ex)
        {
            _logger.JalviviaError($"Could not set provided it for the record with  raw id {rawid}, {ex}");
        }
    }

    public async Task DeleteRawDataByProvidedid(RawData.ProviderKind providerkind, string providedid)
    {
        try
        {
            using var db = _dbConnectionFactory.GetDbConnection();
            // Deletes all rows of this provider and provided id, complete or not.
            await db.ExecuteAsync(
                @"DELETE from synergyevents.raw WHERE providerkind = @providerkind AND providedid = @providedid;",
                new { providerkind = providerkind.ToString(), providedid });
        }
        catch (Exception ex)
        {
            _logger.JalviviaError($"Could not delete record by provided id {providedid}, {ex}");
        }
    }

    public async Task<string?> GetUserEmail(string id)
    {
        try
        {
            using var db = _dbConnectionFactory.GetDbConnection();
            // The id is cast to uuid in SQL, so a string that is not a UUID makes the query fail,
            // which is logged and yields null.
            var email = await db.QueryFirstOrDefaultAsync<string>(
                "SELECT emailaddress FROM synergyevents.users WHERE id = @id::uuid",
                new { id });
            return email;
        }
        catch (Exception ex)
        {
            _logger.JalviviaError($"Could not fetch call user/participant email with id {id}, {ex}");
        }

        return null;
    }

    public async Task SaveUserEmail(string id, string email)
    {
        try
        {
            using var db = _dbConnectionFactory.GetDbConnection();
            // Upsert on id: a later save replaces the stored address.
            var sql = "INSERT INTO synergyevents.users (id, emailaddress) VALUES (@id::uuid, @email) ON CONFLICT (id) DO UPDATE SET emailaddress = excluded.emailaddress";
            await db.ExecuteAsync(sql,
                new { id, email });
        }
        catch (Exception ex)
        {
            _logger.JalviviaError($"Could not save user/participant email with email {email}, {ex}");
        }
    }

    public T? GetState<T>(RawData.ProviderKind providerkind, string key)
    {
        using var db = _dbConnectionFactory.GetDbConnection();
        // Rows are keyed by provider kind, typeof(T).Name and key; Name has no namespace, so two
        // types with the same short name share entries.
        var sql = "SELECT value FROM synergyevents.state WHERE providerkind = @providerkind AND type = @type AND key = @key";
        var json = db.QuerySingleOrDefault<string>(sql, new
        {
            providerkind = providerkind.ToString(),
            type = typeof(T).Name,
            key
        });

        // A missing row or an empty value yields default(T), which is null for reference types.
        if(!string.IsNullOrEmpty(json))
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
        
        return default;
    }

    public Dictionary<string, T> GetAllState<T>(RawData.ProviderKind providerkind)
    {
        var result = new Dictionary<string, T>();
        
        using var db = _dbConnectionFactory.GetDbConnection();
        var sql = "SELECT key, value FROM synergyevents.state WHERE providerkind = @providerkind AND type = @type";
        var rows = db.Query<(string key, string value)>(sql, new
        {
            providerkind = providerkind.ToString(),
            type = typeof(T).Name
        });
        
        foreach (var row in rows)
        {
            // Rows with empty values are skipped, so the dictionary can hold fewer entries than
            // there were rows.
            if (!string.IsNullOrEmpty(row.value))
            {
                result[row.key] = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(row.value)!;
            }
        }
        
        return result;
    }

    public void SaveState<T>(RawData.ProviderKind providerkind, string key, T state)
    {
        using var db = _dbConnectionFactory.GetDbConnection();
        // State is serialised with Newtonsoft.Json and cast to jsonb; an existing entry for the
        // same provider kind, type and key is overwritten and its modified time refreshed.
        var sql = @"
                INSERT INTO synergyevents.state (providerkind, type, key, value, modified)
                VALUES (@providerkind, @type, @key, @value::jsonb, now())
                ON CONFLICT (providerkind, type, key) DO UPDATE SET value = excluded.value, modified = excluded.modified;";
        db.Execute(sql, new
        {
            providerkind = providerkind.ToString(),
            type = typeof(T).Name,
            key,
            value = Newtonsoft.Json.JsonConvert.SerializeObject(state)
        });
    }
}
