/*
 * Declares a job queue that the GetJob summary describes as polled in the database. A caller
 * starts a job by type with a string or object payload, optionally for one machine, and gets back
 * a long id. A worker lists waiting jobs, claims one with TakeJob, reads its payload and reports
 * progress. It then finishes the job with Complete, CompleteAsTimedOut or CompleteInError. Some
 * GetJob overloads wait on a known id; others start a job and then wait. ClearOldJobs and
 * DeletePayload remove stored data.
 */
namespace DorviLia.Appliance.Core.Library.JobSystem;

public interface IJobManager
{
    Task<IEnumerable<Job>> GetWaitingJobs(string jobtype);

    Task<IEnumerable<Job>> GetWaitingJobs(List<string> jobtype, string machineId);

    long StartJob<T>(string jobType, T payloadObject);
    long StartJob<T>(string jobType, T payloadObject, string machineId);

    long StartJob(string jobType, string payload);

    long StartJob(string jobType, string payload, string machinedId);

    /// <summary>
    ///     Get the result of a job.
    ///     Will poll the database until it receives a response or it times out
    /// </summary>
    /// <param name="timeoutPeriodSeconds">The time the method will allow to pass before timing out</param>
    T GetJob<T>(long jobId, int timeoutPeriodSeconds = 7) where T : JobResponse, new();

    /// <summary>
    /// Tone is the response type and must derive from JobResponse with a parameterless constructor;
    /// Ttwo is the payload object's type.
    /// </summary>
    Tone GetJob<Tone, Ttwo>(string jobType, Ttwo payloadObject, int timeframeSeconds, int timeoutPeriodSeconds = 7)
        where Tone : JobResponse, new();

    T GetJob<T>(string jobType, string payload, int timeframeSeconds, int timeoutPeriodSeconds = 7) where T : JobResponse, new();
    Tone GetJob<Tone, Ttwo>(string jobType, Ttwo payloadObject, string machinedId, int timeframeSeconds, int timeoutPeriodSeconds = 7) where Tone : JobResponse, new();
    T GetJob<T>(string jobType, string payload, string machinedId, int timeframeSeconds, int timeoutPeriodSeconds = 7) where T : JobResponse, new();

    bool TakeJob(long jobId);

    T GetPayload<T>(Job job);

    void UpdateProgress(long jobId, string status);

    void UpdateProgress_withResult(long jobId, string status, string jobresult);

    void Complete(long jobId, string jobResult);
    void CompleteAsTimedOut(long jobId);

    void CompleteInError(long jobId, string errorMessage);

    void Complete(long jobId, string jobResult, string status);

    void Complete<T>(long jobId, T jobResultObject, string status);
    void ClearOldJobs();

    void DeletePayload(long jobId);
    
}
