using Microsoft.Extensions.Caching.Distributed;

namespace DorviLia.ConnectWebSites.Helpers;

/// <summary>
/// Distributed token cache in order to make sure that each user is cached seperately.
/// </summary>
public class DistributedTokenCache : IDistributedCache
{
    /// <summary>
    /// Entries never expire: Set ignores its options and the refresh methods do nothing, so a value
    /// stays until removed or the instance is dropped.
    /// </summary>
    private readonly Dictionary<string, byte[]> _distributedCache = new Dictionary<string, byte[]>();

    /// <summary>
    /// Gets the value for the key.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <returns>The value.</returns>
    public byte[]? Get(string key)
    {
        // A missing key returns null, which IDistributedCache callers read as a cache miss.
        if (!_distributedCache.ContainsKey(key)) return null;
        return _distributedCache[key];
    }

    /// <summary>
    /// Gets the value for the key async.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="token">The cancellation token.</param>
    /// <returns>The value.</returns>
    public Task<byte[]?> GetAsync(
        string key,
        CancellationToken token = default)
    {
        // Completes synchronously; the cancellation token is not observed.
        return Task.FromResult(Get(key));
    }

    /// <summary>
    /// Refreshes the value indicated by the passed key.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <returns>The value.</returns>
    public void Refresh(string key)
    {
    }

    /// <summary>
    /// Refreshes the value indicated by the passed key async.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="token">The cancellation token.</param>
    /// <returns>The value.</returns>
    public Task RefreshAsync(
        string key,
        CancellationToken token = default)
    {
        // No sliding expiration is tracked, so there is nothing to extend.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Removes the value from Memory.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <returns>The value.</returns>
    public void Remove(string key)
    {
        // Removing a key that is absent does nothing and does not throw.
        _distributedCache.Remove(key);
    }

    /// <summary>
    /// Removes the value from Memory async.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="token">The cancellation token.</param>
    /// <returns>The value.</returns>
    public Task RemoveAsync(
        string key,
        CancellationToken token = default)
    {
        Remove(key);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sets the passed key async.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="value">The value.</param>
    /// <param name="options">The access information.</param>
    /// <returns>The value.</returns>
    public void Set(
        string key,
        byte[] value,
        DistributedCacheEntryOptions options)
    {
        // Overwrites any existing value for the key. The options are not stored, so expiration
        // settings have no effect.
        _distributedCache[key] = value;
    }

    /// <summary>
    /// Sets the passed key async.
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="value">The value.</param>
    /// <param name="options">The access information.</param>
    /// <param name="token">The cancellation token.</param>
    /// <returns>The value.</returns>
    public Task SetAsync(
        string key,
        byte[] value,
        DistributedCacheEntryOptions options,
        CancellationToken token = default(CancellationToken))
    {
        // Delegates to Set, so the same overwrite rule applies.
        Set(key, value, options);
        return Task.CompletedTask;
    }
}
