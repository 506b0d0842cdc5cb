using DorviLia.Appliance.Core.Library.Config.Dashboard;

namespace DorviLia.Appliance.Core.Library.Database;

/// <summary>
/// Dashboard figures for calendar sync and join-by-id processing. Upserts replace the stored entry
/// for the same key. Clear* methods empty a whole set, while Delete* methods remove one given
/// entry.
/// </summary>
public interface IDashboardMetricsRepository
{
    List<CalendarSyncIterationMetrics> GetRecentCalendarSyncIterationMetrics(CalendarSyncApplication application);

    /// <summary>
    /// Gets most recent rows of data from meeting_jbid_processing_time table.
    /// </summary>
    /// <param name="modifiedAfter">Time filter - to only get rows after the supplied date/time</param>
    /// <returns>List of MeetingJbidProcessingTime</returns>
    List<MeetingJbidProcessingTime> GetRecentMeetingJbidDurations(DateTime modifiedAfter);

    /// <summary>
    /// Gets the most recent calendar_sync_statuses from the database -
    /// where status_start_time is newer than an hour and status_failed is true
    /// </summary>
    /// <returns>List of CalendarSyncStatus</returns>
    List<CalendarSyncStatus> GetRecentCalendarSyncStatusesWithFailures();
    void UpsertCalendarSyncIterationMetrics(CalendarSyncIterationMetrics metrics);
    void UpsertCalendarSyncStatus(CalendarSyncStatus calendarSyncStatus);

    void DeleteCalendarSyncStatus(CalendarSyncStatus calendarSyncStatus);
    void UpsertJoinByIdError(JoinByIdError joinByIdError);
    void DeleteJoinByIdError(JoinByIdError joinByIdError);
    void ClearJoinByIdErrors();
    void ClearCalendarSyncStatuses();
    /// <summary>
    /// Insert rather than upsert, so every processing time is its own row for
    /// GetRecentMeetingJbidDurations.
    /// </summary>
    void InsertMeetingJbidProcessingTime(MeetingJbidProcessingTime meetingJbidDuration);
    /// <summary>
    /// Each call covers one application, so clean up every application separately.
    /// </summary>
    void RemoveOldData(CalendarSyncApplication application, DateTime deleteOlderThan);

    List<JoinByIdError> GetJoinByIdErrors();
}
