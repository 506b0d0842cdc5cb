/*
 * Reads and writes rows of synergyjoin.AnalyzedSensorData through a connection supplied by the
 * caller, which these methods neither open nor dispose. Rows are looked up per meeting and
 * calendar or per calendar alone, refreshed by stamping updated, and inserted with server-side
 * timestamps.
 */
using System;
using System.Data;
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library.Database.Repositories;

public class AnalyzedSensorDataRepository
{
    public AnalyzedSensorData? GetNewestAnalyzedSensorData(IDbConnection db, string scheduledMeetingId, string calendarId)
    {
        // Sorting by created descending with LIMIT 1 leaves at most one row, so
        // QuerySingleOrDefault returns the newest row, or null when none exists.
        var sql = @"
                SELECT * FROM synergyjoin.AnalyzedSensorData 
                WHERE scheduledmeetingid = @scheduledMeetingId AND calendarid = @calendarId
                ORDER BY created DESC
                LIMIT 1";
        return db.QuerySingleOrDefault<AnalyzedSensorData?>(sql, new {scheduledMeetingId, calendarId});
    }

    public AnalyzedSensorData? GetNewestAnalyzedSensorDataForCalendar(IDbConnection db, string calendarId)
    {
        var sql = @"
                SELECT * FROM synergyjoin.AnalyzedSensorData 
                WHERE calendarid = @calendarId
                ORDER BY created DESC
                LIMIT 1";
        return db.QuerySingleOrDefault<AnalyzedSensorData?>(sql, new {calendarId});
    }

    public void TouchAnalyzedSensorData(IDbConnection db, string id)
    {
        // Only the updated timestamp changes; an id with no matching row updates nothing and
        // raises no error.
        var sql = "UPDATE synergyjoin.AnalyzedSensorData SET updated = now() WHERE id = @id";
        db.Execute(sql, new {id});
    }

    public void AddAnalyzedSensorData(IDbConnection db, AnalyzedSensorData data)
    {
        var sql = @"
                INSERT INTO synergyjoin.AnalyzedSensorData
                (
                    id,
                    calendarid,
                    scheduledmeetingid,
                    analyzeresult,
                    created,
                    updated
                )
                VALUES (@id, @calendarid, @scheduledmeetingid, @analyzeresult, now(), now())";
        // A fresh GUID is used as the id, so any Id already set on data is ignored; created and
        // updated both come from the database clock.
        var param = new
        {
            id = Guid.NewGuid().ToString(),
            calendarId = data.CalendarId,
            scheduledMeetingId = data.ScheduledMeetingId,
            analyzeresult = data.AnalyzeResult
        };
        db.Execute(sql, param);
    }
}
