/*
 * Base for background workers that run WorkerLoop on a dedicated named thread once per
 * RunIntervalSeconds; the class can also be hosted through IHostedService. Each pass is timed into
 * LastExecutionTimeMs, TotalExecutionTimeMs and IterationCount, and stats are logged every tenth
 * pass. A single ManualResetEventSlim serves both as the interval timer and as the suspend gate,
 * so Terminate and Resume wake the thread by setting it. Dispose, also reached through StopAsync,
 * ends the loop and waits for the thread, and must be called from another thread.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.SMS.Library
{
    public abstract class RunAsThread : IHostedService
    {
        private readonly ILogger _logger;
        public long LastExecutionTimeMs = 0;
        public long TotalExecutionTimeMs = 0;
        public long IterationCount = 0;
        private DateTime ThreadStartedAt;
        public volatile bool IsTerminated = false;
        protected Thread BackgroundThread;
        protected bool IsWorkerloopRunning = false;

        public abstract void WorkerLoop();

        /// <summary>
        /// Cancelled by Terminate. A WorkerLoop that passes this token on gets an
        /// OperationCanceledException, which the loop swallows because IsTerminated is already
        /// true.
        /// </summary>
        protected CancellationToken StopThreadCancellationToken
        {
            get { return stopThreadCts.Token; }
        }

        public int RunIntervalSeconds = 10;
        public readonly string ThreadName = "RunAsThread";
        private ManualResetEventSlim ThreadWaiter = new ManualResetEventSlim();
        private bool IsFirstRun = true;
        private CancellationTokenSource stopThreadCts = new CancellationTokenSource();
        private bool IsSuspended = false;

        /// <summary>
        /// The thread is created here but not started; Start or StartAsync starts it, and a thread
        /// cannot be started twice.
        /// </summary>
        public RunAsThread(ILogger logger, string threadname, int minNumberOfTicksInSeconds = 10)
        {
            _logger = logger;
            RunIntervalSeconds = minNumberOfTicksInSeconds;
            ThreadName = threadname;

            BackgroundThread = new Thread(InnerWorkerLoop);
            BackgroundThread.Name = ThreadName;
            ThreadStartedAt = DateTime.UtcNow;

        }

        public void Start()
        {
            BackgroundThread.Start();
        }

        Task IHostedService.StartAsync(CancellationToken cancellationToken)
        {
            BackgroundThread.Start();
            return Task.CompletedTask;
        }

        Task IHostedService.StopAsync(CancellationToken cancellationToken)
        {
            Dispose();
            Thread.Sleep(100);
            return Task.CompletedTask;
        }

        public long GetAverageExecutionTimeMs()
        {
            return TotalExecutionTimeMs / IterationCount;
        }

        private void InnerWorkerLoop()
        {
            _logger.JalviviaInformation("Starting Thread " + ThreadName);
            while (IsTerminated == false)
            {
                DateTime t1 = DateTime.UtcNow;
                IterationCount++;

                try
                {
                    IsWorkerloopRunning = true;
                    WorkerLoop();
                }
                catch (OperationCanceledException) when (IsTerminated)
                {

                }
                catch (Exception e)
                {
                    _logger.JalviviaError(e, ThreadName + "::WorkerLoop()");
                }
                finally
                {
                    IsWorkerloopRunning = false;
                    IsFirstRun = false;
                    // Elapsed wall time, rounded to whole milliseconds; it is recorded even when
                    // WorkerLoop threw.
                    LastExecutionTimeMs = (long)Math.Round((DateTime.UtcNow - t1).TotalMilliseconds);
                    TotalExecutionTimeMs += LastExecutionTimeMs;
                }

                try
                {
                    // Passes 10, 20, 30 and so on log stats. IterationCount is incremented before
                    // each pass, so it is never zero here.
                    if (IterationCount % 10 == 0)
                    {
                        PrintThreadStats();
                    }
                    // Waits for the interval, or less if Terminate, Resume or Dispose sets the
                    // event; Reset rearms it for the next wait. Example: with RunIntervalSeconds
                    // 10 the wait lasts up to 10000 ms.
                    ThreadWaiter.Wait(RunIntervalSeconds * 1000);
                    ThreadWaiter.Reset();
                }
                catch (Exception e)
                {
                    _logger.JalviviaError(e, ThreadName + "::WorkerLoop().ThreadWaiter " + e.Message);
                }


                try
                {
                    // A suspended thread first finishes its current pass and interval wait. It
                    // then blocks here with no timeout until Resume or Terminate sets the event,
                    // and PreResume runs in both cases.
                    if (IsSuspended)
                    {
                        PreSuspend();
                        ThreadWaiter.Wait();
                        PreResume();
                    }
                }
                catch
                {

                }
            }
            PostTermination();
        }

        public void PrintThreadStats()
        {
            _logger.JalviviaDebug($"{ThreadName}::Stats Executed {IterationCount} times, last run took {LastExecutionTimeMs}ms, average execution time is {GetAverageExecutionTimeMs()}ms, total time spend executing this thread is {TotalExecutionTimeMs}ms");
        }

        /// <summary>
        /// Blocks, polling every 50 ms, until at least one pass has completed and no pass is in
        /// progress.
        /// </summary>
        public void WaitForWorkerLoopToComplete()
        {
            while (IsWorkerloopRunning || IsFirstRun)
            {
                Thread.Sleep(50);
            }
        }

        public void Terminate()
        {
            _logger.JalviviaDebug("Terminate thread: " + ThreadName);
            IsTerminated = true;
            stopThreadCts.Cancel();
            ThreadWaiter.Set();
        }

        public void Suspend()
        {
            _logger.JalviviaDebug("Suspending thread: " + ThreadName);
            IsSuspended = true;
            ThreadWaiter.Reset();
        }

        public void Resume()
        {
            _logger.JalviviaDebug("Resuming thread: " + ThreadName);
            IsSuspended = false;
            ThreadWaiter.Set();
        }

        public long GetAgeInSec()
        {
            return (long)(DateTime.UtcNow - ThreadStartedAt).TotalSeconds;
        }


        public virtual void PostTermination()
        {
        }

        public virtual void PreSuspend()
        {
        }

        public virtual void PreResume()
        {
        }

        public void Dispose()
        {
            if (Thread.CurrentThread.Name == ThreadName)
            {
                throw new Exception("You cant call Dispose() from your own thread");
            }
            // Terminate already sets the event, so a thread waiting on the interval or suspended
            // wakes at once.
            Terminate();
            int originalValue = RunIntervalSeconds;
            RunIntervalSeconds = 0;
            ThreadWaiter.Set();
            // RunIntervalSeconds is zero at this point, so the join waits at most (0 + 10) * 1000
            // = 10000 ms before returning, whether or not the thread has ended.
            BackgroundThread.Join((RunIntervalSeconds + 10) * 1000);
            RunIntervalSeconds = originalValue;
        }
    }
}
