/*
 * Serves a phonebook's category tree, the entries in one category with their SIP and H323 dial
 * strings, and a CSV import that runs as a background job. GetFolders reads all categories once,
 * and AddFolders recursively hangs each category under its parent. ImportCSV checks and parses the
 * upload synchronously into rows, posts them to the job manager and returns the job id. The client
 * then polls GetImportProgress with that id, which writes the success audit once the job reports
 * complete. Failures on the import path past the content check are audited before the error is
 * returned or thrown.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.VisualBasic.FileIO;
using Dapper;
using System.Data;
using DorviLia.Appliance.Core.Library.Audit;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.Security;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.Phonebooks;
using DorviLia.ConfigTool.Code;
using DorviLia.ConfigTool.Models;
using System.Text;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConfigTool.Controllers
{
    [Authorize(AuthenticationSchemes = "TokenAuthenticationScheme")]
    [Route("api/[controller]")]
    [ApiController]
    public class PhonebookController : ControllerBase
    {
        private readonly ILogger<PhonebookController> _logger;
        private readonly BootstrapPersistentData _bootstrapPersistentData;
        private readonly IJobManager _jobManager;
        private readonly PhonebookRepository _phonebookRepository;
        private readonly IDbHandler _dbHandler;
        private readonly IAuditLogger _auditLogger;
        /// <summary>
        /// Prefix for the method names recorded in audit entries; falls back to the bare class name
        /// if the runtime reports no full name.
        /// </summary>
        private static readonly string _fullClassName = typeof(PhonebookController).FullName ?? "PhonebookController";

        public PhonebookController(BootstrapPersistentData bootstrapPersistentData, IJobManager jobManager, PhonebookRepository phonebookRepository, IDbHandler dbHandler, IAuditLogger auditLogger, ILogger<PhonebookController> logger)
        {
            _logger = logger;
            _bootstrapPersistentData = bootstrapPersistentData;
            _jobManager = jobManager;
            _phonebookRepository = phonebookRepository;
            _dbHandler = dbHandler;
            _auditLogger = auditLogger;
        }

        [HttpGet("GetPublishedUrl")]
        public String GetPublishedUrl()
        {
            var publicUrlConfig = _dbHandler.GetDeployedConfigurationSetConfig(ConfigIds.NcsPubliclUrl);          

            // A missing configuration row and a row without a value both yield an empty string, so
            // callers get an empty string rather than null.
            if (publicUrlConfig == null || !publicUrlConfig.HasValue)
                return string.Empty;
            
            return publicUrlConfig.Value;
        }

        [HttpGet("GetFolders")]
        public PhonebookCatalog GetFolders(int phonebookId)
        {
            var categories = _phonebookRepository.GetPhonebookCategories(phonebookId);

            // No categories means an empty catalog rather than an exception from First below.
            if (categories.Count == 0)
                return new PhonebookCatalog();

            // The root is the first category whose parentid is 0. First throws if categories exist
            // but none has parent 0, and any further parentid 0 categories are left out of the
            // tree.
            var root = categories.First(c => c.parentid == 0);
            PhonebookCatalog rootNode = new PhonebookCatalog();
            rootNode.Name = root.phonebookcategory;
            rootNode.Id = root.phonebookcategoryid;

            // The whole list is passed down so each recursion level can find its children without
            // another query.
            AddFolders(rootNode, categories, root.phonebookcategoryid);

            return rootNode;
        }

        [HttpGet("GetFolderEntries")]
        public List<PhonebookEntry> GetFolderEntries(int phonebookId, int id)
        {
            // Entries and routes for the whole phonebook are loaded, then filtered in memory to
            // the requested category id.
            var entries = _phonebookRepository.GetPhonebookEntries(phonebookId);
            var entryRoutes = _phonebookRepository.GetPhonebookEntryRoutes(phonebookId);
            var results = new List<PhonebookEntry>();
            foreach (var entry in entries.Where(e => e.phonebookcategoryid == id))
            {
                var newEntry = new PhonebookEntry
                {
                    Id = entry.phonebookentryid,
                    Name = entry.phonebookentry
                };
                // Only the first route per protocol is used: an entry with SIP routes a@x and b@x
                // and no H323 route gets SipUri a@x and keeps the default H323Address. The
                // protocol match is exact and case-sensitive.
                if (entryRoutes.Any(r => r.phonebookentryid == entry.phonebookentryid && r.protocol == "SIP"))
                {
                    newEntry.SipUri = entryRoutes.First(r => r.phonebookentryid == entry.phonebookentryid && r.protocol == "SIP").dialstring;
                }
                if (entryRoutes.Any(r => r.phonebookentryid == entry.phonebookentryid && r.protocol == "H323"))
                {
                    newEntry.H323Address = entryRoutes.First(r => r.phonebookentryid == entry.phonebookentryid && r.protocol == "H323").dialstring;
                }
                results.Add(newEntry);
            }

            return results;
        }

        /// <summary>
        /// Depth-first: each child is attached to its parent before its own children are added, so
        /// sibling order follows the order of the category list. Recursion stops only at categories
        /// with no children, so the parent links must form a tree.
        /// </summary>
        private void AddFolders(PhonebookCatalog parent, List<Appliance.Core.Library.Models.Phonebooks.DBPhonebookCategory> categories, int parentid)
        {
            var subcats = categories.Where(c => c.parentid == parentid);
            foreach (var cat in subcats)
            {
                var childCategory = new PhonebookCatalog
                {
                    Name = cat.phonebookcategory,
                    Id = cat.phonebookcategoryid
                };

                parent.SubCatalogs.Add(childCategory);

                AddFolders(childCategory, categories, cat.phonebookcategoryid);
            }
        }

        [HttpPost("ImportCSV")]

        public JobCreationStatus ImportCSV(IFormFile file, bool wipeExistingPhonebook)
        {
            // The content check runs first; a file that fails it returns an error status without
            // an audit entry, whereas the extension check below audits and throws.
            if (!FileSecurityChecker.IsValidTextFile(file, FileSecurityChecker.FileType.Csv))
            {
                return new JobCreationStatus { JobId = -1, ErrorMessage = "Invalid file" };
            }

            string fullMethodName = $"{_fullClassName}.ImportCSV";
            string auditDescription = "Import Phonebook";

            
         
            // The extension is lowercased before comparing, so ".CSV" passes.
            string extension = Path.GetExtension(file.FileName).ToLower();
            if (extension != ".csv")
            {
                string error = "Incorrect file extension";
                _auditLogger.AuditFailure(new AuditDetails(fullMethodName, HttpContext, User?.Identity?.Name, auditDescription) { Error = error});
                throw new Exception(error);
            }

            _logger.JalviviaInformation($"Posting CSV Import Job");

            // The payload is always built for phonebook 1; wipeExistingPhonebook is passed through
            // for the job to act on.
            PhonebookImportJobPayload payload = new PhonebookImportJobPayload
             {
                 PhonebookId = 1,
                 WipeExistingPhonebook = wipeExistingPhonebook,
         
                
             };
          
            try
            {
                // Parsing happens here, before the job starts, so a malformed file never creates a
                // job; any parse exception is reduced to the generic "Invalid file" status and
                // audited.
                payload.Rows = ParseCSV(file.OpenReadStream());
            }
            catch
            {
                const string error = "Invalid file";
                _auditLogger.AuditFailure(new AuditDetails(fullMethodName, HttpContext, User?.Identity?.Name, auditDescription) { Error = error});
                return new JobCreationStatus { JobId = -1, ErrorMessage = error};
            }
           

            // The id returned here is what the client passes to GetImportProgress.
            var jobId = _jobManager.StartJob<PhonebookImportJobPayload>(JobTypeNames.GetJobType(JobType.PhonebookCsvImport), payload);
          

            return new JobCreationStatus { JobId = jobId };
        }

        [HttpGet("GetImportProgress")]
        public JobResponse GetImportProgress(long jobId)
        {
            var job = _jobManager.GetJob<JobResponse>(jobId, 7);
            // The success audit is written on every poll that sees a complete status, not only the
            // first.
            if (job.Status == JobResponse.JobStatus.Complete)
            {
                string fullMethodName = $"{_fullClassName}.GetImportProgress";
                _auditLogger.AuditSuccess(new AuditDetails(fullMethodName, HttpContext, User?.Identity?.Name, "Import Phonebook"));
            }
                  
            return job;
          
        }

        private List<ImportRow> ParseCSV(Stream csvFile)
        {

            var results = new List<ImportRow>();
            try
            {
                // TextFieldParser handles quoted fields that contain commas; the stream is read
                // with the platform default encoding.
                using (TextFieldParser parser = new TextFieldParser(csvFile, Encoding.Default))
                {
                    parser.SetDelimiters(new string[] { "," });

                    string[] headerFields = parser.ReadFields();
                    // The file must hold more than its first record, so a single-line file is
                    // rejected.
                    if (headerFields == null || parser.EndOfData)
                    {
                        throw new Exception("Invalid file");
                    }

                    // Lines before the header are skipped until one whose first field is
                    // "category" in any letter case. Reaching the end while searching, or finding
                    // the header on the last line, throws, so at least one data row must follow
                    // the header.
                    while (headerFields[0].ToLower() != "category")
                    {
                        headerFields = parser.ReadFields();
                        if (headerFields == null || parser.EndOfData)
                        {
                            throw new Exception("Invalid file - no header row found");
                        }
                    }
            
                    // Only the column count is checked here; the names of the columns after
                    // "category" are not.
                    if (headerFields.Length != 5)
                    {
                        throw new Exception("Invalid file - expecting 5 columns");
                    }

                    while (!parser.EndOfData)
                    {
                        string[] fields = parser.ReadFields();
                        // Each ImportRow receives the header fields alongside the row's own
                        // fields.
                        results.Add(new ImportRow(fields, headerFields));
                    }
                }

                return results;
            }
            catch (Exception ex)
            {
                // Every failure, including those thrown above, is rethrown with a "Failed to parse
                // CSV." prefix; ImportCSV catches either kind the same way.
                throw new Exception("Failed to parse CSV. " + ex.Message);
            }
           
        }
    }
}
