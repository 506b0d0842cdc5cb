/*
 * Runs a job queue held in a database table. A job moves through the states waiting, taken,
 * inprogress and done, error or timedout. Producers add jobs with StartJob, or with the GetJob
 * overloads that reuse a matching recent row before inserting a new one. Workers poll
 * GetWaitingJobs, claim a job with TakeJob, report through UpdateProgress and finish with Complete
 * or CompleteInError. Callers poll GetJob to turn the row's state into a JobResponse status.
 * Payloads and results are stored as JSON through Newtonsoft, and the only in-memory state is a
 * counter that caps concurrent GetWaitingJobs(string) queries.
 */
using System.Data;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.JobSystem;
using Dapper;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Core.Integrations.JobSystem;

/// <summary>
/// Every job is a row in telvaro.job. Each method opens its own connection from the factory and
/// disposes it before returning.
/// </summary>
public class JobManager(IDbConnectionFactory dbConnectionFactory, ILogger<JobManager> logger) : IJobManager
{
    private const string jobcolumnsSelect = @"SELECT jobid,jobtype,added,jobstate::text,payload,status,jobresult FROM telvaro.job ";
    private readonly ILogger _logger = logger;


    /// <summary>
    /// Counts GetWaitingJobs(string) calls that are running on this instance; concurrent callers
    /// share it and change it through Interlocked.
    /// </summary>
    private int QueryCounter;
    private const short MAX_QUERIES = 3;
    /// <summary>
    /// Returns waiting jobs of one type, oldest first; jobstate is cast to text so it maps onto the
    /// string JobState.
    /// </summary>
    public async Task<IEnumerable<Job>> GetWaitingJobs(string jobtype)
    {
        try
        {
            // While three queries are running, callers sleep 500–1000 ms and check again; the
            // random length spreads their retries apart.
            while (QueryCounter == MAX_QUERIES)
            {
               await Task.Delay(TimeSpan.FromMilliseconds(new Random().Next(500, 1000)));
            }

            Interlocked.Increment(ref QueryCounter);
            using IDbConnection db = dbConnectionFactory.GetDbConnection();
            return await db.QueryAsync<Job>(
                "SELECT jobid,jobtype,added,jobstate::text,payload,status,jobresult FROM telvaro.job WHERE jobstate = 'waiting' AND jobtype = @jobtype order by added;", new { jobtype });
        }
        catch (Exception ex)
        {
            // Attaches the job type to the exception and rethrows it with its original stack.
            ex.AddData_withUniqueKey("JOBTYPE", jobtype);
            throw;
        }
        finally
        {
            // Runs on success and on failure, so the slot taken above is always released.
            Interlocked.Decrement(ref QueryCounter);
        }
    }

    /// <summary>
    /// Serializes the payload to JSON and inserts it; returns the new jobid.
    /// </summary>
    public long StartJob<T>(string jobType, T payloadObject)
    {
        string payload = JsonConvert.SerializeObject(payloadObject);
        _logger.JalviviaInformation($"Starting job {jobType}");
        return StartJob(jobType, payload);
    }
    
    /// <summary>
    /// Same as above, but binds the job to one machine.
    /// </summary>
    public long StartJob<T>(string jobType, T payloadObject, string machineId)
    {
        string payload = JsonConvert.SerializeObject(payloadObject);
        _logger.JalviviaInformation($"Starting job {jobType}");
        return StartJob(jobType, payload, machineId);
    }
    
    /// <summary>
    /// Inserts only jobtype and payload, leaving the other columns to the table's defaults;
    /// RETURNING jobid yields the id, and ExecuteScalar returns it as object, hence the cast to
    /// long.
    /// </summary>
    public long StartJob(string jobType, string payload)
    {
        try
        {
            using var conn = dbConnectionFactory.GetDbConnection();
            return (long) conn.ExecuteScalar("INSERT INTO telvaro.job (jobtype, payload) VALUES (@jobType, @payload) RETURNING jobid", new { jobType, payload });
        }
        catch (Exception ex)
        {
            ex.AddData_withUniqueKey("JOBTYPE", jobType);
            ex.AddData_withUniqueKey("PAYLOAD", payload);
            throw;
        }
    }
    
    /// <summary>
    /// Stores machineid as well, so GetWaitingJobs(List, machineId) hands this job only to that
    /// machine, while rows with NULL machineid go to every machine.
    /// </summary>
    public long StartJob(string jobType, string payload, string machineId)
    {
        try
        {
            using var conn = dbConnectionFactory.GetDbConnection();
            return (long) conn.ExecuteScalar("INSERT INTO telvaro.job (jobtype, payload, machineid) VALUES (@jobType, @payload, @machineId) RETURNING jobid", new { jobType, payload, machineId });
        }
        catch (Exception ex)
        {
            ex.AddData_withUniqueKey("JOBTYPE", jobType);
            ex.AddData_withUniqueKey("PAYLOAD", payload);
            ex.AddData_withUniqueKey("MACHINEID", machineId);
            throw;
        }
    }

    /// <summary>
    /// Reads one job by id and maps its state to a status. Example: with timeoutPeriodSeconds 7, a
    /// job added at time t that is still waiting when polled at t+8s gets marked timedout.
    /// </summary>
    public T GetJob<T>(Int64 jobId, int timeoutPeriodSeconds = 7)
        where T : JobResponse, new()
    {
        Job job = null;

        try
        {
            _logger.JalviviaInformation($"Getting job {jobId}");
            using IDbConnection db = dbConnectionFactory.GetDbConnection();
            job = db.QueryFirstOrDefault<Job>("SELECT jobid,jobtype,added,jobstate::text,payload,status,jobresult FROM telvaro.job WHERE jobId = @jobId", new { jobId });
        }
        catch (Exception ex)
        {
            ex.AddData_withUniqueKey("JOBID", jobId);
            throw;
        }

        // The finished row, including jobresult, is attached for the caller to read.
        if (job.JobState == "done")
        {
            T resp = new T();
            resp.Job = job;
            resp.Status = JobResponse.JobStatus.done;
            _logger.JalviviaInformation($"Job {jobId} done");
            return resp;
        }

        // The status column holds the message written by CompleteInError.
        if (job.JobState == "error")
        {
            T resp = new();
            resp.Job = job;
            resp.Status = JobResponse.JobStatus.error;
            _logger.JalviviaWarning($"Job {jobId} failed: {job.Status}");
            return resp;
        }

        // Only waiting jobs can time out here; a job a worker has taken is never timed out by this
        // method. Added is compared with UtcNow, so it is treated as UTC.
        if (job.JobState == "waiting")
        {
            if (DateTime.UtcNow > job.Added.AddSeconds(timeoutPeriodSeconds))
            {
                // The timedout state is written to the database so workers, who select only
                // waiting rows, stop picking the job up.
                CompleteAsTimedOut(jobId);
                T resp = new();
                resp.Job = job;
                resp.Status = JobResponse.JobStatus.timedout;
                _logger.JalviviaWarning($"Job \"{job.JobType}\" timed out");
                return resp;
            }
        }

        if (job.JobState == "waiting")
        {
            T resp = new();
            resp.Job = job;
            resp.Status = JobResponse.JobStatus.waiting;
            return resp;
        }

        // Covers the other states, such as taken or inprogress: it reports inprogress with the
        // worker's status text, and Job is left unset.
        T dft = new T();
        dft.Status = JobResponse.JobStatus.inprogress;
        dft.LoadingStatus = job.Status;
        return dft;
    }

    /// <summary>
    /// Serializes the payload so it matches the stored JSON text, then delegates.
    /// </summary>
    public Tone GetJob<Tone, Ttwo>(string jobType, Ttwo payloadObject, int timeframeSeconds, int timeoutPeriodSeconds = 7) where Tone : JobResponse, new()
    {
        string payload = JsonConvert.SerializeObject(payloadObject);

        return GetJob<Tone>(jobType, payload, timeframeSeconds, timeoutPeriodSeconds);
    }
    
    /// <summary>
    /// Gets or creates a job: returns a matching recent result, else a matching running job, else
    /// inserts a new row. Example with timeframeSeconds 60 and timeout 7: a call at t inserts the
    /// row; a call at t+3 finds it waiting and reports inprogress; a call at t+10 finds it still
    /// unfinished, marks it timedout and returns that; a call at t+15 matches no row, because
    /// timedout is in neither list, so it inserts again.
    /// </summary>
    public T GetJob<T>(string jobType, string payload, int timeframeSeconds, int timeoutPeriodSeconds = 7)
        where T : JobResponse, new()
    {
        try
        {
            using IDbConnection db = dbConnectionFactory.GetDbConnection();
            // Matches the newest done or error row of the same type and payload added within
            // timeframeSeconds. COALESCE makes a NULL payload compare as the empty string.
            var completedJobSameTimeframe = db.QueryFirstOrDefault<Job>(
                @"SELECT jobid,jobtype,added,jobstate::text,payload,status,jobresult FROM telvaro.job WHERE jobstate in ('done', 'error')
                                                                                      AND jobtype = @jobType
                                                                                      AND COALESCE(payload , '') = @payload
                                                                                      AND added  +@timeframeSeconds * INTERVAL '1 seconds' > now() at time zone 'utc'
                                                                                 ORDER BY added DESC LIMIT 1", new { jobType, payload, timeframeSeconds });

            // A result still inside the window is returned as it is, so no new job is queued.
            if (completedJobSameTimeframe != null)
            {
                T resp = new();
                resp.Job = completedJobSameTimeframe;
                resp.Status = completedJobSameTimeframe.JobState == "done"
                    ? JobResponse.JobStatus.done
                    : JobResponse.JobStatus.error;
                return resp;
            }
            
            // Here payload is compared directly, so a row whose payload is NULL never matches,
            // because NULL = value is not true in SQL.
            var runningJobSameTimeframe = db.QueryFirstOrDefault<Job>(
                @"SELECT jobid,jobtype,added,jobstate::text,payload,status,jobresult FROM telvaro.job WHERE jobstate in ('waiting', 'taken', 'inprogress')
                                                                                    AND jobtype = @jobType
                                                                                    AND payload = @payload
                                                                                    AND added  +@timeframeSeconds * INTERVAL '1 seconds' > now() at time zone 'utc'
                                                                               ORDER BY added DESC LIMIT 1", new { jobType, payload, timeframeSeconds });

            if (runningJobSameTimeframe != null)
            {
                // Unlike GetJob(jobId), this timeout also applies to taken and inprogress rows.
                if (DateTime.UtcNow > runningJobSameTimeframe.Added.AddSeconds(timeoutPeriodSeconds))
                {
                    CompleteAsTimedOut(runningJobSameTimeframe.JobId);
                    T resp = new();
                    resp.Job = runningJobSameTimeframe;
                    resp.Status = JobResponse.JobStatus.timedout;
                    return resp;
                }
                
                T rp = new ();
                rp.Job = runningJobSameTimeframe;
                rp.Status = JobResponse.JobStatus.inprogress;
                rp.LoadingStatus = runningJobSameTimeframe.Status;
                return rp;
            }

            // The insert has no RETURNING clause, so the caller gets no id and must call again
            // with the same arguments to see the row's progress.
            db.Execute("INSERT INTO telvaro.job (jobtype, payload) VALUES (@jobType, @payload)", new { jobType, payload });
            T job = new T();
            job.Status = JobResponse.JobStatus.inprogress;
            return job;
        }
        catch (Exception e)
        {
            e.AddData_withUniqueKey("jobType", "payload");
            throw;
        }
    }

    /// <summary>
    /// Serializes the payload, then delegates to the machine-bound overload; timeoutPeriodSeconds
    /// has no default here.
    /// </summary>
    public Tone GetJob<Tone, Ttwo>(string jobType, Ttwo payloadObject, string machinedId, int timeframeSeconds, int timeoutPeriodSeconds)
        where Tone : JobResponse, new()
    {
        string payload = JsonConvert.SerializeObject(payloadObject);

        return GetJob<Tone>(jobType, payload, machinedId, timeframeSeconds, timeoutPeriodSeconds);
    }
    
    /// <summary>
    /// Same get-or-create flow as the overload without a machine, but every query also filters on
    /// machineid. Identical requests for different machines therefore get separate rows, and a NULL
    /// machine id matches no existing row.
    /// </summary>
    public T GetJob<T>(string jobType, string payload, string machinedId, int timeframeSeconds, int timeoutPeriodSeconds = 7)
        where T : JobResponse, new()
    {
        try
        {
            using IDbConnection db = dbConnectionFactory.GetDbConnection();
            var completedJobSameTimeframe = db.QueryFirstOrDefault<Job>(
                @"SELECT jobid,jobtype,added,jobstate::text,payload,status,jobresult FROM telvaro.job WHERE jobstate in ('done', 'error')
                                                                                    AND jobtype = @jobType
                                                                                    AND COALESCE(payload, '') = @payload
                                                                                    AND machineid = @machinedId
                                                                                    AND added  +@timeframeSeconds * INTERVAL '1 seconds' > now() at time zone 'utc'
                                                                                ORDER BY added DESC LIMIT 1", new { jobType, payload, machinedId, timeframeSeconds });

            if (completedJobSameTimeframe != null)
            {
                T resp = new();
                resp.Job = completedJobSameTimeframe;
                resp.Status = completedJobSameTimeframe.JobState == "done"
                    ? JobResponse.JobStatus.done
                    : JobResponse.JobStatus.error;
                return resp;
            }
            
            var runningJobSameTimeframe = db.QueryFirstOrDefault<Job>(
                @"SELECT jobid,jobtype,added,jobstate::text,payload,status,jobresult FROM telvaro.job WHERE jobstate in ('waiting', 'taken', 'inprogress')
                                                                                    AND jobtype = @jobType
                                                                                    AND payload = @payload
                                                                                    AND machineid = @machinedId
                                                                                    AND added  +@timeframeSeconds * INTERVAL '1 seconds' > now() at time zone 'utc'
                                                                               ORDER BY added DESC LIMIT 1", new { jobType, payload, machinedId, timeframeSeconds });

            if (runningJobSameTimeframe != null)
            {
                if (DateTime.UtcNow > runningJobSameTimeframe.Added.AddSeconds(timeoutPeriodSeconds))
                {
                    CompleteAsTimedOut(runningJobSameTimeframe.JobId);
                    T resp = new();
                    resp.Job = runningJobSameTimeframe;
                    resp.Status = JobResponse.JobStatus.timedout;
                    return resp;
                }
                
                T rp = new ();
                rp.Job = runningJobSameTimeframe;
                rp.Status = JobResponse.JobStatus.inprogress;
                rp.LoadingStatus = runningJobSameTimeframe.Status;
                return rp;
            }

            // Stores the machine id so the next call with the same arguments finds this row.
            db.Execute("INSERT INTO telvaro.job (jobtype, payload, machineid) VALUES (@jobType, @payload, @machinedId)", new { jobType, payload, machinedId });
            T job = new T();
            job.Status = JobResponse.JobStatus.inprogress;
            return job;
        }
        catch (Exception e)
        {
            e.AddData_withUniqueKey("jobType", "payload");
            throw;
        }
    }

    /// <summary>
    /// Claims a job by moving it from waiting to taken, but only if it is still waiting. When two
    /// workers race, one update changes a row and returns true, and the other changes none and
    /// returns false. The log line is written before the update, even when the claim then fails.
    /// </summary>
    public bool TakeJob(long jobId)
    {
        try
        {
            using IDbConnection db = dbConnectionFactory.GetDbConnection();
            _logger.JalviviaInformation($"Taken job {jobId}");
            return 1 == db.Execute("update telvaro.job set jobstate = 'taken'::telvaro.jobstatus where jobid = @jobId and jobstate = 'waiting'", new { jobId });
        }
        catch (Exception ex)
        {
            // Database errors are logged and reported as false instead of being thrown.
            ex.AddData_withUniqueKey("JOBID", jobId);
            _logger.JalviviaError(ex, "Was unable to mark job as taken.");
            return false;
        }
    }

    /// <summary>
    /// Turns the stored JSON payload back into the type the producer serialized.
    /// </summary>
    public T GetPayload<T>(Job job)
    {
        return JsonConvert.DeserializeObject<T>(job.PayLoad);
    }
    
    /// <summary>
    /// Sets inprogress and the status text whatever state the row is in; GetJob shows this text to
    /// callers as LoadingStatus.
    /// </summary>
    public void UpdateProgress(long jobId, string status)
    {
        using IDbConnection db = dbConnectionFactory.GetDbConnection();
        db.Execute("update telvaro.job set jobstate = 'inprogress'::telvaro.jobstatus, status = @status where jobid = @jobId", new { status, jobId });
    }

    /// <summary>
    /// Also writes jobresult, so partial output can be stored while the job is still in progress.
    /// </summary>
    public void UpdateProgress_withResult(long jobId, string status, string jobresult)
    {
        using IDbConnection db = dbConnectionFactory.GetDbConnection();
        db.Execute("update telvaro.job set jobstate = 'inprogress'::telvaro.jobstatus, status = @status, jobresult = @jobresult where jobid = @jobId", new { status, jobId, jobresult });
    }

    /// <summary>
    /// Finishes with an empty status.
    /// </summary>
    public void Complete(long jobId, string jobResult)
    {
        Complete(jobId, jobResult, string.Empty);
    }

    /// <summary>
    /// Changes only the state; status and jobresult stay as they were.
    /// </summary>
    public void CompleteAsTimedOut(long jobId)
    {
        _logger.JalviviaInformation($"Job {jobId} timed out");
        using IDbConnection db = dbConnectionFactory.GetDbConnection();
        db.Execute("update telvaro.job set jobstate = 'timedout'::telvaro.jobstatus where jobid = @jobId", new { jobId });
    }

    /// <summary>
    /// Stores the message in the status column; the GetJob overloads return this row as error, and
    /// the matching ones reuse it within their timeframe.
    /// </summary>
    public void CompleteInError(long jobId, string errorMessage)
    {
        _logger.JalviviaInformation($"Job {jobId} error:\n{errorMessage}");
        using IDbConnection db = dbConnectionFactory.GetDbConnection();
        db.Execute("update telvaro.job set jobstate = 'error'::telvaro.jobstatus, status = @status where jobid = @jobId", new { status = errorMessage, jobId });
    }

    /// <summary>
    /// Sets done, the status and the result in one update; GetJob returns the row as done, and the
    /// matching overloads reuse it within their timeframe.
    /// </summary>
    public void Complete(long jobId, string jobResult, string status)
    {
        _logger.JalviviaInformation($"Job {jobId} completed. Status: {status}");
        using IDbConnection db = dbConnectionFactory.GetDbConnection();
        db.Execute("update telvaro.job set jobstate = 'done'::telvaro.jobstatus, status = @status, jobResult = @jobResult where jobid = @jobId", new
        {
            status,
            jobResult,
            jobId
        });
    }

    /// <summary>
    /// Serializes the result to JSON before storing it.
    /// </summary>
    public void Complete<T>(long jobId, T jobResultObject, string status)
    {
        string jobResult = JsonConvert.SerializeObject(jobResultObject);
        Complete(jobId, jobResult, status);
    }

    /// <summary>
    /// Deletes every row added more than one day before the current UTC time, whatever its state.
    /// </summary>
    public async void ClearOldJobs()
    {
        using IDbConnection db = dbConnectionFactory.GetDbConnection();
        await db.ExecuteAsync(
            "DELETE FROM telvaro.job WHERE added < now() at time zone 'utc' - INTERVAL '1 day'");
    }

    /// <summary>
    /// Returns waiting jobs of any listed type that are bound to this machine or to none, oldest
    /// first. With the default empty machine id, only rows with NULL machineid match, unless a row
    /// stores an empty string.
    /// </summary>
    public async Task<IEnumerable<Job>> GetWaitingJobs(List<string> jobtype, string machineId = "")
    {
        string sql =
            @"SELECT jobid,jobtype,added,jobstate::text,payload,status,jobresult FROM telvaro.job 
                  WHERE jobstate = 'waiting'
                  AND jobtype = ANY(@jobtype)
                  AND (machineid = @machineId OR machineid is NULL)
                  ORDER BY added";

        try
        {
            using IDbConnection db = dbConnectionFactory.GetDbConnection();
            // The list is passed as one parameter so that ANY(@jobtype) can test it as an array.
            DynamicParameters param = new DynamicParameters();
            param.Add("@jobtype", jobtype);
            param.Add("@machineId", machineId);
            return await db.QueryAsync<Job>(sql, param);
        }
        catch (Exception e)
        {
            // Attaches the SQL text to the exception before rethrowing.
            e.AddData_withUniqueKey("FAILING SQL", sql);
            throw;
        }
    }
    
    /// <summary>
    /// Unlike the other overloads, this query has no ORDER BY, so the order of rows is unspecified,
    /// and rows with NULL machineid are not matched.
    /// </summary>
    public async Task<IEnumerable<Job>> GetWaitingJobs(string jobType, string machinedId)
    {
        string sql =
            "SELECT jobid,jobtype,added,jobstate::text,payload,status,jobresult FROM telvaro.job " +
            " WHERE jobstate = 'waiting' and jobtype = ANY(@jobType) and machineid = ANY(@machinedId)";
        try
        {
            using IDbConnection db = dbConnectionFactory.GetDbConnection();
            return await db.QueryAsync<Job>(
                sql, new { jobType, machinedId});
        }
        catch (Exception e)
        {
            // Attaches the SQL text to the exception before rethrowing.
            e.AddData_withUniqueKey("FAILING SQL", sql);
            throw;
        }
    }
    
    /// <summary>
    /// Clears the payload and keeps the row; the first query in the GetJob overloads then treats
    /// the row's payload as an empty string.
    /// </summary>
    public void DeletePayload(long jobId)
    {
        using IDbConnection db = dbConnectionFactory.GetDbConnection();
        db.Execute("update telvaro.job set payload = null where jobid = @jobId", new { jobId });
    }
}
