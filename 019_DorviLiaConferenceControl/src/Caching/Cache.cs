/*
 * Keeps one bridge object per enabled bridge configuration and caches bridge queries in the shared
 * app cache. The constructor builds the bridges from the configuration. Participant details are
 * kept for two seconds and dial-out nodes for thirty minutes. ClearDialOutNodesCache builds the
 * same key as GetDialOutNodes, so the next call fetches the nodes from the bridge again.
 */
using LazyCache;
using DorviLia.ConferenceControl.Models;
using DorviLia.ConferenceControl.Models.Bridge;
using DorviLia.ConferenceControl.Models.Config;
using System.Collections.Concurrent;

namespace DorviLia.ConferenceControl.Caching;
using Config = DorviLia.ConferenceControl.Models.Config.Config;

public class Cache
{
    public ConcurrentDictionary<string, IBridge> Bridges { get; } = new ConcurrentDictionary<string, IBridge>();

    private IAppCache MemoryCache { get; }
    private ILogger<Cache> Logger { get; }
    private IBridgeFactory BridgeFactory { get; }
    private Config Config { get; }
    public string? NodeOverride { get; private set; }

    public Cache(IAppCache memoryCache, Config config, ILogger<Cache> logger, IBridgeFactory bridgeFactory)
    {
        MemoryCache = memoryCache;
        Logger = logger;
        BridgeFactory = bridgeFactory;
        Config = config;
        InitBridges();
    }

    private void InitBridges()
    {
        Bridges.Clear();
        foreach (var b in Config.BridgeConfigs)
        {
            if (b.Disabled == false)
            {
                // TryAdd keeps the first bridge for a repeated Id, although the factory still runs
                // for the later one.
                Bridges.TryAdd(b.Id, BridgeFactory.CreateBridge(b));
            }
        }
        // NodeOverride is "Location" when at least one created bridge is a BridgePexip, and null
        // otherwise.
        if (Bridges.Values.Any(x => x is BridgePexip))
        {
            NodeOverride = "Location";
            return;
        }

        NodeOverride = null;
    }

    public async Task<Participant> GetParticipantWithStatistics(IBridge bridge, string participantId)
    {
        // The key holds only the participant id, so a second call for the same id within two
        // seconds gets the cached entry, whichever bridge is passed.
        var key = "participantdetails_" + participantId;
        return await MemoryCache.GetOrAddAsync(key, () => bridge.GetParticipantDetailsAsync(participantId), DateTimeOffset.UtcNow.Add(TimeSpan.FromSeconds(2)));
    }

    public async Task<Dictionary<string, string>> GetDialOutNodes(IBridge bridge)
    {
        var key = "bridgedialoutnodes_" + bridge.Id;
        return await MemoryCache.GetOrAddAsync(key, () => bridge.GetDialOutNodesAsync(), DateTimeOffset.UtcNow.AddMinutes(30));
    }

    public void ClearDialOutNodesCache(string bridgeId)
    {
        string key = "bridgedialoutnodes_" + bridgeId;
        MemoryCache.Remove(key);
    }
}
