/*
 * Runs as a hosted service that refreshes the search cache on its own thread. Each pass clears the
 * cache first if a clear was requested, then refreshes all conferences, all inside a profiler
 * session. The thread then waits up to 10 seconds. StopAsync and Dispose cancel the shared token
 * and signal the event, so the loop wakes and exits.
 */
using DorviLia.Appliance.Core.Library.Profiling;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConferenceControl.Caching;

public class ActiveCallsSearchCacheRefresher : IHostedService, IDisposable
{
    private readonly ILogger<ActiveCallsSearchCacheRefresher> _logger;
    /// <summary>
    /// Lets StopAsync and Dispose wake the worker at once instead of after the full 10-second wait.
    /// </summary>
    private readonly AutoResetEvent autoResetEvent = new(false);
    private CancellationTokenSource _cts = new();
    private Thread? Worker;
    private readonly IMiniProfiler _miniProfiler;
    /// <summary>
    /// Volatile because it is read on the worker thread. It is reset only after Clear returns, so a
    /// failed clear is tried again on the next pass.
    /// </summary>
    private volatile bool ClearCacheNextRun;

    public ActiveCallsSearchCacheWrapper SearchCache { get; }

    public ActiveCallsSearchCacheRefresher(ActiveCallsSearchCacheWrapper searchCache, IMiniProfiler miniProfiler, ILogger<ActiveCallsSearchCacheRefresher> logger)
    {
        SearchCache = searchCache;
        _miniProfiler = miniProfiler;
        _logger = logger;
    }

    public void Dispose()
    {
        _cts.Cancel();
        autoResetEvent.Set();
        // The 2-second timeout keeps Dispose from blocking indefinitely while a refresh is still
        // running.
        Worker?.Join(2000);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.JalviviaInformation("Refresher start");
        // A dedicated thread is used because each pass blocks on async calls with GetResult.
        Worker = new Thread(RefreshCache);
        Worker.Name = "Search Cache";
        Worker.Start();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.JalviviaInformation("Refresher stop");
        _cts.Cancel();
        autoResetEvent.Set();
        return Task.CompletedTask;
    }

    #region Implementation Details

    private void RefreshCache(object? state)
    {
        // Cancellation is checked only here, so a pass that is already running finishes before the
        // loop exits.
        while (!_cts.IsCancellationRequested)
        {
            _miniProfiler.Start("ActiveCallsSearchCacheRefresher");

            try
            {
                if (ClearCacheNextRun)
                {
                    SearchCache.Clear().GetAwaiter().GetResult();
                    ClearCacheNextRun = false;
                }

                using ( _miniProfiler.Step("RefreshAllConferences"))
                {
                    SearchCache.RefreshAllConferences(_cts.Token).GetAwaiter().GetResult();
                }

            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                // expected during service shutdown; swallow and exit loop
            }
            catch (Exception e) 
            { 
                // Other failures are logged and the loop carries on with the next pass.
                _logger.JalviviaError(e, "Error while refreshing cache");
            }
            finally
            {
                // Runs on every path, so each Start is paired with a Stop.
                _miniProfiler.Stop();
            }

            // Returns early when signalled; otherwise the next pass starts after 10 seconds.
            autoResetEvent.WaitOne(TimeSpan.FromSeconds(10));
        }
    }


    #endregion Implementation Details

}
