using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.JobSystem;

/// <summary>
/// Takes a log bundle job and has the bundler zip the logs into the web folder; the bundler
/// completes the job with the bundle's path or with the error.
/// </summary>
public class LogBundleJobHandler : IJobHandler
{
    private readonly ILogger<LogBundleJobHandler> _logger;
    private readonly IJobManager _jobManager;
    private readonly Logbundler _logBundler;

    public LogBundleJobHandler(IJobManager jobManager, Logbundler logBundler, ILogger<LogBundleJobHandler> logger)
    {
        _jobManager = jobManager;
        _logBundler = logBundler;
        _logger = logger;
    }

    public JobType JobType => JobType.Logbundle;

    public Task Run(Job job, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }

        if (!_jobManager.TakeJob(job.JobId))
        {
            _logger.JalviviaInformation($"Can't take job ID: {job.JobId}");
            return Task.CompletedTask;
        }

        _logger.JalviviaInformation($"Taken job ID: {job.JobId}");
        _logBundler.CreateLogBundle(job);
        return Task.CompletedTask;
    }
}
