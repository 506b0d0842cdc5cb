/*
 * Holds Google OAuth callback results keyed by state until a caller takes them. Each Store
 * replaces any entry for the same state and prunes entries received more than 15 minutes earlier.
 */
using System.Collections.Concurrent;

namespace DorviLia.ConfigV2.Helpers;

public class GoogleOAuthStateStore
{
    private readonly ConcurrentDictionary<string, GoogleOAuthCallbackResult> _callbacks = new();

    public void Store(string state, GoogleOAuthCallbackResult result)
    {
        _callbacks[state] = result;

        var cutoff = DateTimeOffset.UtcNow.AddMinutes(-15);
        foreach (var stale in _callbacks.Where(x => x.Value.ReceivedAt < cutoff).ToList())
        {
            _callbacks.TryRemove(stale.Key, out _);
        }
    }

    public bool TryConsume(string state, out GoogleOAuthCallbackResult result)
    {
        // Consuming removes the entry, so a state can be redeemed once; a second call returns
        // false.
        return _callbacks.TryRemove(state, out result);
    }
}

public class GoogleOAuthCallbackResult
{
    public string Code { get; set; }
    public string Error { get; set; }
    public string ErrorDescription { get; set; }
    public DateTimeOffset ReceivedAt { get; set; } = DateTimeOffset.UtcNow;
}
