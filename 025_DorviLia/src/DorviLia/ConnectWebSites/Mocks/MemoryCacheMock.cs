/*
 * Implements IMemoryCache over a plain dictionary keyed by each key's string form, so two
 * different key objects with the same ToString result share one slot. CacheEntry holds an entry's
 * key, value and expiration settings; those settings are only stored, and nothing here evicts or
 * expires items.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;

namespace DorviLia.ConnectWebSites.Mocks;

/// <summary>
/// Memory Cache mock since the default one did not work despite full configuration.
/// </summary>
public class MemoryCacheMock : IMemoryCache
{
    Dictionary<string, object> _cache { get; } = new();
    public void Dispose()
    {
        _cache.Clear();
    }

    /// <summary>
    /// The new entry is returned without being placed in the dictionary.
    /// </summary>
    public ICacheEntry CreateEntry(object key)
    {
        return new CacheEntry(key);
    }

    public void Remove(object key)
    {
        var skey = key.ToString();
        // A key whose string form is null or empty is ignored by Remove, and TryGetValue reports
        // it as absent with a null value.
        if (!string.IsNullOrEmpty(skey))
        {
            _cache.Remove(skey.ToString());
        }
    }

    public bool TryGetValue(object key, out object? value)
    {
        string? skey = key.ToString();
        if (!string.IsNullOrEmpty(skey))
        {
            return _cache.TryGetValue(skey.ToString(), out value);
        }
        else
        {
            value = null;
            return false;
        }
    }
}

internal class CacheEntry : ICacheEntry
{
    private readonly object _key;
    private object? _value;

    public CacheEntry(object key)
    {
        _key = key;
        ExpirationTokens = new List<IChangeToken>();
        PostEvictionCallbacks = new List<PostEvictionCallbackRegistration>();
    }

    public object Key
    {
        get { return _key; }
    }

    public object? Value
    {
        get { return _value; }
        set { _value = value; }
    }

    public DateTimeOffset? AbsoluteExpiration { get; set; }

    public TimeSpan? AbsoluteExpirationRelativeToNow { get; set; }

    public TimeSpan? SlidingExpiration { get; set; }

    public IList<IChangeToken> ExpirationTokens { get; }

    public IList<PostEvictionCallbackRegistration> PostEvictionCallbacks { get; }

    public CacheItemPriority Priority { get; set; }

    public long? Size { get; set; }

    public void Dispose()
    {
    }
}
