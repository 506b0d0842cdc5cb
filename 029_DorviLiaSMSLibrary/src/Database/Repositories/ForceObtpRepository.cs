/*
 * Keeps a set of aliases in synergyjoin.forceobtp. SaveAliases adds them and ignores any already
 * present. GetAndClearAliases removes and returns all of them in a single DELETE ... RETURNING
 * statement, so an alias saved after that delete runs stays for the next read.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using DorviLia.Appliance.Core.Library;

namespace DorviLia.SMS.Library.Database.Repositories
{
    public class ForceObtpRepository
    {
        private readonly IDbConnectionFactory _dbConnectionFactory;

        public ForceObtpRepository(IDbConnectionFactory dbConnectionFactory)
        {
            _dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// This will get all the entries in the forceobtp table and then clear the table
        /// </summary>
        /// <returns></returns>
        public List<string> GetAndClearAliases()
        {
            using (var db = _dbConnectionFactory.GetDbConnection())
            {
                string query = @"DELETE FROM synergyjoin.forceobtp RETURNING alias;";

                var aliases = db.Query<string>(query, buffered: true).ToList();

                return aliases;
            }
        }

        public void SaveAliases(List<string> aliases)
        {
            using (var db = _dbConnectionFactory.GetDbConnection())
            {
                string query = @"INSERT INTO synergyjoin.forceobtp (alias) VALUES (@alias) ON CONFLICT DO NOTHING;";

                // Dapper runs the insert once per element of the sequence; an empty list executes
                // nothing.
                db.Execute(query, aliases.Select(a => new { alias = a }));
            }
        }
    }
}
