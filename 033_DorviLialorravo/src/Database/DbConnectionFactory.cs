/*
 * Builds the connection string to the main database once, from the bootstrap data and an
 * application name that defaults to "lorravo". Each call then gets a new, unopened
 * NpgsqlConnection for that string.
 */
using Npgsql;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.lorravo.ConfigManagement;
using System.Data;

namespace DorviLia.lorravo.Database
{
    using Config = DorviLia.lorravo.ConfigManagement.Config;
    public class DbConnectionFactory : IDbConnectionFactory
    {
        private string ConnectionString;
        private BootstrapPersistentData _bootstrapData;

        public DbConnectionFactory(IConfig<Config> config, string appName = "lorravo")
        {
            _bootstrapData = ((Config)config).Bootstrap;
            ConnectionString = SQLConnectionString.CreateNew(_bootstrapData,
                                                      applicationname: appName,
                                                      dbType: DatabasetypeEnum.Main);
        }

        public IDbConnection GetDbConnection()
        {
            // Each call returns a fresh connection that the caller owns and must dispose;
            // DBoperations does so with using.
            var con = new NpgsqlConnection(this.ConnectionString);
            return con;
        }
    }
}
