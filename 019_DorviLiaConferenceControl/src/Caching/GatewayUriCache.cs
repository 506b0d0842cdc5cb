using Microsoft.Extensions.Caching.Memory;
using DorviLia.Appliance.Core.Library.Database;

namespace DorviLia.ConferenceControl.Caching;

public class GatewayUriCache
{
    private readonly IMemoryCache _memoryCache;
    private readonly IProvisionedGatewayRepository provisionedGatewayRepository;

    public GatewayUriCache(IProvisionedGatewayRepository provisionedGatewayRepository, IMemoryCache memoryCache)
    {
        this.provisionedGatewayRepository = provisionedGatewayRepository;
        this._memoryCache = memoryCache;
    }

    /// <summary>
    /// Each URI is cached for 30 seconds per gateway id, so a repository change shows up after at
    /// most 30 seconds.
    /// </summary>
    public string getGatewayUri(string gatewayId)
    {
        string cacheKey = "gateway_" + gatewayId;

        // Try to get the data from the cache
        if (!_memoryCache.TryGetValue(cacheKey, out string gatewayUri))
        {
            var provisionedGateway = provisionedGatewayRepository.Get(gatewayId);
            gatewayUri = provisionedGateway.Uri;
            // Data not found in cache or it has expired, retrieve the data and store it in the cache
            var cacheEntryOptions = new MemoryCacheEntryOptions().SetAbsoluteExpiration(TimeSpan.FromSeconds(30));
            // The URI is stored as read, so a null URI is also served from cache until it expires.
            _memoryCache.Set(cacheKey, gatewayUri, cacheEntryOptions);
        }
        return gatewayUri;
    }
}
