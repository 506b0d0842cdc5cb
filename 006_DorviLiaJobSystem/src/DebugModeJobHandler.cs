/*
 * Handles DebugMode jobs by passing the job to the log bundler's createDebugFileIfNeeded unless
 * cancellation was already requested; it makes no job-manager calls itself.
 */
using DorviLia.Appliance.Core.Library.JobSystem;

namespace DorviLia.JobSystem;

public class DebugModeJobHandler: IJobHandler
{
    private readonly Logbundler _logBundler;

    public DebugModeJobHandler(Logbundler logBundler)
    {
        _logBundler = logBundler;
    }

    public JobType JobType => JobType.DebugMode;
    public Task Run(Job job, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }
        _logBundler.createDebugFileIfNeeded(job);
        return Task.CompletedTask;
    }
}
