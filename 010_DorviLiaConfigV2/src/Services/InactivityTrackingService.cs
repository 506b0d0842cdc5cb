/*
 * Tracks activity per session id: it counts attached circuits, decides expiry from a per-session
 * inactivity timeout, and prunes long-detached sessions from a timer that fires every minute.
 * Register and Unregister adjust the circuit count. RecordActivity refreshes the timestamp unless
 * the session has already expired, and IsExpired reports expiry. All state lives in one dictionary
 * guarded by a single lock, and all times come from the injected TimeProvider.
 */
namespace DorviLia.ConfigV2.Services;

public sealed class InactivityTrackingService : IDisposable
{
    public static readonly TimeSpan DefaultInactivityTimeout = TimeSpan.FromMinutes(120);

    private static readonly TimeSpan UnusedSessionRetention = TimeSpan.FromHours(1);

    private readonly TimeProvider _timeProvider;
    private readonly ITimer _cleanupTimer;
    private readonly object _sync = new();
    /// <summary>
    /// Keys compare ordinally, so ids that differ only in case are separate sessions.
    /// </summary>
    private readonly Dictionary<string, SessionActivity> _sessions = new(StringComparer.Ordinal);

    public InactivityTrackingService(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
        _cleanupTimer = timeProvider.CreateTimer(
            _ => Cleanup(),
            state: null,
            dueTime: TimeSpan.FromMinutes(1),
            period: TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// A repeat registration only adds a circuit, and the timeout passed on later calls is ignored.
    /// A null, zero or negative timeout uses the 120-minute default.
    /// </summary>
    public void Register(string sessionId, TimeSpan? inactivityTimeout = null)
    {
        lock (_sync)
        {
            if (!_sessions.TryGetValue(sessionId, out var session))
            {
                session = new SessionActivity
                {
                    LastActivity = _timeProvider.GetTimestamp(),
                    InactivityTimeout = inactivityTimeout > TimeSpan.Zero
                        ? inactivityTimeout.Value
                        : DefaultInactivityTimeout
                };
                _sessions.Add(sessionId, session);
            }

            session.CircuitCount++;
        }
    }

    public bool RecordActivity(string sessionId)
    {
        lock (_sync)
        {
            // Unknown and expired sessions both return false, and later activity never revives an
            // expired session.
            if (!_sessions.TryGetValue(sessionId, out var session) || HasExpired(session))
            {
                return false;
            }

            session.LastActivity = _timeProvider.GetTimestamp();
            return true;
        }
    }

    public bool IsExpired(string sessionId)
    {
        lock (_sync)
        {
            return !_sessions.TryGetValue(sessionId, out var session) || HasExpired(session);
        }
    }

    public void Unregister(string sessionId)
    {
        lock (_sync)
        {
            // Calls made once the count is already zero are ignored. When the last circuit leaves,
            // DetachedAt starts the one-hour retention clock used by Cleanup.
            if (_sessions.TryGetValue(sessionId, out var session) && session.CircuitCount > 0)
            {
                session.CircuitCount--;
                if (session.CircuitCount == 0)
                {
                    session.DetachedAt = _timeProvider.GetTimestamp();
                }
            }
        }
    }

    private bool HasExpired(SessionActivity session)
    {
        // Expiry is sticky: the |= keeps Expired true once set, even if LastActivity changes
        // later. Re-registering does not clear it either, because Register reuses the existing
        // entry.
        session.Expired |= _timeProvider.GetElapsedTime(session.LastActivity) >= session.InactivityTimeout;
        return session.Expired;
    }

    private void Cleanup()
    {
        lock (_sync)
        {
            // Only sessions with no circuits that have been detached for at least an hour are
            // removed, so an expired session that still has circuits stays. ToArray snapshots the
            // keys so that removal does not alter the dictionary while it is being enumerated.
            foreach (var sessionId in _sessions
                .Where(entry => entry.Value.CircuitCount == 0 &&
                    _timeProvider.GetElapsedTime(entry.Value.DetachedAt) >= UnusedSessionRetention)
                .Select(entry => entry.Key)
                .ToArray())
            {
                _sessions.Remove(sessionId);
            }
        }
    }

    /// <summary>
    /// Only the cleanup timer is stopped; the tracked sessions stay in memory.
    /// </summary>
    public void Dispose() => _cleanupTimer.Dispose();

    private sealed class SessionActivity
    {
        public TimeSpan InactivityTimeout { get; init; }
        public long LastActivity { get; set; }
        public long DetachedAt { get; set; }
        public int CircuitCount { get; set; }
        public bool Expired { get; set; }
    }
}
