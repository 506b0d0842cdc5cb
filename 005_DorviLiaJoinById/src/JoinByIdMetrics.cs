using System.Linq;
using DorviLia.Appliance.Core.Library.Config.Dashboard;

namespace DorviLia.JoinById;

/// <summary>
/// Used to measure the following:
/// <para></para>
/// Activation delay - The time from when JID first observes a meeting until it provisions it.
/// <para></para>
/// Calendar sync statuses - The success rate of syncing calendars, to calculate the overall calendar sync success rate and to be able to diagnose issues for a specific calendar when needed.
/// <para></para>
/// Meeting Join By ID Processing Time Samples - The time JoinById spends processing a meeting. This can be affected by lots of external factors that we don't want to affect our telemetry too much, despite this we sample meetings to give a hint of performance, used for performance dashboards and alerts.
/// </summary>
public class JoinByIdMetrics
{
    /// <summary>
    /// One lock guards every dictionary and set below; each public method except the Enabled
    /// property takes it.
    /// </summary>
    private readonly Lock _lock = new Lock();
    /// <summary>
    /// calendar name/id -> status with the last known outcome of syncing the calendar calendar
    /// </summary>
    private Dictionary<string, CalendarSyncStatus> _calendarSyncStatuses = new Dictionary<string, CalendarSyncStatus>();

    /// <summary>
    /// The first time JoinById saw a meeting in a scan, with no recorded save.
    /// </summary>
    private Dictionary<string, DateTimeOffset> _meetingIdsFirstSeen = new Dictionary<string, DateTimeOffset>();
    /// <summary>
    /// The stored time it took JoinById to process when a meeting was seen and when it was provisioned 
    /// </summary>
    private Dictionary<string, MeetingJbidProcessingTime> _meetingProcessingTimes = new Dictionary<string, MeetingJbidProcessingTime>();
    private readonly TimeSpan _meetingSampleInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// MinValue makes the first meeting seen always sampled. After that, at most one meeting is
    /// sampled every 10 seconds: 100 meetings found in one second yield one sample.
    /// </summary>
    private DateTimeOffset _nextMeetingSampleTime = DateTimeOffset.MinValue;

    /// <summary>
    /// Calendar sync statuses that has failed that has had a success after failures
    /// </summary>
    private HashSet<string> _calendarSyncStatusKeysWasFailedNowSuccess = new HashSet<string>();
    /// <summary>
    /// Calendar Sync Statuses that has had at least one consecutive failure.
    /// </summary>
    private HashSet<string> _calendarSyncStatusKeysWithFailures = new HashSet<string>();

    /// <summary>
    /// Errors keyed by id, mutated through public methods
    /// </summary>
    private Dictionary<string, JoinByIdError> _joinByIdErrors = new Dictionary<string, JoinByIdError>
    {
        { JoinByIdMetrics.ProvisioningErrorId, new JoinByIdError(JoinByIdMetrics.ProvisioningErrorId) },
        { JoinByIdMetrics.CalendarGroupsErrorId, new JoinByIdError(JoinByIdMetrics.CalendarGroupsErrorId) }
    };

    /// <summary>
    /// Dirty keys pending save (existing entries with updated ErrorMessage)
    /// </summary>
    private HashSet<string> _joinByIdErrorKeysToSave = new HashSet<string>();

    /// <summary>
    /// The max number of calendar sync statuses in the database before deleting those without a failure.
    /// </summary>
    private const int _maxCalendarSyncStatusesInDb = 20;
    /// <summary>
    /// The number of consecutive failures a calendar sync status must have before saving it.
    /// </summary>
    private const int _consecutiveFailuresBeforeSaving = 3;
    /// <summary>
    /// Running estimate of the statuses this process has written. It starts at 0, which relies on
    /// the save service clearing the table at startup.
    /// </summary>
    private int _calendarSyncStatusesInDb = 0;

    public const string ProvisioningErrorId = "2FB7F3EC-E9F4-4F1D-BA7E-31D44C1CD840";

    public const string CalendarGroupsErrorId = "4B423E6A-1312-46C0-87FF-5F205448244D";

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Should be called when all calendars are synchronized.
    /// </summary>
    public void UpdateCalendarSyncStatus(string calendar, bool success, string? errorMessage = null)
    {
        // While disabled nothing is recorded, so the save service has nothing to persist. The
        // error methods below do not check this flag.
        if (!Enabled) return;
        using (_lock.EnterScope())
        {
            // Entries are never removed, so this dictionary holds one status per distinct calendar
            // ever reported.
            if (!_calendarSyncStatuses.TryGetValue(calendar, out var existing))
            {
                existing = new CalendarSyncStatus { Calendar = calendar };
                _calendarSyncStatuses.Add(calendar, existing);
            }

            if (success)
            {
                // Only a success that follows failures is queued, so the stored failure row can be
                // deleted. Plain successes cause no write.
                if (existing.ConsecutiveFailures > 0)
                    _calendarSyncStatusKeysWasFailedNowSuccess.Add(calendar);

                existing.ConsecutiveFailures = 0;
                existing.LastSuccess = DateTimeOffset.UtcNow;
                existing.LastErrorMessage = null;
                _calendarSyncStatusKeysWithFailures.Remove(calendar);
            }
            else
            {
                existing.ConsecutiveFailures++;
                existing.LastFailure = DateTimeOffset.UtcNow;
                existing.LastErrorMessage = errorMessage;
                // A calendar is queued only from its third consecutive failure. It stays queued
                // until a success, so every save pass can send it again.
                if (existing.ConsecutiveFailures >= _consecutiveFailuresBeforeSaving)
                    _calendarSyncStatusKeysWithFailures.Add(calendar);
            }
        }
    }

    /// <summary>
    /// Should be called when a new meeting id is discovered.
    /// <para></para>
    /// Uses an interval to only sample a certain percent of meetings. 
    /// </summary>
    public void MaybeSampleMeetingIdFirstSeen(string meetingId, DateTimeOffset firstSeen)
    {
        if (!Enabled) return;
        // The unlocked check avoids taking the lock on every call. The locked re-check stops two
        // racing threads from both sampling.
        if (_nextMeetingSampleTime < DateTimeOffset.UtcNow)
        {
            using (_lock.EnterScope())
            {
                if (_nextMeetingSampleTime < DateTimeOffset.UtcNow)
                {
                    // If this meeting is already sampled, its earlier first-seen time is kept, but
                    // the next sample time still moves forward.
                    _meetingIdsFirstSeen.TryAdd(meetingId, firstSeen);
                    _nextMeetingSampleTime = DateTimeOffset.UtcNow.Add(_meetingSampleInterval);
                }
            }
        }
    }

    /// <summary>
    /// Should be called when a meetings are provisioned.
    /// </summary>
    public void TrackMeetingIdProvisioned(IEnumerable<string> meetingIds)
    {
        if (!Enabled) return;
        using (_lock.EnterScope())
        {
            foreach (var meetingId in meetingIds)
            {
                // We might have a sample already if this is an update or a repeat
                if (_meetingIdsFirstSeen.Remove(meetingId, out var firstSeen))
                {
                    var processingTime = DateTimeOffset.UtcNow - firstSeen;
                    // If an unsaved time exists for this meeting, the first one is kept.
                    _meetingProcessingTimes.TryAdd(meetingId, new MeetingJbidProcessingTime
                    {
                        MeetingId = meetingId,
                        JbidProcessingTime = processingTime
                    });
                }
            }
        }
    }

    /// <summary>Update an error in the cache (caller should call GetJoinByIdErrorsToSave to persist).</summary>
    public void UpdateJoinByIdError(string errorId, string? errorMessage)
    {
        using (_lock.EnterScope())
        {
            // The indexer throws KeyNotFoundException for any id other than the two predefined
            // ones.
            var error = _joinByIdErrors[errorId];
            // Null and empty count as the same. Clearing an error that is already clear marks
            // nothing, so no needless delete reaches the database.
            if (string.IsNullOrEmpty(error.ErrorMessage) && string.IsNullOrEmpty(errorMessage))
                return;

            error.ErrorMessage = errorMessage;
            error.ModifiedAt = DateTimeOffset.UtcNow;
            _joinByIdErrorKeysToSave.Add(errorId);
        }
    }

    /// <summary>Clear an error in the cache (caller should call GetJoinByIdErrorsToSave to persist the removal).</summary>
    public void ClearJoinByIdError(string errorId)
    {
        UpdateJoinByIdError(errorId, null);
    }

    /// <summary>Returns the JoinById errors changed since the last call and clears the pending changes.</summary>
    public List<JoinByIdError> GetJoinByIdErrorsToSave()
    {
        using (_lock.EnterScope())
        {
            // The keys are copied and cleared under the lock, so an update arriving after this
            // call is marked for the next save. The returned objects are the cached instances
            // themselves.
            var keys = _joinByIdErrorKeysToSave.ToList();
            _joinByIdErrorKeysToSave.Clear();
            var list = new List<JoinByIdError>();
            foreach (var key in keys)
            {
                if (_joinByIdErrors.TryGetValue(key, out var e))
                    list.Add(e);
            }
            return list;
        }
    }

    /// <summary>
    /// Get all calendar sync statuses to save.
    /// Statuses that are saved are cleared except statuses that have had at least one failure that are kept until all out of date.
    /// </summary>
    public List<CalendarSyncStatus> GetCalendarSyncStatusesToSave()
    {
        using (_lock.EnterScope())
        {
            // Recovered statuses go first and ignore the cap, so their deletions are always sent.
            var keys = _calendarSyncStatusKeysWasFailedNowSuccess.ToList();
            _calendarSyncStatusKeysWasFailedNowSuccess.Clear();
            _calendarSyncStatusesInDb -= keys.Count;
            // Failing statuses fill only the room left under the cap. With 17 stored and 2
            // recovered, 15 remain and up to 5 failing statuses are added.
            if (_calendarSyncStatusesInDb < _maxCalendarSyncStatusesInDb)
            {
                // Except skips calendars already in the list, so no status is sent twice in one
                // pass.
                var remainingKeys = _calendarSyncStatusKeysWithFailures.Except(keys);
                var remainingStorage = _maxCalendarSyncStatusesInDb - _calendarSyncStatusesInDb;
                keys.AddRange(remainingKeys.Take(remainingStorage));
                _calendarSyncStatusesInDb += remainingStorage;
            }
            var list = new List<CalendarSyncStatus>();
            foreach (var key in keys)
            {
                if (_calendarSyncStatuses.TryGetValue(key, out var status))
                    list.Add(status);
            }
            return list;
        }
    }

    /// <summary>
    /// Get all meeting join by id processing times to save.
    /// </summary>
    public List<MeetingJbidProcessingTime> GetMeetingJbidProcessingTimesToSave()
    {
        using (_lock.EnterScope())
        {
            // Draining: each processing time is returned once and then removed.
            var keys = _meetingProcessingTimes.Keys.ToList();
            var list = new List<MeetingJbidProcessingTime>();
            foreach (var key in keys)
            {
                if (_meetingProcessingTimes.Remove(key, out var status))
                    list.Add(status);
            }
            return list;
        }
    }
}
