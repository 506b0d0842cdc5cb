/*
 * Imports a queued phonebook CSV job into the phonebook tables. Run claims the job, optionally
 * wipes the phonebook, finds or creates the root folder, and caches the existing child folders by
 * name. It then adds one entry per named row, plus its SIP and H323 routes, and completes the job
 * with the count, or in error on any exception.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Config.Library.Models.Phonebooks;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.JobSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.SMS.Service
{
    /// <summary>
    /// Imports the CSV rows that the config tool queues (phonebookcsvimport) into the phonebook
    /// tables that the endpoint phonebook serves: one folder per Category under the root folder,
    /// one entry per row, with a SIP and an H323 route where the row has them.
    /// </summary>
    public class PhonebookJobHandler : IJobHandler
    {
        private readonly ILogger<PhonebookJobHandler> _logger;
        private readonly IJobManager _jobManager;
        private readonly IDbConnectionFactory _dbConnectionFactory;
        private readonly PhonebookRepository _phonebookRepository;

        public PhonebookJobHandler(ILogger<PhonebookJobHandler> logger, IJobManager jobManager, IDbConnectionFactory dbConnectionFactory)
        {
            _logger = logger;
            _jobManager = jobManager;
            _dbConnectionFactory = dbConnectionFactory;
            _phonebookRepository = new PhonebookRepository(dbConnectionFactory);
        }

        public JobType JobType => JobType.PhonebookCsvImport;

        /// <summary>
        /// All the work is synchronous; the returned task is already complete when Run returns.
        /// </summary>
        public Task Run(Job job, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.CompletedTask;
            }

            // TakeJob returning false means the job could not be claimed, so nothing is imported
            // and the job is left untouched.
            if (!_jobManager.TakeJob(job.JobId))
            {
                _logger.JalviviaInformation($"Can't take job ID: {job.JobId}");
                return Task.CompletedTask;
            }

            try
            {
                var payload = _jobManager.GetPayload<PhonebookImportJobPayload>(job);
                _jobManager.UpdateProgress(job.JobId, "Importing phonebook");

                if (payload.WipeExistingPhonebook)
                {
                    // Runs before the categories are read, so after a wipe the list is empty and a
                    // new root is created below.
                    WipePhonebook(payload.PhonebookId);
                }

                var categories = _phonebookRepository.GetPhonebookCategories(payload.PhonebookId);
                // The root is the first category with parentid 0. If there is none, a root named
                // "Phonebook" is added, and its returned id is used.
                int rootId = categories.FirstOrDefault(c => c.parentid == 0)?.phonebookcategoryid
                    ?? _phonebookRepository.AddPhonebookCategory("Phonebook", 0, payload.PhonebookId);
                // Only direct children of the root are cached. Duplicate names keep their first
                // id, and keys are case-sensitive, so "Sales" and "sales" are separate folders.
                var categoryIds = categories.Where(c => c.parentid == rootId)
                    .GroupBy(c => c.phonebookcategory)
                    .ToDictionary(g => g.Key, g => g.First().phonebookcategoryid);

                int imported = 0;
                foreach (var row in payload.Rows ?? new List<ImportRow>())
                {
                    // Rows without a name are skipped and not counted in the import total.
                    if (string.IsNullOrWhiteSpace(row.Name)) continue;

                    int categoryId = rootId;
                    if (!string.IsNullOrWhiteSpace(row.Category))
                    {
                        // A new category is created once and cached, so two rows with Category
                        // "Sales" add one folder holding two entries.
                        if (!categoryIds.TryGetValue(row.Category, out categoryId))
                        {
                            categoryId = _phonebookRepository.AddPhonebookCategory(row.Category, rootId, payload.PhonebookId);
                            categoryIds[row.Category] = categoryId;
                        }
                    }

                    int entryId = _phonebookRepository.AddEntry(categoryId, row.Name);
                    if (!string.IsNullOrWhiteSpace(row.SipUri))
                    {
                        _phonebookRepository.AddRoute(entryId, row.SipUri, row.Bandwidth, "SIP");
                    }
                    if (!string.IsNullOrWhiteSpace(row.H323Uri))
                    {
                        // An entry can get both routes, which share the row's bandwidth; an entry
                        // with neither route is still added and counted.
                        _phonebookRepository.AddRoute(entryId, row.H323Uri, row.Bandwidth, "H323");
                    }
                    imported++;
                }

                _jobManager.Complete(job.JobId, imported, $"Imported {imported} phonebook entries");
            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, $"Phonebook import failed for job ID: {job.JobId}");
                // The exception is logged and turned into an error completion; it is not rethrown
                // to the job system.
                _jobManager.CompleteInError(job.JobId, "Phonebook import failed. " + ex.Message);
            }

            return Task.CompletedTask;
        }

        private void WipePhonebook(int phonebookId)
        {
            using var db = _dbConnectionFactory.GetDbConnection();
            // Deletes children before parents: routes of the phonebook's entries, then the
            // entries, then the categories, each found through the phonebookid.
            db.Execute(@"DELETE FROM telvaro.phonebookentryroutes WHERE phonebookentryid IN (SELECT phonebookentryid FROM telvaro.phonebookentries WHERE phonebookcategoryid IN (SELECT phonebookcategoryid FROM telvaro.phonebookcategories WHERE phonebookid = @phonebookId));
                DELETE FROM telvaro.phonebookentries WHERE phonebookcategoryid IN (SELECT phonebookcategoryid FROM telvaro.phonebookcategories WHERE phonebookid = @phonebookId);
                DELETE FROM telvaro.phonebookcategories WHERE phonebookid = @phonebookId;", new { phonebookId });
        }
    }
}
