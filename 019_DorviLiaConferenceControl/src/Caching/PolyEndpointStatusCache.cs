/*
 * Keeps per-endpoint state in IMemoryCache under keys built from "poly_", the endpoint id and a
 * suffix. The muted flag and the connected URI share an options object with a one-hour sliding
 * expiry, and their getters create a default entry when none exists. The should-check flag has a
 * one-minute absolute expiry. ClearCache removes only the muted and URI entries.
 */
using Microsoft.Extensions.Caching.Memory;

namespace DorviLia.ConferenceControl.Caching;

public class PolyEndpointStatusCache
{
    private MemoryCacheEntryOptions _cacheEntryOptions = new MemoryCacheEntryOptions().SetSlidingExpiration(TimeSpan.FromHours(1));
    private readonly IMemoryCache _memoryCache;

    public PolyEndpointStatusCache(IMemoryCache memoryCache)
    {
        _memoryCache = memoryCache;
    }

    public void ClearCache(string endpointId)
    {
        _memoryCache.Remove("poly_" + endpointId + "_muted");
        _memoryCache.Remove("poly_" + endpointId + "_connecteduri");
    }

    public bool ShouldCheckEndpoint(string endpointId)
    {
        string key = "poly_" + endpointId + "_shouldcheck";
        // Get<bool> returns false when the key is missing, so this is true only within one minute
        // after SetShouldCheckEndpoint.
        return _memoryCache.Get<bool>(key);
    }

    public void SetShouldCheckEndpoint(string endpointId)
    {
        string key = "poly_" + endpointId + "_shouldcheck";
        var options = new MemoryCacheEntryOptions().SetAbsoluteExpiration(TimeSpan.FromMinutes(1));
        _memoryCache.Set(key, true, options);
    }

    public bool IsEndpointMuted(string endpointId)
    {
        string key = "poly_" + endpointId + "_muted";
        // A first read stores false, so later reads return that cached false until
        // SetIsEndpointMuted or ClearCache changes it.
        return _memoryCache.GetOrCreate<bool>(key, entry =>
        {
            entry.SetOptions(_cacheEntryOptions);
            return false;
        });
    }

    public void SetIsEndpointMuted(string endpointId, bool value)
    {
        string key = "poly_" + endpointId + "_muted";
        _memoryCache.Set(key, value, _cacheEntryOptions);
    }

    public string GetEndpointConnectedUri(string endpointId)
    {
        string key = "poly_" + endpointId + "_connecteduri";

        // An unknown endpoint reads as an empty string, and that value is cached under the
        // one-hour sliding expiry.
        return _memoryCache.GetOrCreate<string>(key, entry =>
        {
            entry.SetOptions(_cacheEntryOptions);
            return "";
        });
    }

    public void SetEndpointConnectedUri(string endpointId, string value)
    {
        string key = "poly_" + endpointId + "_connecteduri";
        _memoryCache.Set(key, value, _cacheEntryOptions);
    }
}
