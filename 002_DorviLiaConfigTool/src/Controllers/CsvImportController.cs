/*
 * Accepts an uploaded CSV of rooms and video systems, turns it into a background import job and
 * reports that job's progress. Endpoints checks the file type, saves a backup configuration set
 * and parses the CSV into rows with ParseCSV. It then validates each row and hands the payload,
 * with the update, connectivity and proxy settings, to the job manager. Rejected uploads return
 * job id -1 and record an audit failure, except a file that fails the CSV type check, which
 * returns without an audit entry. Clients then poll GetProgress with the returned id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Audit;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.Security;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models;
using DorviLia.ConfigTool.Models;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.Config;

namespace DorviLia.ConfigTool.Controllers
{
    [Authorize(AuthenticationSchemes = "TokenAuthenticationScheme")]
    [Route("api/[controller]")]
    [ApiController]
    public class CsvImportController : ControllerBase
    {
        /// <summary>
        /// Prefix for the audit action names, giving entries such as "&lt;full class
        /// name&gt;.Endpoints".
        /// </summary>
        private static readonly string _fullClassName = typeof(CsvImportController).FullName??"CsvImportController";
        private readonly ILogger<CsvImportController> _logger;
        private readonly IProxyDetailsHelper _proxyDetailsHelper;
        private readonly BootstrapPersistentData _bootstrapPersistentData;
        private readonly IJobManager _jobManager;
        private readonly IDbHandler _dbHandler;
        private readonly IAuditLogger _auditLogger;

        public CsvImportController(BootstrapPersistentData bootstrapPersistentData, IDbHandler dbHandler, IJobManager jobManager, IProxyDetailsHelper proxyDetailsHelper, IAuditLogger auditLogger, ILogger<CsvImportController> logger)
        {
            _logger = logger;
            _bootstrapPersistentData = bootstrapPersistentData;
            _jobManager = jobManager;
            _proxyDetailsHelper = proxyDetailsHelper;
            _dbHandler = dbHandler;
            _auditLogger = auditLogger;
        }

        [HttpPost("Endpoints")]
        public JobCreationStatus Endpoints(IFormFile file, bool update, bool testConnectivity)
        {
            // A file that fails this check returns before any backup, parsing or audit entry.
            if (!FileSecurityChecker.IsValidTextFile(file, FileSecurityChecker.FileType.Csv))
            {
                return new JobCreationStatus { JobId = -1, ErrorMessage = "File is not a csv" };
            }

            _logger.JalviviaInformation("Posting CSV Import Job");

            // The backup is taken before parsing, so it is created even when the upload is later
            // rejected.
            _dbHandler.CreateConfigurationSet("Backup before importing csv file.", null);

            var importPayload = new RoomEndpointImportPayload
            {
                UpdateExisting = update,
                TestConnectivity = testConnectivity,
                VideoSystemCheckProxy = _proxyDetailsHelper.GetProxyServerDetails(ConfigIds.VideoSystemCheckProxy)
            };
            try
            {
                // Any parse failure is reported to the client with one generic message, not the
                // parser's detail.
                importPayload.Rows = ParseCSV(file.OpenReadStream());
            }
            catch
            {
                const string errorStr = "Error uploading the file";
                
                var details = new AuditDetails($"{_fullClassName}.Endpoints", HttpContext, User?.Identity?.Name, "Import Rooms and Video Systems") { Error = errorStr };
        
                _auditLogger.AuditFailure(details);
                return new JobCreationStatus { JobId = -1, ErrorMessage = errorStr };
            }

            try
            {
                // Validation runs on every row before the job starts, so a single invalid row
                // rejects the whole file and no job is queued.
                ValidateRows(importPayload.Rows);
            }
            catch (System.ComponentModel.DataAnnotations.ValidationException e)
            {
                var details = new AuditDetails($"{_fullClassName}.Endpoints", HttpContext, User?.Identity?.Name, "Import Rooms and Video Systems") { Error = e.Message };
                _auditLogger.AuditFailure(details);
                
                return new JobCreationStatus { JobId = -1, ErrorMessage = e.Message };
            }

            var jobId = _jobManager.StartJob(JobTypeNames.GetJobType(JobType.RoomEndpointCsvImport), importPayload);
            return new JobCreationStatus { JobId = jobId };
        }

        private void ValidateRows(List<RoomEndpointImportPayload.ImportRow> rows)
        {
            foreach (var row in rows)
            {
                AnnotatedClassValidator.ValidateObject(row);
            }
        }

        [HttpGet("GetProgress")]
        public JobResponse GetProgress(long jobId)
        {
            // Passing the import job type limits the lookup to CSV import jobs.
            var jobResponse = _jobManager.GetJob<JobResponse>(jobId, (int)JobType.RoomEndpointCsvImport);

            if (jobResponse.Job != null)
            {
                // Blanking the payload keeps the imported rows and proxy details out of every
                // progress response.
                jobResponse.Job.PayLoad = "";
            }

            // No state records that success was already audited, so each poll that finds the job
            // complete writes another success entry.
            if (jobResponse.Status == JobResponse.JobStatus.Complete)
            {
                var details = new AuditDetails($"{_fullClassName}.GetProgress", HttpContext, User?.Identity?.Name, "Import Rooms and Video Systems");
                _auditLogger.AuditSuccess(details);
            }
            return jobResponse;
        }
        
        public List<RoomEndpointImportPayload.ImportRow> ParseCSV(Stream csvFile)
        {
            var result = new List<RoomEndpointImportPayload.ImportRow>();
            try
            {
                // Encoding.Default decides how non-ASCII bytes in the upload are read.
                using (var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(csvFile, Encoding.Default))
                {
                    parser.SetDelimiters(",");
                    var fields = parser.ReadFields();

                    // A file whose first record is also its last is rejected, because that record
                    // cannot be followed by data rows.
                    if (fields == null || parser.EndOfData)
                    {
                        throw new Exception("Invalid file");
                    }

                    // Records are skipped until one whose first field is "tmsid" in any case, so
                    // preamble lines above the header are allowed.
                    while (fields[0].ToLower() != "tmsid")
                    {
                        fields = parser.ReadFields();

                        // EndOfData after reading a record means no records follow it, so a header
                        // with no data rows is also rejected here.
                        if (fields == null || parser.EndOfData)
                        {
                            throw new Exception("Invalid file - no header row found");
                        }
                    }

                    // The header fixes the column count. For example, two preamble lines, a
                    // 24-column header and three data rows give three ImportRows.
                    if (fields is not { Length: 24 })
                    {
                        throw new Exception("Invalid file - expecting 24 columns");
                    }

                    while (!parser.EndOfData)
                    {
                        var f = parser.ReadFields();
                        // Each row is built from its own fields plus the header names, so columns
                        // are matched by header position.
                        result.Add(new RoomEndpointImportPayload.ImportRow(f, fields));
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                // The inner message is kept behind a common prefix, but Endpoints discards it and
                // reports its own text.
                throw new Exception("Failed to parse CSV. " + e.Message);
            }
        }

    }
}
