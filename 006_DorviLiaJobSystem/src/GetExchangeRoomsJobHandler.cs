/*
 * Fetches calendar lists for a connection configuration through CalendarListFetcher, relays its
 * progress messages to the job, and stores either the result or the exception message on the job.
 */
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Utils;

namespace DorviLia.JobSystem;

public class GetExchangeRoomsJobHandler(IJobManager jobManager, CalendarListFetcher getCalendarsFromApi) : IJobHandler
{
    public JobType JobType => JobType.GetExchangeRooms;

    public async Task Run(Job job, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        if (jobManager.TakeJob(job.JobId))
        {
            Console.WriteLine($"Taken job ID: {job.JobId}");
        }
        else
        {
            Console.WriteLine($"Can't take job ID: {job.JobId}");
            return;
        }

        jobManager.UpdateProgress(job.JobId, "Starting to gather data");

        var payload = jobManager.GetPayload<ConnectionTypeConfig>(job);

        // Each string the fetcher reports becomes a progress update on this job; Progress<T> runs
        // the callback on the context captured when it is created.
        var progress = new Progress<string>((x) => { jobManager.UpdateProgress(job.JobId, x); });

        try
        {
            var result = await getCalendarsFromApi.GetCalendarLists(payload, progress);
            jobManager.Complete(job.JobId, result, "Loading finished");
        }
        catch (Exception e)
        {
            jobManager.CompleteInError(job.JobId, e.Message);
        }
    }
}
