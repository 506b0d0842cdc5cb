/*
 * Runs the phonebook import job end to end against PostgreSQL. The constructor creates the schema,
 * enum and tables if they are absent. RunImport queues a job through JobManager, picks it from the
 * waiting jobs and runs the handler on it directly. The tests then read the job's response and the
 * phonebook rows through PhonebookRepository. The handler and the manager share one connection
 * factory, so the job and the rows it writes land in the same database.
 */
using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library.Models.Phonebooks;
using DorviLia.Core.Integrations.JobSystem;
using DorviLia.SMS.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace DorviLia.Tests.SmsService;

// 018's phonebook CSV import job against the real PostgreSQL of DORVILIA_TEST_DB, with the job
// queue and phonebook tables as 028's s101/s301 scripts make them. Each test uses a phonebook id of
// its own.
public class PhonebookJobHandlerTests
{
    private readonly TestDbConnectionFactory _db;
    private readonly JobManager _jobs;
    private readonly PhonebookJobHandler _handler;
    /// <summary>
    /// xUnit makes a new instance per test, so each test draws its own id in [100000,
    /// int.MaxValue); Next excludes the upper bound.
    /// </summary>
    private readonly int _phonebookId = Random.Shared.Next(100000, int.MaxValue);

    /// <summary>
    /// Runs before every test. CREATE TYPE has no IF NOT EXISTS, so the DO block checks pg_type for
    /// telvaro.jobstatus first, which keeps the whole script repeatable on an existing database.
    /// </summary>
    public PhonebookJobHandlerTests()
    {
        string connectionString = Environment.GetEnvironmentVariable("DORVILIA_TEST_DB")
            ?? throw new InvalidOperationException("DORVILIA_TEST_DB is not set.");
        _db = new TestDbConnectionFactory(connectionString);
        using (var connection = _db.GetDbConnection())
        {
            connection.Execute(@"CREATE SCHEMA IF NOT EXISTS telvaro;
DO $$ BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_type t JOIN pg_namespace n ON n.oid = t.typnamespace WHERE t.typname = 'jobstatus' AND n.nspname = 'telvaro') THEN
        CREATE TYPE telvaro.jobstatus AS ENUM ('waiting', 'taken', 'inprogress', 'done', 'error', 'timedout');
    END IF;
END$$;
CREATE TABLE IF NOT EXISTS telvaro.job (jobid BIGSERIAL PRIMARY KEY, jobtype text NOT NULL, added timestamptz DEFAULT now(),
    jobstate telvaro.jobstatus DEFAULT 'waiting'::telvaro.jobstatus NOT NULL, payload text, machineid text, status text, jobresult text);
CREATE TABLE IF NOT EXISTS telvaro.phonebookcategories (phonebookcategoryid serial NOT NULL, phonebookcategory text NOT NULL,
    parentid integer NOT NULL default 0, phonebookid integer NOT NULL, PRIMARY KEY (phonebookcategoryid));
CREATE TABLE IF NOT EXISTS telvaro.phonebookentries (phonebookentryid serial NOT NULL, phonebookcategoryid integer NOT NULL,
    phonebookentry text NOT NULL, PRIMARY KEY (phonebookentryid));
CREATE TABLE IF NOT EXISTS telvaro.phonebookentryroutes (phonebookentryid int NOT NULL, dialstring text NOT NULL,
    bandwidth smallint NOT NULL, protocol text NOT NULL, PRIMARY KEY (phonebookentryid, protocol));");
        }
        _jobs = new JobManager(_db, NullLogger<JobManager>.Instance);
        _handler = new PhonebookJobHandler(NullLogger<PhonebookJobHandler>.Instance, _jobs, _db);
    }

    /// <summary>
    /// String payloads go to the raw StartJob overload, so malformed text reaches the handler;
    /// other objects use the object overload. Single throws if the new job is not among the waiting
    /// jobs, and the response is read back only after Run returns.
    /// </summary>
    private async Task<JobResponse> RunImport(object payload)
    {
        string jobType = JobTypeNames.GetJobType(_handler.JobType);
        long id = payload is string raw ? _jobs.StartJob(jobType, raw) : _jobs.StartJob(jobType, payload);
        var job = (await _jobs.GetWaitingJobs(jobType)).Single(j => j.JobId == id);
        await _handler.Run(job, CancellationToken.None);
        return _jobs.GetJob<JobResponse>(id);
    }

    /// <summary>
    /// Builds a new repository on each access, over the same connection factory.
    /// </summary>
    private PhonebookRepository Phonebook => new PhonebookRepository(_db);

    [Fact]
    public async Task Import_puts_each_row_in_its_category_under_the_root_with_its_SIP_and_H323_routes()
    {
        // Four rows: the nameless last row is skipped, giving JobResult 3, and Lobby's empty
        // category puts it under the root. The routes are SIP and H323 for Room A, SIP for Room B
        // and H323 for Lobby, four in all.
        var response = await RunImport(new PhonebookImportJobPayload
        {
            PhonebookId = _phonebookId,
            Rows = new List<ImportRow>
            {
                new() { Category = "Sales", Name = "Room A", SipUri = "room.a@example.com", H323Uri = "1001", Bandwidth = 768 },
                new() { Category = "Sales", Name = "Room B", SipUri = "room.b@example.com", Bandwidth = 1920 },
                new() { Category = "", Name = "Lobby", H323Uri = "1003", Bandwidth = -1 },
                new() { Category = "Sales", Name = "" },
            }
        });

        Assert.Equal(JobResponse.JobStatus.done, response.Status);
        Assert.Equal("3", response.Job.JobResult);
        var categories = Phonebook.GetPhonebookCategories(_phonebookId);
        var root = Assert.Single(categories, c => c.parentid == 0);
        var sales = Assert.Single(categories, c => c.phonebookcategory == "Sales");
        Assert.Equal(root.phonebookcategoryid, sales.parentid);
        var entries = Phonebook.GetPhonebookEntries(_phonebookId);
        // The expected names are in alphabetical order, not row order, so this relies on the order
        // the repository returns.
        Assert.Equal(new[] { "Lobby", "Room A", "Room B" }, entries.Select(e => e.phonebookentry));
        Assert.Equal(root.phonebookcategoryid, entries.Single(e => e.phonebookentry == "Lobby").phonebookcategoryid);
        var routes = Phonebook.GetPhonebookEntryRoutes(_phonebookId);
        int roomA = entries.Single(e => e.phonebookentry == "Room A").phonebookentryid;
        // Ordering by protocol puts H323 before SIP.
        Assert.Equal(new[] { ("1001", "H323"), ("room.a@example.com", "SIP") },
            routes.Where(r => r.phonebookentryid == roomA).Select(r => (r.dialstring, r.protocol)).OrderBy(r => r.protocol));
        Assert.Equal(4, routes.Count);
    }

    [Fact]
    public async Task Wipe_replaces_the_phonebook_and_a_second_import_without_it_adds_to_the_same_folders()
    {
        // Traced: the first import makes Old with Gone, and the wipe removes both before adding
        // New with Kept. The third import adds Added into the existing New instead of creating a
        // second New, and the root shows up as Phonebook.
        await RunImport(new PhonebookImportJobPayload { PhonebookId = _phonebookId, Rows = new() { new() { Category = "Old", Name = "Gone", SipUri = "gone@example.com" } } });
        await RunImport(new PhonebookImportJobPayload { PhonebookId = _phonebookId, WipeExistingPhonebook = true, Rows = new() { new() { Category = "New", Name = "Kept", SipUri = "kept@example.com" } } });
        await RunImport(new PhonebookImportJobPayload { PhonebookId = _phonebookId, Rows = new() { new() { Category = "New", Name = "Added", SipUri = "added@example.com" } } });

        var categories = Phonebook.GetPhonebookCategories(_phonebookId);
        Assert.Equal(new[] { "New", "Phonebook" }, categories.Select(c => c.phonebookcategory).OrderBy(n => n));
        Assert.Equal(new[] { "Added", "Kept" }, Phonebook.GetPhonebookEntries(_phonebookId).Select(e => e.phonebookentry));
        Assert.Equal(2, Phonebook.GetPhonebookEntryRoutes(_phonebookId).Count);
    }

    [Fact]
    public async Task A_payload_that_is_not_an_import_ends_the_job_in_error()
    {
        // A raw string that is not an import payload must end in error with that status prefix and
        // leave no category for this phonebook.
        var response = await RunImport("not json");

        Assert.Equal(JobResponse.JobStatus.error, response.Status);
        Assert.StartsWith("Phonebook import failed.", response.Job.Status);
        Assert.Empty(Phonebook.GetPhonebookCategories(_phonebookId));
    }
}
