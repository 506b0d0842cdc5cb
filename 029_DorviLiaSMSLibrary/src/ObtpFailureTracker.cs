/*
 * Counts failures per video system id from the first one onward and reports when a notification is
 * due, until ClearFailures resets that id.
 */
using System.Collections.Concurrent;

namespace DorviLia.SMS.Library;

public class ObtpFailureTracker
{
    private static readonly TimeSpan DefaultNotificationGracePeriod = TimeSpan.FromMinutes(10);
    private const int DefaultMinFailuresBeforeNotify = 3;

    private readonly ConcurrentDictionary<string, (int FailureCount, DateTime FirstFailure)> _failures = new();

    public bool RecordFailure(string videoSystemId, TimeSpan? gracePeriod = null, int? minFailures = null)
    {
        var grace = gracePeriod ?? DefaultNotificationGracePeriod;
        var min = minFailures ?? DefaultMinFailuresBeforeNotify;

        var entry = _failures.AddOrUpdate(
            videoSystemId,
            _ => (1, DateTime.UtcNow),
            (_, existing) => (existing.FailureCount + 1, existing.FirstFailure));

        // Both limits must hold. With the defaults, failures at 0, 2 and 4 minutes give false
        // (count 3, but only 4 minutes elapsed), while one at 11 minutes gives true, and so does
        // each later failure until the id is cleared.
        return entry.FailureCount >= min && DateTime.UtcNow - entry.FirstFailure >= grace;
    }

    public void ClearFailures(string videoSystemId)
    {
        _failures.TryRemove(videoSystemId, out _);
    }
}
