using Dapper;
using DorviLia.Appliance.Core.Library;
using DorviLia.MeetingReports.Models;

namespace DorviLia.MeetingReports
{
    /// <summary>
    /// This is the class to be used when accessing SynergyLegacy database tables
    /// </summary>
    public class LegacyMeetingRepository : IRepositoryLegacy
    {
        private readonly IDbConnectionFactory _dbConnectionFactory;

        public LegacyMeetingRepository(IDbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
            // Runs a query on every construction. It seeds the watermark from the newest
            // legacymodifieddate already reported, so a restart resumes there instead of reparsing
            // the whole archive.
            _latestRowFromDb = GetLatestLastModifiedDate();
        }

        /// <summary>
        /// In the Legacy database, there is a column that holds metadata with strings that take time to parse. Even
        /// if the fullpath have not changed but the modified date changes(which is common), extracting the metadata from
        /// that column will result in a lot of unnecssary data parsing. Especially for when the archiver service restarts. By
        /// using the latest row created in the meeting reports database, we can extract calendar meeting metadata that have had a change
        /// row modified field in Legacy since built.
        /// </summary>
        internal DateTime GetLatestLastModifiedDate()
        {
             // COALESCE returns 0001-01-01 when the reports table is empty, so the first run's
             // "modified > @latestrow" matches every archive row. ExecuteScalar<DateTime> cannot
             // receive a null.
             var query = "SELECT COALESCE(MAX(legacymodifieddate), '0001-01-01'::date) FROM synergyreports.calendarmeeting";
            using (var db = _dbConnectionFactory.GetDbConnection())
            {
                DateTime ans = db.ExecuteScalar<DateTime>(query);
                return ans.ToUniversalTime();
            }
        }

        private DateTime _latestRowFromDb;

        public void AddData(LegacyArchive legacyData)
        {
            string sqlString =
                @"INSERT INTO synergyjoin.legacydbstructurearchive
          (Fullpath, Location, content, created, modified, hash, starttime, endtime)
            VALUES (@fullpath, @location, @content::jsonb, @created, @modified, @hash, @starttime, @endtime)";

            using (var db = _dbConnectionFactory.GetDbConnection())
            {
               // Dapper binds the LegacyArchive properties to the @ parameters by name. The
               // ::jsonb cast makes PostgreSQL parse content as JSON on insert.
               _ = db.Execute(sqlString, legacyData);
            }
        }

        /// <summary>
        /// Fetch all rows from Legacy where the last modified date is bigger than the already pulled rows from Legacy.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<LegacyArchive> AllNewRows()
        {
            using (var db = _dbConnectionFactory.GetDbConnection())
            {
                string query =
                    @"SELECT Fullpath, Location, content , created, modified, hash, starttime, endtime
            FROM synergyjoin.legacydbstructurearchive
            WHERE modified > @latestrow";
                var legacyRows = db.Query<LegacyArchive>(query, new { latestrow = _latestRowFromDb });
                if (legacyRows != null && legacyRows.Count() > 0)
                {
                    var legacyRowList = legacyRows.ToList();
                    // Advances the watermark in memory only, to the newest modified in this batch.
                    // Nothing persists it; after a restart it is recomputed from the reports
                    // table.
                    _latestRowFromDb = legacyRowList.Max(x => x.Modified);
                    return legacyRowList;
                }

                // An empty list, never null, so callers can enumerate the result without a check.
                return new List<LegacyArchive>();
            }
        }

        /// <summary>
        /// Used for development and test only.  
        /// </summary>
        public IEnumerable<LegacyArchive> AllRows()
        {
            using (var db = _dbConnectionFactory.GetDbConnection())
            {
                string query = @"SELECT Fullpath, Location, content , created, modified, hash, starttime, endtime
            FROM synergyjoin.legacydbstructurearchive";
                var legacyRows = db.Query<LegacyArchive>(query);
                return legacyRows;
            }
        }
    }
}
