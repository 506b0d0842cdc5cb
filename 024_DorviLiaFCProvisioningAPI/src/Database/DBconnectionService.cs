/*
 * Supplies PostgreSQL connections through IDbConnectionFactory. The connection string is built
 * once in the constructor from the configuration's bootstrap data. Each GetDbConnection call
 * returns a new, unopened Npgsql connection on that string.
 */
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.FC.ProvisioningAPI.Models;
using System.Data;
using IConfig = DorviLia.FC.ProvisioningAPI.Models.IConfig<DorviLia.FC.ProvisioningAPI.Models.Config>;

namespace DorviLia.FC.ProvisioningAPI.Database;

public class DBconnectionService : IDbConnectionFactory
{
#pragma warning disable CS8618
    private Models.Config Config;
    private string ConnectionString;
#pragma warning restore CS8618

    public DBconnectionService(IConfig config)
    {
        Config = (Models.Config)config;

        ConnectionString = SQLConnectionString.CreateNew(
            bootstrappersistentdata: Config.BootstrapPersistentData,
            applicationname: "FCprovisioningAPI");
    }

    public IDbConnection GetDbConnection()
    {
        // A fresh connection is created on every call, and the caller owns and disposes it.
        return new Npgsql.NpgsqlConnection(ConnectionString);
    }
}
