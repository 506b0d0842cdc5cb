/*
 * Reads and writes phonebooks kept in three linked tables in the telvaro schema. Categories belong
 * to a phonebook and can nest through parentid, entries belong to a category, and routes belong to
 * an entry. Every method opens its own connection from the injected factory and disposes it before
 * returning, so calls share no connection state. Data is added as category, then entry, then
 * route, because each insert needs the id that the step before it returned.
 */
using System.Data.Common;
using Dapper;
using DorviLia.Appliance.Core.Library.Models.Phonebooks;

namespace DorviLia.Appliance.Core.Library.Database
{
    public class PhonebookRepository
    {
        private readonly IDbConnectionFactory dbConnectionFactory;
        
        public PhonebookRepository(IDbConnectionFactory dbConnectionFactory)
        {
            this.dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// Returns a flat list of categories. Nesting is expressed only through each row's
        /// parentid.
        /// </summary>
        public List<DBPhonebookCategory> GetPhonebookCategories(int phonebookid)
        {
            var sql = "SELECT phonebookcategoryid, phonebookcategory, parentid FROM telvaro.phonebookcategories where phonebookid = @phonebookid";
            using (var db = dbConnectionFactory.GetDbConnection())
            {
                return db.Query<DBPhonebookCategory>(sql, new { phonebookid = phonebookid }).ToList();
            }
        }

        public List<DBPhonebookEntry> GetPhonebookEntries(int phonebookid)
        {
            // Entries have no phonebook column, so they are selected through the ids of the
            // phonebook's categories and sorted by entry text. A phonebook with no categories
            // gives an empty list.
            var sql = "SELECT phonebookentryid, phonebookcategoryid, phonebookentry FROM telvaro.phonebookentries where phonebookcategoryid IN (select phonebookcategoryid from telvaro.phonebookcategories WHERE phonebookid = @phonebookid) ORDER by phonebookentry";
            using (var db = dbConnectionFactory.GetDbConnection())
            {
                return db.Query<DBPhonebookEntry>(sql, new { phonebookid = phonebookid }).ToList();
            }
        }

        public List<DBPhonebookEntryRoute> GetPhonebookEntryRoutes(int phonebookid)
        {
            // Routes are joined to their entry to reach its category and are then filtered by the
            // same category subquery, so one call returns the routes of the whole phonebook.
            var sql = @"SELECT er.phonebookentryid, dialstring, bandwidth, protocol FROM telvaro.phonebookentryroutes er JOIN telvaro.phonebookentries e on e.phonebookentryid = er.phonebookentryid where e.phonebookcategoryid IN(select phonebookcategoryid from telvaro.phonebookcategories WHERE phonebookid = @phonebookid)";
            using (var db = dbConnectionFactory.GetDbConnection())
            {
                return db.Query<DBPhonebookEntryRoute>(sql, new { phonebookid = phonebookid }).ToList();
            }
        }

        public int AddPhonebookCategory(string phonebookcategory, int parentid, int phonebookid)
        {
            // RETURNING makes the insert give back the generated id, which ExecuteScalar returns
            // to the caller.
            var sql = "insert into telvaro.phonebookcategories (phonebookcategory, parentid, phonebookid) VALUES (@phonebookcategory, @parentid, @phonebookid) RETURNING phonebookcategoryid;";
            using (var db = dbConnectionFactory.GetDbConnection())
            {
                return db.ExecuteScalar<int>(sql, new { phonebookcategory = phonebookcategory, parentid = parentid, phonebookid = phonebookid });
            }
        }

        public int AddEntry(int phonebookcategoryid, string phonebookentry)
        {
            var sql = "insert into telvaro.phonebookentries (phonebookcategoryid, phonebookentry) VALUES (@phonebookcategoryid, @phonebookentry) RETURNING phonebookentryid;";
            using (var db = dbConnectionFactory.GetDbConnection())
            {
                return db.ExecuteScalar<int>(sql, new { phonebookcategoryid = phonebookcategoryid, phonebookentry = phonebookentry });
            }
        }

        public void AddRoute(int phonebookentryid, string dialstring, int bandwidth, string protocol)
        {
            // A given entry and protocol can have only one route. Adding a route again with the
            // same protocol replaces its dialstring and bandwidth and does not fail.
            var sql = @"insert into telvaro.phonebookentryroutes (phonebookentryid, dialstring, bandwidth, protocol) VALUES (@phonebookentryid, @dialstring, @bandwidth, @protocol) ON CONFLICT (phonebookentryid, protocol) DO UPDATE SET dialstring = excluded.dialstring, bandwidth = excluded.bandwidth";
            using (var db = dbConnectionFactory.GetDbConnection())
            {
                db.ExecuteScalar(sql, new { phonebookentryid = phonebookentryid, dialstring = dialstring, bandwidth = bandwidth, protocol = protocol });
            }
        }
    }
}
