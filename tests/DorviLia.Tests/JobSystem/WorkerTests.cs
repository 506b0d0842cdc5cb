/*
 * Runs a Worker with a CertificateHandler end to end against the job table. RunJob queues a
 * VerifyCertificate job through JobManager, starts the worker and polls the row until its state is
 * done or error. The constructor needs only DORVILIA_TEST_DB and builds the schema, enum and table
 * idempotently. The tests therefore run on an empty database as well as on one that is already
 * migrated.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.Models.JobSystem;
using DorviLia.Core.Integrations.JobSystem;
using DorviLia.JobSystem;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorviLia.Tests.JobSystem;

// The worker polls telvaro.job on the real PostgreSQL of DORVILIA_TEST_DB through JobManager and
// runs the certificate handler on each waiting job. The table is made as the 028 core migration
// makes it, if it is not there yet.
public class WorkerTests
{
    private readonly IDbConnectionFactory _db;
    private readonly JobManager _jobManager;

    public WorkerTests()
    {
        string connectionString = Environment.GetEnvironmentVariable("DORVILIA_TEST_DB")
            ?? throw new InvalidOperationException("DORVILIA_TEST_DB is not set.");
        _db = new TestDbConnectionFactory(connectionString);
        _jobManager = new JobManager(_db, NullLogger<JobManager>.Instance);

        using var connection = _db.GetDbConnection();
        // PostgreSQL's CREATE TYPE has no IF NOT EXISTS, so the enum is guarded by a DO block that
        // looks it up in pg_type first.
        connection.Execute(@"CREATE SCHEMA IF NOT EXISTS telvaro;
DO $$ BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_type WHERE typname = 'jobstatus') THEN
        CREATE TYPE telvaro.jobstatus AS ENUM ('waiting', 'taken', 'inprogress', 'done', 'error', 'timedout');
    END IF;
END $$;
CREATE TABLE IF NOT EXISTS telvaro.job
(
    jobid BIGSERIAL PRIMARY KEY,
    jobtype text NOT NULL,
    added timestamp with time zone DEFAULT now(),
    jobstate telvaro.jobstatus DEFAULT 'waiting'::telvaro.jobstatus NOT NULL,
    payload text,
    status text,
    jobresult text,
    machineid text
);");
    }

    [Fact]
    public async Task Worker_runs_a_waiting_job_and_marks_it_done()
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=join.dorvilia.local", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The certificate is valid from a day ago to 30 days ahead, so it is already inside its
        // validity window when the handler checks it.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var payload = new VerifyCertificatePayload { PemCertificate = certificate.ExportCertificatePem(), PemPrivateKey = rsa.ExportPkcs8PrivateKeyPem() };

        var (state, status, result) = await RunJob(payload);

        Assert.Equal("done", state);
        Assert.Equal("Finished validating certificate", status);
        // The job result carries the certificate's subject, here the CN given in the request.
        Assert.Contains("CN=join.dorvilia.local", result);
    }

    [Fact]
    public async Task Worker_marks_a_job_with_a_broken_payload_as_error()
    {
        // Neither string is PEM, so loading fails and the job ends as error with a status naming
        // the failure.
        var payload = new VerifyCertificatePayload { PemCertificate = "not a certificate", PemPrivateKey = "not a key" };

        var (state, status, _) = await RunJob(payload);

        Assert.Equal("error", state);
        Assert.StartsWith("Failed to validate certificate", status);
    }

    private async Task<(string state, string status, string result)> RunJob(VerifyCertificatePayload payload)
    {
        var handler = new CertificateHandler(_jobManager, new PemCertificateLoader(NullLogger<PemCertificateLoader>.Instance), NullLogger<CertificateHandler>.Instance);
        var worker = new Worker(_jobManager, [handler], NullLogger<Worker>.Instance);
        // The job is queued before the worker starts, so the worker's first poll can already pick
        // it up.
        long jobId = _jobManager.StartJob(JobTypeNames.GetJobType(JobType.VerifyCertificate), payload);
        worker.Start();
        try
        {
            using var connection = _db.GetDbConnection();
            // The loop reads up to 100 times, 200 ms apart, about 20 seconds in all, before giving
            // up with a TimeoutException.
            for (int i = 0; i < 100; i++)
            {
                // jobstate is an enum column, so it is cast to text to fill the string field of
                // the tuple, which Dapper maps by column position.
                var row = connection.QuerySingle<(string state, string status, string result)>(
                    "SELECT jobstate::text, status, jobresult FROM telvaro.job WHERE jobid = @jobId", new { jobId });
                if (row.state == "done" || row.state == "error")
                {
                    return row;
                }
                await Task.Delay(200);
            }
            throw new TimeoutException($"Job {jobId} was not finished by the worker.");
        }
        finally
        {
            // The worker is stopped on every path out, the timeout included, so it does not keep
            // polling after the test.
            worker.Stop();
        }
    }
}
