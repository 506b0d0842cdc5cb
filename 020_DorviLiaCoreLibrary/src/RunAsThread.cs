/*
 * Base class for a service that calls WorkerLoop repeatedly on its own named thread, pausing an
 * interval between calls. The loop counts runs, logs WorkerLoop exceptions instead of stopping,
 * and prints timing stats every five minutes. One ManualResetEventSlim serves as both the
 * interruptible sleep and the suspend gate, so Resume, Terminate and Dispose wake the thread by
 * setting it. An optional cancellation token is checked around each run and ends the thread
 * through Terminate.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using static DorviLia.Core.Library.Log.ModernLog.LoggerMethodnameExtensions;

namespace DorviLia.Core.Library;

public abstract class RunAsThread : IDisposable
{
    protected readonly ILogger _logger;
    /// <summary>
    /// Shared by every instance and appended to the thread name, so services built one after
    /// another with the same name get "Poller0", "Poller1" and so on.
    /// </summary>
    private static int _threadIndex;
    private readonly object _terminateLock = new();

    public bool IsSuspended { get; private set; }
    private int _runIntervalMs = 10_000;
    private readonly string _threadName = "RunAsThread";
    private long _lastExecutionTimeMs;
    private long _totalExecutionTimeMs;
    private readonly ManualResetEventSlim _threadWaiter = new();
    public long IterationCount;
    public long CompletedIterationsCount;
    /// <summary>
    /// Stays true until the first WorkerLoop call ends, which keeps WaitForWorkerLoopToComplete
    /// waiting before the thread has run once.
    /// </summary>
    private bool _isFirstRun = true;
    
    private DateTime _threadStartedAt;
    public bool IsTerminated;

    private Thread _backgroundThread;
    private bool _isWorkerLoopRunning;
    private readonly bool _asMilliseconds;

    private readonly int _statsPrintIntervalMinutes = 5;
    private DateTime _lastStatsPrintTimestamp;
    protected bool IsIntervalStatusPrintMuted;
    /// <summary>
    /// When set, the pause after a run is the interval minus that run's duration instead of the
    /// full interval.
    /// </summary>
    private readonly bool _intervalShouldSubtractWorkTime;
    protected CancellationToken? CancellationToken;

    // This is the main thread, its called many times during this threads lifecycle,
    // This should never be void, but instead be structured as a try/catch/finally loop
    // ------------------------------------------------------------------------------------------------------------------
    protected abstract void WorkerLoop();

    // Called during termination of this service
    // Use this to release any resources that you have created. eg DateBase.
    // ------------------------------------------------------------------------------------------------------------------
    protected abstract void InnerTermination();

    // ------------------------------------------------------------------------------------------------------------------
    protected RunAsThread(
        ILogger logger,
        string threadName,
        int interval = 10,
        bool asMilliseconds = false,
        bool startSuspended = false,
        bool intervalShouldSubtractWorkTime = false,
        CancellationToken? cancellationToken = null)
    {
        _logger = logger;
        CancellationToken = cancellationToken;
        _intervalShouldSubtractWorkTime = intervalShouldSubtractWorkTime;
        _lastStatsPrintTimestamp = DateTime.UtcNow;
        _asMilliseconds = asMilliseconds;
        // interval is in seconds unless asMilliseconds, e.g. 10 becomes 10000 ms.
        if (asMilliseconds)
        {
            _runIntervalMs = interval;
        }
        else
        {
            _runIntervalMs = interval * 1000;
        }

        _threadName = threadName + _threadIndex;
        
        // Interlocked is used for atomic builtin types. Is switched internally to cpu operation
        Interlocked.Increment(ref _threadIndex);

        if (!startSuspended)
        {
            // The thread starts inside this base constructor, before a derived constructor body
            // has run; with startSuspended nothing starts until Resume.
            CreateBackgroundThread();
        }
    }

    private void CreateBackgroundThread()
    {
        _backgroundThread = new Thread(InnerWorkerLoop) { Name = _threadName };
        _backgroundThread.Start();
        _threadStartedAt = DateTime.UtcNow;
    }

    // ------------------------------------------------------------------------------------------------------------------
    private long GetAverageExecutionTimeMs()
    {
        // Integer division by IterationCount, which is at least 1 when stats print because it is
        // increased before each run.
        return _totalExecutionTimeMs / IterationCount;
    }



    // this is the entire forever loop in a neat wrapper
    // ------------------------------------------------------------------------------------------------------------------
    private void InnerWorkerLoop()
    {
        if (CancellationToken?.IsCancellationRequested == true)
        {
            Terminate();
            return;
        }
        
        // A 100 ms delay before the first run; the thread was started from the base constructor,
        // so derived setup may still be in progress.
        Thread.Sleep(100);

        while (!IsTerminated)
        {
            try
            {
                // A suspended thread parks here until Resume, Terminate or Dispose sets the event;
                // continue then re-checks IsTerminated and IsSuspended before any run.
                if (IsSuspended)
                {
                    PreSuspend();
                    _threadWaiter.Wait();
                    PreResume();
                    continue;
                }
            }
            catch
            {
                // ignored
            }

            if (CancellationToken?.IsCancellationRequested == true)
            {
                Terminate();
                return;
            }

            var startTime = DateTime.UtcNow;
            // Counted before the run so the average includes failed runs; CompletedIterationsCount
            // only grows when WorkerLoop returns normally.
            IterationCount++;

            try
            {
                _isWorkerLoopRunning = true;
                WorkerLoop();
                CompletedIterationsCount++;
            }
            catch (Exception exception)
            {
                // Exceptions are logged and the loop goes on, so a failing WorkerLoop is called
                // again after the usual pause.
                _logger.JalviviaError(exception, _threadName + ".WorkerLoop() failed.");
            }
            finally
            {
                _isWorkerLoopRunning = false;
                _isFirstRun = false;
                _lastExecutionTimeMs = (long) Math.Round((DateTime.UtcNow - startTime).TotalMilliseconds);
                _totalExecutionTimeMs += _lastExecutionTimeMs;
            }

            try
            {
                if (!IsIntervalStatusPrintMuted)
                {
                    if (DateTime.UtcNow > _lastStatsPrintTimestamp.ToUniversalTime().AddMinutes(_statsPrintIntervalMinutes))
                    {
                        PrintThreadStats();
                        _lastStatsPrintTimestamp = DateTime.UtcNow;
                    }
                }

                if (CancellationToken?.IsCancellationRequested == true)
                {
                    // Returns without calling PostTermination; only leaving the while loop reaches
                    // it.
                    Terminate();
                    return;
                }

                if (_intervalShouldSubtractWorkTime)
                {
                    // Example with a 10000 ms interval: a 3000 ms run sleeps 7000 ms, and a run of
                    // 10000 ms or more sleeps only 50 ms.
                    if (_lastExecutionTimeMs >= _runIntervalMs)
                    {
                        Sleep(50);
                    }
                    else
                    {
                        var sleepTimeInMilliseconds = Convert.ToInt32(_runIntervalMs - _lastExecutionTimeMs);
                        if (sleepTimeInMilliseconds > 0)
                        {
                            Sleep(sleepTimeInMilliseconds);
                        }
                    }
                }
                else
                {
                    Sleep(_runIntervalMs);
                }
                
                // Without this, one Set would leave the event signalled and every later sleep
                // would return at once.
                _threadWaiter.Reset();
            }
            catch (Exception exception)
            {
                _logger.JalviviaError(exception, "WorkerLoop().ThreadWaiter for '" + _threadName + "' failed");
            }
        }

        PostTermination();
    }

    // ------------------------------------------------------------------------------------------------------------------
    private void PrintThreadStats()
    {
        _logger.JalviviaDebug($"Thread Stats: {_threadName}.WorkerLoop() was Executed {IterationCount} times, last run took {_lastExecutionTimeMs}ms, average execution time is {GetAverageExecutionTimeMs()}ms, total time spend executing this thread is {_totalExecutionTimeMs}ms");
    }

    public void WaitForWorkerLoopToComplete()
    {
        // Polls every 50 ms; it returns only after one run has finished and none is in progress,
        // and never returns if the thread was never started.
        while (_isWorkerLoopRunning || _isFirstRun)
        {
            Thread.Sleep(50);
        }
    }

    private void Sleep(int sleepTimeInMilliseconds)
    {
        if (CancellationToken.HasValue)
        {
            try
            {
                // Cancellation wakes the wait through OperationCanceledException, which is
                // swallowed; the loop's next token check then terminates.
                _threadWaiter.Wait(sleepTimeInMilliseconds, CancellationToken.Value);
            }
            catch (OperationCanceledException)
            {
                // Break pattern and continue to Terminate
            }
        }
        else
        {
            _threadWaiter.Wait(sleepTimeInMilliseconds);
        }
    }

    // ------------------------------------------------------------------------------------------------------------------
    public void Terminate()
    {
        lock (_terminateLock)
        {
            // The lock lets only the first caller go on to the shutdown below.
            if (IsTerminated)
                return;

            IsTerminated = true;
        }

        // Shutdown runs on a pool thread so Terminate returns at once, including when called from
        // the worker thread itself; InnerTermination may run while a WorkerLoop call is still in
        // progress.
        Task.Run(() =>
        {
            try
            {
                InnerTermination();
            }
            catch (Exception e)
            {
                _logger.JalviviaWarning(e, "During termination of " + _threadName + ", an exception was thrown");
            }
            
            // Wakes a sleeping or suspended worker so it sees IsTerminated, then waits up to 10
            // seconds for it to exit.
            _threadWaiter.Set();
            _backgroundThread.Join(TimeSpan.FromSeconds(10));
        });
    }

    // ------------------------------------------------------------------------------------------------------------------
    public void Suspend()
    {
        // Takes effect at the top of the next iteration, after the current sleep; the Reset keeps
        // a stale signal from skipping the suspend wait.
        IsSuspended = true;
        _threadWaiter.Reset();
    }

    // ------------------------------------------------------------------------------------------------------------------
    public void Resume()
    {
        // Built with startSuspended, no thread exists yet, so the first Resume calls PreResume and
        // starts it.
        if (_backgroundThread == null)
        {
            PreResume();
            CreateBackgroundThread();
            return;
        }

        IsSuspended = false;
        _threadWaiter.Set();
    }

    // ------------------------------------------------------------------------------------------------------------------
    protected long GetAgeInSec()
    {
        return (long) (DateTime.UtcNow - _threadStartedAt).TotalSeconds;
    }

    // ------------------------------------------------------------------------------------------------------------------
    protected virtual void PostTermination()
    {
    }

    // ------------------------------------------------------------------------------------------------------------------
    protected virtual void PreSuspend()
    {
    }

    // ------------------------------------------------------------------------------------------------------------------
    protected virtual void PreResume()
    {
    }

    // ------------------------------------------------------------------------------------------------------------------
    public void Dispose()
    {
        // Matched by thread name, so Dispose from inside WorkerLoop throws instead of terminating.
        if (Thread.CurrentThread.Name == _threadName)
        {
            throw new Exception("You cant call Dispose() from your own thread");
        }

        Terminate();

        var savedIntervalMs = _runIntervalMs;
        _runIntervalMs = 10;
        // Wakes the worker at once rather than waiting for the pool task started by Terminate.
        _threadWaiter.Set();
        _runIntervalMs = savedIntervalMs;
    }

    // ------------------------------------------------------------------------------------------------------------------
    ~RunAsThread()
    {
        // Calls Terminate in case Dispose was never called; after a Dispose it returns at once.
        Terminate();
    }
}
