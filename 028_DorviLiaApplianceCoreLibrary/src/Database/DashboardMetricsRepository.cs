/*
 * Reads and writes the dashboard statistics tables in the synergystats schema: calendar sync
 * iterations, per-calendar sync status, join-by-id errors and per-meeting processing samples. Each
 * method opens its own connection from the injected factory and disposes it on return, so calls
 * share no state and need no order. Writes are keyed upserts, plain inserts, single-row deletes or
 * whole-table truncates, and RemoveOldData prunes by age. The application enum is stored and
 * filtered as its name string, so every write and query passes ToString.
 */
using System.Data;
using Dapper;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using DorviLia.Appliance.Core.Library.Database;

namespace DorviLia.Appliance.Core.Library.Database;

public class DashboardMetricsRepository : IDashboardMetricsRepository
{
    private readonly IDbConnectionFactory _dbConnectionFactory;

    public DashboardMetricsRepository(IDbConnectionFactory dbConnectionFactory)
    {
        _dbConnectionFactory = dbConnectionFactory;
    }

    /// <summary>
    /// The first call for an Id inserts a row. Later calls with the same Id overwrite only Endtime,
    /// the processed and API counters, and ModifiedAt. Application, Starttime and TotalCalendars
    /// keep their first-inserted values.
    /// </summary>
    public void UpsertCalendarSyncIterationMetrics(CalendarSyncIterationMetrics metrics)
    {
        using var connection = _dbConnectionFactory.GetDbConnection();

        const string sql = @"INSERT INTO synergystats.calendarsynciterations (
  Id, Application, Starttime, Endtime, TotalCalendars, ProcessedCalendars, ProcessedMeetings, CalendarApiErrors, CalendarApiSuccesses, ModifiedAt
)
VALUES (@Id, @Application, @StartTime, @EndTime, @TotalCalendars, @ProcessedCalendars, @ProcessedMeetings, @CalendarApiErrors, @CalendarApiSuccesses, now())
ON CONFLICT (Id) DO UPDATE
SET Endtime = excluded.Endtime, ProcessedCalendars = excluded.ProcessedCalendars, ProcessedMeetings = excluded.ProcessedMeetings,
    CalendarApiErrors = excluded.CalendarApiErrors, CalendarApiSuccesses = excluded.CalendarApiSuccesses, ModifiedAt = excluded.ModifiedAt
";

        connection.Execute(
            sql, new
            {
                metrics.Id,
                Application = metrics.Application.ToString(),
                metrics.StartTime,
                metrics.EndTime,
                metrics.TotalCalendars,
                metrics.ProcessedCalendars,
                metrics.ProcessedMeetings,
                metrics.CalendarApiErrors,
                metrics.CalendarApiSuccesses
            });
    }

    /// <summary>
    /// A conflict on Calendar replaces every column with the new values. Setting Calendar to
    /// excluded.Calendar rewrites the same key.
    /// </summary>
    public void UpsertCalendarSyncStatus(CalendarSyncStatus calendarSyncStatus)
    {
        using var connection = _dbConnectionFactory.GetDbConnection();

        const string sql =
            @"INSERT INTO synergystats.jbid_calendarsyncstatus (
Calendar, LastSuccess, LastFailure, ConsecutiveFailures, LastErrorMessage, ModifiedAt)
VALUES (@Calendar, @LastSuccess, @LastFailure, @ConsecutiveFailures, @LastErrorMessage, now())
ON CONFLICT (Calendar) DO UPDATE
SET Calendar = excluded.Calendar, LastSuccess = excluded.LastSuccess, LastFailure = excluded.LastFailure,
    ConsecutiveFailures = excluded.ConsecutiveFailures, LastErrorMessage = excluded.LastErrorMessage, ModifiedAt = excluded.ModifiedAt";

        connection.Execute(
            sql, new
            {
                calendarSyncStatus.Calendar,
                calendarSyncStatus.LastSuccess,
                calendarSyncStatus.LastFailure,
                calendarSyncStatus.ConsecutiveFailures,
                calendarSyncStatus.LastErrorMessage
            });
    }

    public void DeleteCalendarSyncStatus(CalendarSyncStatus calendarSyncStatus)
    {
        using var connection = _dbConnectionFactory.GetDbConnection();

        const string sql = "DELETE FROM synergystats.jbid_calendarsyncstatus WHERE Calendar = @Calendar";

        connection.Execute(sql, new { calendarSyncStatus.Calendar });
    }

    public void UpsertJoinByIdError(JoinByIdError joinByIdError)
    {
        using var connection = _dbConnectionFactory.GetDbConnection();

        // createdat is set by the database only on the first insert, because the update branch
        // leaves it alone. modifiedat always comes from the caller.
        const string sql =
            @"INSERT INTO synergystats.jbid_error (id, errormessage, modifiedat, createdat)
VALUES (@Id, @ErrorMessage, @ModifiedAt, now())
ON CONFLICT (Id)
DO UPDATE
SET errormessage = excluded.errormessage, modifiedat = excluded.modifiedat";

        connection.Execute(
            sql, new
            {
                joinByIdError.Id,
                joinByIdError.ErrorMessage,
                joinByIdError.ModifiedAt
            });
    }

    public void DeleteJoinByIdError(JoinByIdError joinByIdError)
    {
        using var connection = _dbConnectionFactory.GetDbConnection();

        const string sql = "DELETE FROM synergystats.jbid_error WHERE id = @Id";

        connection.Execute(sql, new { joinByIdError.Id });
    }

    public void ClearJoinByIdErrors()
    {
        using var connection = _dbConnectionFactory.GetDbConnection();

        // TRUNCATE empties the whole table regardless of Id.
        const string sql = "TRUNCATE synergystats.jbid_error";

        connection.Execute(sql);
    }

    public void ClearCalendarSyncStatuses()
    {
        using var connection = _dbConnectionFactory.GetDbConnection();

        const string sql = "TRUNCATE synergystats.jbid_calendarsyncstatus";

        connection.Execute(sql);
    }

    public void InsertMeetingJbidProcessingTime(MeetingJbidProcessingTime meetingJbidDuration)
    {
        using var connection = _dbConnectionFactory.GetDbConnection();

        // There is no conflict clause, so each call adds one more sample row, even for a MeetingId
        // already recorded.
        const string sql =
            @"INSERT INTO synergystats.jbid_meetingsamples (MeetingId, JbidProcessingTime)
VALUES (@MeetingId, @JbidProcessingTime)";

        connection.Execute(
            sql, new { meetingJbidDuration.MeetingId, meetingJbidDuration.JbidProcessingTime }
        );
    }

    public List<CalendarSyncIterationMetrics> GetRecentCalendarSyncIterationMetrics(
        CalendarSyncApplication application
    )
    {
        using var connection = _dbConnectionFactory.GetDbConnection();

        // The SQL picks the 30 newest runs by start time, and the list is then re-sorted oldest
        // first in memory. For example, with 45 stored runs the caller gets runs 16 to 45 in
        // ascending order.
        const string sql =
            "SELECT * FROM synergystats.calendarsynciterations WHERE Application = @application ORDER BY Starttime DESC LIMIT 30";

        var result = connection
            .Query<CalendarSyncIterationMetrics>(sql, new { application = application.ToString() })
            .OrderBy(x => x.StartTime)
            .ToList();
        
        return result;
    }

    public List<CalendarSyncStatus> GetRecentCalendarSyncStatusesWithFailures()
    {
        using var connection = _dbConnectionFactory.GetDbConnection();

        // PostgreSQL sorts NULLs first under DESC, so calendars with a null LastFailure rank ahead
        // of the most recent failures within the ten rows.
        const string sql = "SELECT * FROM synergystats.jbid_calendarsyncstatus ORDER BY LastFailure DESC LIMIT 10";

        return connection.Query<CalendarSyncStatus>(sql).ToList();
    }

    public List<MeetingJbidProcessingTime> GetRecentMeetingJbidDurations(DateTime modifiedAfter)
    {
        using var connection = _dbConnectionFactory.GetDbConnection();

        // The cutoff is inclusive: a sample modified exactly at modifiedAfter is returned.
        const string sql = "SELECT * FROM synergystats.jbid_meetingsamples WHERE ModifiedAt >= @modifiedAfter";

        return connection.Query<MeetingJbidProcessingTime>(sql, new { modifiedAfter }).ToList();
    }

    public List<JoinByIdError> GetJoinByIdErrors()
    {
        using var connection = _dbConnectionFactory.GetDbConnection();

        const string sql = "SELECT * FROM synergystats.jbid_error";

        return connection.Query<JoinByIdError>(sql).ToList();
    }

    public void RemoveOldData(CalendarSyncApplication application, DateTime deleteOlderThan)
    {
        using var connection = _dbConnectionFactory.GetDbConnection();

        // Only iterations of the given application are pruned, and a row starting exactly at the
        // cutoff survives.
        const string sqlCalendarSyncTick =
            $"DELETE FROM synergystats.calendarsynciterations WHERE Application = @application AND Starttime < @deleteOlderThan";

        connection.Execute(sqlCalendarSyncTick, new { application = application.ToString(), deleteOlderThan });

        // Meeting samples carry no application column here, so this prunes by ModifiedAt for all
        // of them whichever application is passed. The two deletes run as separate statements on
        // the one connection.
        const string deleteOldMeetingJbidProcessingTimes =
            $"DELETE FROM synergystats.jbid_meetingsamples WHERE ModifiedAt < @deleteOlderThan";

        connection.Execute(deleteOldMeetingJbidProcessingTimes, new { deleteOlderThan });
    }
}
