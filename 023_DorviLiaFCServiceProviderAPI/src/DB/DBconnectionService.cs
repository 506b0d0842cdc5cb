/*
 * Supplies Npgsql connections. The connection string is built once in the constructor from the
 * configuration's bootstrap data together with the fixed name "FCprovisioningAPI".
 */
using Npgsql;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.FC.ServiceProviderAPI.Models;
using System.Data;

namespace DorviLia.FC.ServiceProviderAPI.DB
{
    public class DBconnectionService : IDbConnectionFactory
    {
        BootstrapPersistentData Bootstrap;
        private string ConnString;
        public DBconnectionService(Models.Config config)
        {
            Bootstrap = config.BootstrapPersistentData;
            ConnString = SQLConnectionString.CreateNew(Bootstrap, "FCprovisioningAPI");
        }

        public IDbConnection GetDbConnection()
        {
            // Each call returns a new connection that is not yet open; the caller opens and
            // disposes it.
            var result = new NpgsqlConnection(ConnString);

            return result;
        }
    }
}
