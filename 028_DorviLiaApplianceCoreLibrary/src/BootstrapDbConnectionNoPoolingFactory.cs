/*
 * Works like the bootstrap connection factory, but its connection string turns pooling off and it
 * does no host logging; each call returns a new, unopened Npgsql connection.
 */
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using System.Data;
using System.Diagnostics;

namespace DorviLia.Appliance.Core.Library
{
    public class BootstrapDbConnectionNoPoolingFactory : IDbConnectionFactory
    {
        private static string _serviceName = Process.GetCurrentProcess().ProcessName;

        private string _connectionString;
        private BootstrapPersistentData _bootstrapData;

        public BootstrapDbConnectionNoPoolingFactory(BootstrapPersistentData bootstrapData, DatabasetypeEnum dbType = DatabasetypeEnum.MainApplicationDB)
        {
            // Built once here, so later changes to bootstrapData never reach connections returned
            // by this instance.
            _connectionString =
                SQLConnectionString.CreateNew(bootstrapData, _serviceName, dbType, useConnectionPooling: false);
            _bootstrapData = bootstrapData;
        }

        public IDbConnection GetDbConnection()
        {
            return new Npgsql.NpgsqlConnection(_connectionString);
        }
    }
}
