/*
 * Tests JobManager on a live PostgreSQL job table, following a job through waiting, taken,
 * inprogress, done, error and timedout. The constructor creates the schema, enum type and table
 * only if they are missing, so rows from earlier runs stay in place. Each test instance gets its
 * own job type, which keeps its queries away from other tests' rows.
 */
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Core.Integrations.JobSystem;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorviLia.Tests.ApplianceServices;

// The job queue (telvaro.job) behind IJobManager, against the real PostgreSQL of DORVILIA_TEST_DB.
// The table is made as 028's s101_CreateCoreTables makes it, if it is not there yet.
public class JobManagerTests
{
    private readonly JobManager _jobs;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh job type.
    /// </summary>
    private readonly string _jobType = "test-" + Guid.NewGuid();

    public JobManagerTests()
    {
        // Unlike the migration test, there is no fallback here; the variable is required.
        string connectionString = Environment.GetEnvironmentVariable("DORVILIA_TEST_DB")
            ?? throw new InvalidOperationException("DORVILIA_TEST_DB is not set.");
        var factory = new TestDbConnectionFactory(connectionString);
        using (var connection = factory.GetDbConnection())
        {
            // CREATE TYPE has no IF NOT EXISTS, so the DO block checks pg_type within the telvaro
            // namespace first.
            connection.Execute(@"CREATE SCHEMA IF NOT EXISTS telvaro;
DO $$ BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_type t JOIN pg_namespace n ON n.oid = t.typnamespace WHERE t.typname = 'jobstatus' AND n.nspname = 'telvaro') THEN
        CREATE TYPE telvaro.jobstatus AS ENUM ('waiting', 'taken', 'inprogress', 'done', 'error', 'timedout');
    END IF;
END$$;
CREATE TABLE IF NOT EXISTS telvaro.job
(
    jobid BIGSERIAL PRIMARY KEY,
    jobtype text NOT NULL,
    added timestamptz DEFAULT now(),
    jobstate telvaro.jobstatus DEFAULT 'waiting'::telvaro.jobstatus NOT NULL,
    payload text,
    machineid text,
    status text,
    jobresult text
);");
        }
        _jobs = new JobManager(factory, NullLogger<JobManager>.Instance);
    }

    private record Payload(string Room, int Count);

    [Fact]
    public async Task A_started_job_waits_is_taken_once_reports_progress_and_completes_with_its_result()
    {
        // StartJob returns the new jobid.
        long id = _jobs.StartJob(_jobType, new Payload("Room 1", 3));

        var waiting = Assert.Single(await _jobs.GetWaitingJobs(_jobType));
        // The payload is read back into the record, and record equality compares Room and Count by
        // value.
        Assert.Equal(new Payload("Room 1", 3), _jobs.GetPayload<Payload>(waiting));
        // A 60-second timeout keeps a job that was just started from being reported as timed out.
        Assert.Equal(JobResponse.JobStatus.waiting, _jobs.GetJob<JobResponse>(id, timeoutPeriodSeconds: 60).Status);

        Assert.True(_jobs.TakeJob(id));
        // A second take of the same job fails, so a job can be taken at most once.
        Assert.False(_jobs.TakeJob(id));
        Assert.Empty(await _jobs.GetWaitingJobs(_jobType));

        // Progress text moves the job to inprogress and comes back as LoadingStatus.
        _jobs.UpdateProgress(id, "half way");
        var progress = _jobs.GetJob<JobResponse>(id);
        Assert.Equal(JobResponse.JobStatus.inprogress, progress.Status);
        Assert.Equal("half way", progress.LoadingStatus);

        _jobs.Complete(id, "{\"ok\":true}");
        var done = _jobs.GetJob<JobResponse>(id);
        Assert.Equal(JobResponse.JobStatus.done, done.Status);
        Assert.Equal("{\"ok\":true}", done.Job.JobResult);
    }

    [Fact]
    public void A_failed_job_reports_CompleteInError_with_its_message()
    {
        long id = _jobs.StartJob(_jobType, "{}");
        _jobs.TakeJob(id);
        // The error message ends up in Job.Status, not in JobResult.
        _jobs.CompleteInError(id, "device unreachable");

        var response = _jobs.GetJob<JobResponse>(id);

        Assert.Equal(JobResponse.JobStatus.error, response.Status);
        Assert.Equal("device unreachable", response.Job.Status);
    }

    [Fact]
    public async Task A_job_left_waiting_past_the_timeout_is_marked_timed_out_and_leaves_the_queue()
    {
        long id = _jobs.StartJob(_jobType, "{}");
        // This waits just past one second, so the job's added time is older than the one-second
        // timeout below.
        await Task.Delay(1100);

        // After this GetJob the job is out of the waiting queue and can no longer be taken.
        Assert.Equal(JobResponse.JobStatus.timedout, _jobs.GetJob<JobResponse>(id, timeoutPeriodSeconds: 1).Status);
        Assert.Empty(await _jobs.GetWaitingJobs(_jobType));
        Assert.False(_jobs.TakeJob(id));
    }
}
