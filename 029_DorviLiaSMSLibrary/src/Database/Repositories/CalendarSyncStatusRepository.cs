/*
 * Keeps the calendar sync bookkeeping in synergyjoin.CalendarSyncStatus, which the upsert's ON
 * CONFLICT (onerow) treats as a single row. That row holds the current generation, whether a sync
 * is running, the generation last seen by the gateway check, and a pending full-clean flag. Each
 * parameterless method opens and disposes its own connection, while the overloads taking a
 * connection let a caller run the read or upsert on one it already holds. The plain UPDATE
 * statements touch every row and do nothing if the row does not exist yet; only the upsert creates
 * it.
 */
using System;
using System.Data;
using Dapper;
using DorviLia.Appliance.Core.Library;

namespace DorviLia.SMS.Library.Database.Repositories;

public class CalendarSyncStatusRepository
{
    IDbConnectionFactory DbConnectionFactory { get; }
    public CalendarSyncStatusRepository(IDbConnectionFactory dbConnectionFactory)
    {
        DbConnectionFactory = dbConnectionFactory;
    }

    /// <summary>
    /// Gets the last completed sync generation
    /// </summary>
    public int GetLastCompletedSyncGeneration()
    {
        using IDbConnection db = DbConnectionFactory.GetDbConnection();
        string sql = @"SELECT currentgeneration, isrunning FROM synergyjoin.CalendarSyncStatus";
        var data = db.QuerySingleOrDefault<CalendarSyncStatus>(sql);

        // No status row yet means no generation has completed.
        if (data is null)
        {
            return 0;
        }

        if (data.IsRunning)
        {
            // While a sync is running its generation is unfinished, so the previous one is the
            // last completed. For example, current 5 and running gives 4, while not running gives
            // 5.
            return data.CurrentGeneration - 1;
        }

        return data.CurrentGeneration;
    }

    /// <summary>
    /// Gets the current sync generation
    /// </summary>
    public int GetCurrentSyncGeneration()
    {
        using IDbConnection db = DbConnectionFactory.GetDbConnection();
        return GetCurrentSyncGeneration(db);
    }

    public int GetCurrentSyncGeneration(IDbConnection db)
    {
        string sql = @"SELECT currentgeneration FROM synergyjoin.CalendarSyncStatus";
        // Returns 0 when the status row is missing.
        return db.QuerySingleOrDefault<int>(sql);
    }
    
    public int GetLastGatewayCheckSyncGeneration()
    {
        using IDbConnection db = DbConnectionFactory.GetDbConnection();
        string sql = @"SELECT lastgatewaychecksyncgeneration FROM synergyjoin.CalendarSyncStatus";
        return db.QuerySingleOrDefault<int>(sql);
    }

    public void UpdateLastGatewayCheckSyncGeneration(int syncGeneration)
    {
        using IDbConnection db = DbConnectionFactory.GetDbConnection();
        string sql = @"
                UPDATE synergyjoin.CalendarSyncStatus
                SET lastgatewaychecksyncgeneration = @syncGeneration";
        db.Execute(sql , new {syncGeneration});
    }

    /// <summary>
    /// Updates the next sync generation and its running state.
    /// </summary>
    /// <param name="theNextGeneration">The new next generation</param>
    public DateTime UpdateCalendarSyncStatus(int theNextGeneration, bool isrunning)
    {
        using IDbConnection db = DbConnectionFactory.GetDbConnection();
        return UpdateCalendarSyncStatus(db, theNextGeneration, isrunning);
    }

    public DateTime UpdateCalendarSyncStatus(IDbConnection db, int theNextGeneration, bool isrunning)
    {
        string sql =
            @"INSERT INTO synergyjoin.CalendarSyncStatus (currentgeneration, isrunning)
VALUES (@theNextGeneration, @isrunning)
ON CONFLICT (onerow) DO UPDATE SET currentgeneration = excluded.currentgeneration, isrunning = excluded.isrunning
RETURNING now();";
        // The returned value is the database server's now(), not the local clock.
        return db.QuerySingle<DateTime>(sql, new {theNextGeneration, isrunning});
    }

    public void SetPendingFullClean()
    {
        using IDbConnection db = DbConnectionFactory.GetDbConnection();
        string sql = @"UPDATE synergyjoin.CalendarSyncStatus SET pendingfullclean = true";
        db.Execute(sql);
    }
    
    public void ClearPendingFullClean()
    {
        using IDbConnection db = DbConnectionFactory.GetDbConnection();
        string sql = @"UPDATE synergyjoin.CalendarSyncStatus SET pendingfullclean = false";
        db.Execute(sql);
    }

    public bool IsPendingFullClean()
    {
        using IDbConnection db = DbConnectionFactory.GetDbConnection();
        string sql = @"SELECT pendingfullclean FROM synergyjoin.CalendarSyncStatus";
        // Returns false when no status row exists.
        return db.QuerySingleOrDefault<bool>(sql);
    }

    private class CalendarSyncStatus
    {
        /// <summary>
        /// The currentgeneration and isrunning columns map onto these properties by name, ignoring
        /// case, through Dapper.
        /// </summary>
        public int CurrentGeneration { get; set; }
        public bool IsRunning { get; set; }
    }
}
