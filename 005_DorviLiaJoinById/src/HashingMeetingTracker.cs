/*
 * Remembers which calendar event and meeting combinations have already been handled, so that
 * repeated calendar reads can skip them. MeetingIsAlreadySeen only checks the cache and counts
 * hits and misses, while Add records the entry, so callers check first and add after handling.
 * Both methods derive the same key through GetCacheKey.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Graph.Models;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;

namespace DorviLia.JoinById;

/// <summary>
/// Keeps track of items already seen by hashing them and storing
/// the hash in a MemoryCache.
/// </summary>
public class HashingMeetingTracker : IMeetingTracker
{
    private readonly IMemoryCache _cache;
    /// <summary>
    /// Each lookup that finds an entry resets its 30-minute timer, so an entry expires only after
    /// 30 minutes without being checked.
    /// </summary>
    private readonly MemoryCacheEntryOptions _cacheEntryOptions = new()
    {
        SlidingExpiration = TimeSpan.FromMinutes(30),
    };

    public HashingMeetingTracker(IMemoryCache memoryCache)
    {
        _cache = memoryCache;
    }

    private string GetCacheKey(Microsoft.Graph.Models.Event ev, MatchingResult matchingResult)
    {
        var builder = new StringBuilder();
        builder.Append(ev.Start.ToDateTimeOffset().ToString("O"));
        builder.Append("_");
        builder.Append(matchingResult.MatchingResults_primary.MeetingUrl);
        builder.Append("_");
        builder.Append(matchingResult.MatchingResults_primary.MeetingId);
        builder.Append("_");
        builder.Append(matchingResult.MatchingResults_primary.MeetingPassword);
        // The key joins the event start as an ISO 8601 round-trip string with the primary result's
        // URL, ID and password, separated by underscores, then hashes the result with SHA-384; a
        // change in any of these parts produces a new key.
        return Encoding.UTF8.GetString(SHA384.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    public bool MeetingIsAlreadySeen(Microsoft.Graph.Models.Event ev, MatchingResult matchingResult)
    {
        var key = GetCacheKey(ev, matchingResult);
        if (_cache.TryGetValue(key, out _))
        {
            Metrics.CacheHits.Add(1);
            return true;
        }

        Metrics.CacheMisses.Add(1);
        return false;
    }

    public void Add(Microsoft.Graph.Models.Event ev, MatchingResult matchingResult)
    {
        var key = GetCacheKey(ev, matchingResult);
        _cache.Set(key, true, _cacheEntryOptions);
    }
}
