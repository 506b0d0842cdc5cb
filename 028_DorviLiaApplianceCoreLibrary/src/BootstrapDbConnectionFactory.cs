/*
 * Builds Npgsql connections from bootstrap settings: the constructor composes the connection
 * string once, and GetDbConnection hands out a new connection on each call, first logging the
 * database host when STIG mode is on.
 */
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library;
using System.Data;
using System.Diagnostics;

namespace DorviLia.Appliance.Core.Library
{
    public class BootstrapDbConnectionFactory : IDbConnectionFactory
    {
        /// <summary>
        /// Read once per process and passed into every connection string this type builds.
        /// </summary>
        private static string _serviceName = Process.GetCurrentProcess().ProcessName;

        private string _connectionString;
        private string _dbHost;
        private readonly StigHelper _stigHelper;
        private readonly BootstrapPersistentData _bootstrapData;


        public BootstrapDbConnectionFactory(BootstrapPersistentData bootstrapData, DatabasetypeEnum dbType = DatabasetypeEnum.MainApplicationDB)
        {
            _stigHelper = new StigHelper();
            _dbHost = bootstrapData.DatabaseHostname;

            _connectionString = SQLConnectionString.CreateNew(bootstrapData, _serviceName, dbType);
            _bootstrapData = bootstrapData;
        }

        /// <summary>
        /// Uses the decrypted system bootstrap data and the main application database.
        /// </summary>
        public BootstrapDbConnectionFactory() : this(StaticConfigurations.GetDecryptedSystemBootstrap)
        {

        }

        public IDbConnection GetDbConnection()
        {
            // if stig mode is enabled, log external connections
            if (_stigHelper.IsStigModeEnabled())
            {
                LogOutboundIp.Log(_dbHost);
            }

            // The connection is returned unopened; the caller opens and disposes it.
            return new Npgsql.NpgsqlConnection(_connectionString);
        }
    }
}
