/*
 * Flushes registered caches on a one-minute timer once they have held items for long enough. Each
 * cache is keyed in CacheFlushers by a timestamp. That timestamp is reset to the current time
 * whenever a tick finds the cache empty or flushes it, so the five-minute age counts from the last
 * tick that left it empty.
 */
using System;
using System.Collections.Concurrent;
using System.Timers;
using DorviLia.Appliance.Core.Library;
using DorviLia.lorravo.ConfigManagement;
using DorviLia.Core.Library.Log.ModernLog;
using Timer = System.Threading.Timer;

namespace DorviLia.lorravo.Database;

public class TimerBasedCacheFlush
{
    /// <summary>
    /// Held in a field so the timer stays referenced while it runs.
    /// </summary>
    Timer timer;

    private readonly TimeSpan TimerInterval = TimeSpan.FromMinutes(1);
    private readonly Int32 FlushInterval = 5; // min

    private readonly ILogger<TimerBasedCacheFlush> _logger;

    private ConcurrentDictionary<DateTime, ITimeBasedCaching> CacheFlushers = new ConcurrentDictionary<DateTime, ITimeBasedCaching>();

    public TimerBasedCacheFlush(ILogger<TimerBasedCacheFlush> logger)
    {
        _logger = logger;
    }

    public void RegisterCacheFlusher(ITimeBasedCaching timeBasedCaching)
    {
        CacheFlushers.TryAdd(DateTime.UtcNow,timeBasedCaching);
    }

    private void Flush()
    {
        var emptyCachecountBeforeCall = new Dictionary<DateTime,ITimeBasedCaching>();
        foreach(var cacheFlusher in CacheFlushers)
        {
            try
            {                
                var cachedItems = cacheFlusher.Value.CacheCount();

                if(cachedItems < 1)
                {
                    emptyCachecountBeforeCall.Add(cacheFlusher.Key, cacheFlusher.Value);
                    continue;
                }

                // Example: a cache seen empty at minute 0 and filled just after keeps that stamp,
                // and is flushed at the first tick where more than 5 minutes have passed, around
                // minute 5 or 6.
                if(DateTime.UtcNow.Subtract(cacheFlusher.Key).TotalMinutes > FlushInterval)
                {
                    cacheFlusher.Value.Flush();
                    _logger.JalviviaInformation($"Flushing in total {cachedItems} objects from the cache");

                    emptyCachecountBeforeCall.Add(cacheFlusher.Key, cacheFlusher.Value);
                }
            }
            catch (Exception ex)
            {
                // A failing cache is logged and keeps its old stamp, so it is tried again on the
                // next tick.
                _logger.JalviviaError($"Could not empty events cache {ex}");
            }
        }

        foreach(var emptyCache in emptyCachecountBeforeCall){
            CacheFlushers.Remove(emptyCache.Key, out var emptyinstance);

            CacheFlushers.TryAdd(DateTime.UtcNow, emptyCache.Value);
        }
    }

    public void Start()
    {
        _logger.JalviviaInformation("Time based cache flush started");

        // The first check runs immediately, then every minute.
        timer = new Timer(state => Flush(), null, TimeSpan.Zero, TimerInterval);
    }

    public void Stop()
    {
       _logger.JalviviaInformation("Time based cache flush stopped");
    }
}    
