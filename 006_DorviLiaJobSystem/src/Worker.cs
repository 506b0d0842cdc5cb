/*
 * Runs as a hosted service that polls a job manager for waiting jobs of the types it has handlers
 * for, and starts each job on the thread pool through its matching handler. A dedicated thread
 * drives an async polling loop, and a dictionary keyed by job id tracks running tasks so a job is
 * not started twice and the number of running jobs is limited. A repeating timer asks the job
 * manager to clear old jobs. Stop cancels the shared token, stops the timer and joins the thread
 * that Start launched.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.Network;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.JobSystem
{

    public interface IJobHandler
    {
        JobType JobType { get; }
        Task Run(Job job, CancellationToken cancellationToken);
    }

    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum ServiceGroups
    {
        INSIGHT,
        JOIN,
        CONTROL,
        CONFIG,
        APPLIANCE,
        LOBBYAUTOADMIT
    }

    public class Worker : IHostedService
    {

        private readonly IJobManager _jobManager;
        private readonly string _machineId;
        private readonly ILogger<Worker> _logger;
        private System.Timers.Timer _maintenanceTimer;

        private readonly Thread _jobHandlersThread;

        private Dictionary<string, IJobHandler> _jobHandlers = new Dictionary<string, IJobHandler>();

        private Dictionary<int, Task> _tasks = new Dictionary<int, Task>();

        private readonly int _maxTasks = 10;

        private readonly CancellationTokenSource jobHandlersCts =
                                              new CancellationTokenSource();

        public Worker(IJobManager jobManager, IEnumerable<IJobHandler> jobHandlers, ILogger<Worker> logger)
        {
            _jobManager = jobManager;
            _machineId  = NetworkHelper.GetHostname();
            _logger     = logger;
            _logger.JalviviaInformation("Job manager will use machine id = " + _machineId);

            foreach (var jh in jobHandlers)
            {
                // Dictionary.Add throws on a duplicate key, so two handlers reporting the same job
                // type make construction fail.
                _jobHandlers.Add(JobTypeNames.GetJobType(jh.JobType), jh);
            }

            // 3600000 ms is one hour, and AutoReset makes the cleanup repeat every hour.
            _maintenanceTimer           = new System.Timers.Timer(3600000) { AutoReset = true };
            _maintenanceTimer.Elapsed  += MaintenanceTimer_Elapsed;

            _jobHandlersThread = new Thread(JobHandlersThread);
        }

        Task IHostedService.StartAsync(CancellationToken cancellationToken)
        {
            Start();
            return Task.CompletedTask;
        }

        Task IHostedService.StopAsync(CancellationToken cancellationToken)
        {
            Stop();
            return Task.CompletedTask;
        }

        public void Start()
        {
            _jobHandlersThread.Start();
            _maintenanceTimer.Start();
        }

        public void Stop()
        {
            jobHandlersCts.Cancel();
            _maintenanceTimer.Stop();
            _jobHandlersThread.Join();
        }

        private void JobHandlersThread()
        {
            // Blocks the dedicated thread until the loop ends; Stop relies on this when it joins
            // the thread.
            this.RunJobHandlers().GetAwaiter().GetResult();
        }

        private async Task RunJobHandlers()
        {

            while (!jobHandlersCts.IsCancellationRequested)
            {

                try
                {

                    // Completed tasks are removed first so their job ids and slots free up; ToList
                    // copies the keys before the dictionary is changed.
                    foreach (var task in _tasks.Where(t => t.Value.IsCompleted).Select(t => t.Key).ToList())
                    {
                        _tasks.Remove(task);
                    }

                    // With _maxTasks at 10, the loop waits only once 11 or more tasks are tracked.
                    if (_tasks.Count > _maxTasks)
                    {
                        // Resumes when any tracked task finishes, and continue skips the delay so
                        // polling restarts at once.
                        await Task.WhenAny(_tasks.Values.ToList());
                        continue; //start again
                    }

                    List<String> jobTypes = _jobHandlers.Keys.ToList();


                    IEnumerable<Job> _waitingJobs = await _jobManager.GetWaitingJobs(jobTypes, _machineId);

                    // A null or empty result starts nothing and falls through to the delay.
                    if (_waitingJobs != null && _waitingJobs.Count() > 0)
                    {
                        foreach (Job job in _waitingJobs)
                        {
                            if (jobHandlersCts.IsCancellationRequested)
                            {
                                return;
                            }

                            // The indexer throws for a job type with no handler; the outer catch
                            // logs it and the rest of that batch is skipped until the next poll.
                            IJobHandler jh = _jobHandlers[job.JobType];
                            if (jh != null && !_tasks.ContainsKey(job.JobId))
                            {
                                // Task.Run unwraps the async lambda, so the stored task completes
                                // only when the handler's own task does.
                                _tasks.Add(job.JobId, Task.Run(() => jh.Run(job, jobHandlersCts.Token)));
                            }

                        }
                    }

                }
                catch (Exception e)
                {
                    _logger.JalviviaError("RunJobHandlers error " + e.Message);
                }

                try
                {
                    // Random.Next excludes its upper bound, giving a pause of 500 to 999 ms.
                    TimeSpan d = TimeSpan.FromMilliseconds(new Random().Next(500, 1000));
                    // Cancellation cuts the delay short, and the swallowed exception lets the
                    // while condition end the loop.
                    await Task.Delay(d, jobHandlersCts.Token);
                }
                catch (TaskCanceledException)
                {
                }

            }

        }

        private void MaintenanceTimer_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            // Exceptions are swallowed so a failed cleanup does not escape the timer callback, and
            // the next hourly run still happens.
            try
            {
                _jobManager.ClearOldJobs();
            }

            catch { };

        }

    }

}
