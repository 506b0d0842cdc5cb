/*
 * Runs a one-time full reset of calendar and meeting data when the sync status repository marks
 * one as pending. VMRs still provisioned for stored meetings are released first, then the tables
 * are truncated in one SQL batch.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using DorviLia.SMS.Library.Wrappers;

namespace DorviLia.SMS.Library
{
    public class DatabaseCleaner
    {
        private readonly ILogger<DatabaseCleaner> _logger;
        private readonly CalendarSyncStatusRepository _calendarSyncStatusRepository;
        private readonly ScheduledMeetingRepository _scheduledMeetingRepository;
        private readonly IDbConnectionFactory _dbConnectionFactory;
        private readonly ProvisioningWrapper _provisioningWrapper;

        public DatabaseCleaner(
            ILogger<DatabaseCleaner> logger,
            CalendarSyncStatusRepository calendarSyncStatusRepository,
            ScheduledMeetingRepository scheduledMeetingRepository,
            IDbConnectionFactory dbConnectionFactory,
            ProvisioningWrapper provisioningWrapper)
        {
            _logger = logger;
            _calendarSyncStatusRepository = calendarSyncStatusRepository;
            _scheduledMeetingRepository = scheduledMeetingRepository;
            _dbConnectionFactory = dbConnectionFactory;
            _provisioningWrapper = provisioningWrapper;
        }

        public void CleanDatabaseIfPending()
        {
            if (_calendarSyncStatusRepository.IsPendingFullClean())
            {
                _logger.JalviviaInformation("Starting full database cleaning");

                // Runs before CleanTables, which truncates telvaro.meeting.
                DeprovisionVmrs();
                CleanTables();

                // Cleared only after both steps succeed; if either throws, the flag stays set and
                // the next call runs the whole clean again.
                _calendarSyncStatusRepository.ClearPendingFullClean();
                _logger.JalviviaInformation("Done with full database cleaning");
            }
        }

        private void DeprovisionVmrs()
        {
            List<ScheduledMeeting> scheduledMeetings = _scheduledMeetingRepository.GetMeetingsWithProvisionedVmr();
            // Meetings are released one at a time; an exception from any one stops the loop and
            // skips the truncation.
            foreach (ScheduledMeeting scheduledMeeting in scheduledMeetings)
            {
                this._provisioningWrapper.Deprovision(scheduledMeeting);
            }
        }

        private void CleanTables()
        {
            using var connection = _dbConnectionFactory.GetDbConnection();
            // CASCADE also truncates every table with a foreign key to telvaro.meeting.
            string sql = @"
                            TRUNCATE TABLE synergyjoin.calendarsyncstate;
                            TRUNCATE TABLE synergyjoin.unbookroomcandidates;
                            TRUNCATE TABLE synergyjoin.analyzedsensordata;
                            TRUNCATE TABLE synergyjoin.sensordata;
                            TRUNCATE TABLE synergyjoin.legacydbstructure;
                            TRUNCATE TABLE synergyjoin.gateways;
                            TRUNCATE TABLE synergyjoin.urireservations;
                            TRUNCATE TABLE telvaro.meeting CASCADE;";
            // All statements go to the database as one command text, and any failing statement
            // throws out before the pending flag is cleared.
            connection.Execute(sql);
        }
    }
}
